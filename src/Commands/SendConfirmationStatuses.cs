namespace BrataDex.Commands
{
    /// <summary>
    /// Statuses reported for the confirmation polling of a response-driven send.
    /// </summary>
    internal static class SendConfirmationStatuses
    {
        public const string Received = "received";
        public const string Pending = "pending";
        public const string Failed = "failed";
    }
}
