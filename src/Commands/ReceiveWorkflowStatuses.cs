/*
 * Status strings the receive workflow reports, kept as constants so each outcome has one exact
 * spelling.
 */
namespace BrataDex.Commands
{
    /// <summary>
    /// Statuses emitted by the receive workflow.
    /// </summary>
    internal static class ReceiveWorkflowStatuses
    {
        /// <summary>
        /// Received and Failed share their spelling with SendConfirmationStatuses, so the string
        /// alone doesn't tell which workflow reported it.
        /// </summary>
        public const string Received = "received";
        public const string ReceivedToFallback = "received-to-fallback";
        public const string NoReplies = "no-replies";
        public const string RepliesOutstanding = "replies-outstanding";
        public const string RepliesNotStored = "replies-not-stored";
        public const string Failed = "failed";
        public const string SkippedLocalCapture = "skipped-localcapture";
    }
}
