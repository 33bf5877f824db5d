namespace BrataDex.Status
{
    /// <summary>
    /// Why the final case is irrecoverably unclear (plans/0.3.0.md §11.7).
    /// </summary>
    internal enum OutcomeUnknownReason
    {
        /// <summary>No determination reason applies.</summary>
        None,

        /// <summary>No answer up to the timeout (send_2026-05-06.md §6.2 case D,
        /// plans/2026-06-18.md, Part 37) — the reply will possibly still arrive.</summary>
        NoAnswer,

        /// <summary>Answer received, but not legible/decodable (stored binarily,
        /// plans/2026-05-15.md Part 12.8.1; Crystal report unreadable).</summary>
        UnreadableAnswer,

        /// <summary>TORVOZA reported an error while retrieving the reply (enterprise-level,
        /// plans/2026-05-15.md Part 12.9) — e.g. PreParation <c>status.description</c>
        /// "Unexpected error in app (ErrorCode: SOA-10455)". Distinct from a timeout:
        /// operator recovery is a retry, tokenless where possible (Part 43).</summary>
        ServerError,
    }
}
