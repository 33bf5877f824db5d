namespace BrataDex.Status
{
    /// <summary>
    /// The tokens of the result file's "Klasse" and "Sendestempel" lines. They are read by other
    /// software, so they are fixed ASCII words.
    /// </summary>
    internal static class SendStampDecision
    {
        public static string KindToken(ReportKind kind)
        {
            switch (kind)
            {
                case ReportKind.Success:
                    return "success";
                case ReportKind.Nothing:
                    return "nothing";
                case ReportKind.Pending:
                    return "pending";
                case ReportKind.OutcomeUnknown:
                    return "outcome-unknown";
                case ReportKind.Duplicate:
                    return "duplicate";
                case ReportKind.LocalCapture:
                    return "local-capture";
                default:
                    return "failure";
            }
        }

        /// <summary>
        /// "Ja" only where the service took the file (accepted, waiting for its reply, or filed
        /// earlier); everything else, an unknown outcome included, has no stamp.
        /// </summary>
        public static string StampToken(ReportKind kind)
        {
            switch (kind)
            {
                case ReportKind.Success:
                case ReportKind.Pending:
                case ReportKind.Duplicate:
                    return "Ja";
                default:
                    return "Nein";
            }
        }
    }
}
