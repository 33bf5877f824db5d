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
        /// read despite documents. Resolved by an operator helper action (PSReplyProbe),
        /// not automatically.</summary>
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

        /// <summary>Local capture was skipped for a locally wanted service: local
        /// storage is a stated goal and is not replaced by a fallback to the official
        /// PDF.</summary>
        LocalCapture,
    }
}
