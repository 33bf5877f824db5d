namespace BrataDex.Status
{
    /// <summary>
    /// Why the final case is irrecoverably unclear.
    /// </summary>
    internal enum OutcomeUnknownReason
    {
        /// <summary>No determination reason applies.</summary>
        None,

        /// <summary>No answer up to the timeout — the reply will possibly still arrive.</summary>
        NoAnswer,

        /// <summary>Answer received, but not legible/decodable (stored binarily;
        /// Crystal report unreadable).</summary>
        UnreadableAnswer,

        /// <summary>TORVOZA reported an error while retrieving the reply
        /// (enterprise-level) — e.g. PreParation <c>status.description</c>
        /// "Unexpected error in app (ErrorCode: SOA-10455)". Distinct from a timeout:
        /// operator recovery is a retry, tokenless where possible.</summary>
        ServerError,
    }
}
