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

        /// <summary>Answer received, but not legible/decodable (stored binarily).</summary>
        UnreadableAnswer,

        /// <summary>TORVOZA answered with an HTTP error status and no readable result.
        /// Distinct from a timeout: operator recovery is a retry.</summary>
        ServerError,
    }
}
