namespace BrataDex.Status
{
    /// <summary>
    /// The end-of-run verdict a command hands to Program: what kind of outcome, for which operation,
    /// with the operator sentence and the advice the notification is built from.
    /// </summary>
    internal sealed class OperatorReport
    {
        private OperatorReport(OperationKind operation, ReportKind kind, string summary, FailureAdvice advice)
        {
            Operation = operation;
            Kind = kind;
            Summary = summary ?? string.Empty;
            Advice = advice;
        }

        public OperationKind Operation { get; private set; }

        public ReportKind Kind { get; private set; }

        /// <summary>Operator sentence; empty lets the vocabulary's headline stand.</summary>
        public string Summary { get; private set; }

        /// <summary>May be null; the composer falls back to the generic advice for failures.</summary>
        public FailureAdvice Advice { get; private set; }

        public bool IsFailure
        {
            get { return Kind == ReportKind.Failure; }
        }

        /// <summary>
        /// A run without a final answer needs the operator later, so it is shown even in quiet runs
        /// and takes the failure window.
        /// </summary>
        public bool RequiresOperatorFollowUp
        {
            get { return Kind == ReportKind.Pending || Kind == ReportKind.OutcomeUnknown; }
        }

        public static OperatorReport Success(OperationKind operation, string summary)
        {
            return new OperatorReport(operation, ReportKind.Success, summary, null);
        }

        public static OperatorReport Nothing(OperationKind operation, string summary)
        {
            return new OperatorReport(operation, ReportKind.Nothing, summary, null);
        }

        public static OperatorReport Pending(OperationKind operation, FailureAdvice advice)
        {
            return new OperatorReport(operation, ReportKind.Pending, null, advice);
        }

        public static OperatorReport Failure(OperationKind operation, FailureAdvice advice)
        {
            return new OperatorReport(operation, ReportKind.Failure, null, advice);
        }

        /// <summary>An install that stopped half way: the outcome on disk is not known.</summary>
        public static OperatorReport Unfinished(OperationKind operation, FailureAdvice advice)
        {
            return new OperatorReport(operation, ReportKind.OutcomeUnknown, null, advice);
        }

        public static OperatorReport LocalCapture(OperationKind operation)
        {
            return new OperatorReport(operation, ReportKind.LocalCapture, null, FailureAdvice.ForLocalCapture());
        }

        public static OperatorReport ForUnknownOutcome(OperationKind operation, OutcomeUnknownReason reason, int httpStatus)
        {
            return new OperatorReport(operation, ReportKind.OutcomeUnknown, null, FailureAdvice.ForUnknownOutcome(reason, httpStatus));
        }

        /// <summary>
        /// The kind follows the catalog's category for the status, so status 000 gives a success.
        /// </summary>
        public static OperatorReport ForStatus(OperationKind operation, string statusCode, string torvozaMessage)
        {
            FailureAdvice advice = FailureAdvice.ForStatus(statusCode, torvozaMessage);
            ReportKind kind;
            switch (advice.Category)
            {
                case FailureCategory.Success:
                    kind = ReportKind.Success;
                    break;
                case FailureCategory.Pending:
                    kind = ReportKind.Pending;
                    break;
                case FailureCategory.OutcomeUnknown:
                    kind = ReportKind.OutcomeUnknown;
                    break;
                case FailureCategory.Duplicate:
                    kind = ReportKind.Duplicate;
                    break;
                case FailureCategory.LocalCapture:
                    kind = ReportKind.LocalCapture;
                    break;
                default:
                    kind = ReportKind.Failure;
                    break;
            }

            return new OperatorReport(operation, kind, null, advice);
        }

        public static OperatorReport FromExitCode(OperationKind operation, int exitCode)
        {
            if (exitCode == ExitCodes.Success)
            {
                return Success(operation, string.Empty);
            }

            if (exitCode == ExitCodes.Pending)
            {
                return Pending(operation, null);
            }

            return Failure(operation, null);
        }
    }
}
