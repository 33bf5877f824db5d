namespace BrataDex.Commands
{
    /// <summary>
    /// Identifying words of the per-workflow final state written to the log.
    /// </summary>
    /// <remarks>
    /// Every reply contributes its own final state
    /// (<c>"Received name=..."</c>, <c>"ReceivedAdditional name=..."</c>), so just like
    /// <see cref="ReceiveWorkflowStatuses"/> the exact string is relevant.
    /// </remarks>
    internal static class WorkflowFinalStates
    {
        public const string Failed = "Failed";
        public const string OutcomeUnknown = "OutcomeUnknown";
        public const string WaitingReply = "WaitingReply";
        public const string ReplyOutstanding = "ReplyOutstanding";
        public const string TimedOut = "TimedOut";
        public const string ReplyNotStored = "ReplyNotStored";
        public const string Received = "Received";
        public const string ReceivedAdditional = "ReceivedAdditional";

        /// <summary>The shared prefix of every reply final state.</summary>
        public const string ReceivedPrefix = "Received";
    }
}
