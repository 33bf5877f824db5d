namespace BrataDex.Status
{
    /// <summary>
    /// Category of a command outcome for the task scheduler and the operator.
    /// </summary>
    internal enum FailureCategory
    {
        /// <summary>Command completed successfully.</summary>
        Success,

        /// <summary>Work is pending; exit code 3.
        /// Normalized TORVOZA final case: no reply present yet,
        /// including a reply window that expired without a reply.</summary>
        Pending,

        /// <summary>Final case irrecoverably unclear: the reply answer could not be
        /// read despite documents. Resolved by an operator action, not automatically.</summary>
        OutcomeUnknown,

        /// <summary>Duplicate: the correlation ID was already submitted.</summary>
        /// <remarks>
        /// On response-driven services this is resolved before the GUI sees it — the
        /// recovery run waits for the reception that carries the correlation; see
        /// <see cref="ReportKind.Duplicate"/>.
        /// </remarks>
        Duplicate,

        /// <summary>The operator must take action (for example, correct form data).</summary>
        UserAction,

        /// <summary>Temporary condition; the same task can run again later.</summary>
        Retry,

        /// <summary>Permanent condition that needs contact with TORVOZA or software support.</summary>
        Support,

        /// <summary>Unclassified condition.</summary>
        Unknown,

        /// <summary>TransportMode LocalCapture: the request was written to the local
        /// capture folder and no HTTP request was sent.</summary>
        LocalCapture,
    }
}
