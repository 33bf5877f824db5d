/*
 * Translates each category into one lower-case, hyphenated token and says which categories need a
 * support hint; FailureAdvice.NeedsSupportHint relies on the second of these.
 */
namespace BrataDex.Status
{
    /// <summary>
    /// Categories shared by the operator console, logs, retained operations and receive summaries.
    /// Each category maps to one fixed wire token.
    /// </summary>
    internal static class FailureCategories
    {
        public static string ToToken(FailureCategory category)
        {
            switch (category)
            {
                case FailureCategory.Success:
                    return "success";
                case FailureCategory.Pending:
                    return "pending";
                case FailureCategory.OutcomeUnknown:
                    return "outcome-unknown";
                case FailureCategory.Duplicate:
                    return "duplicate";
                case FailureCategory.UserAction:
                    return "user-action";
                case FailureCategory.Retry:
                    return "retry";
                case FailureCategory.Support:
                    return "support";
                case FailureCategory.Unknown:
                    return "unknown";
                case FailureCategory.LocalCapture:
                    return "local-capture";
            }

            // Reached only by a value outside the nine handled above, such as a number cast to the
            // enum; the gap is reported and an empty token returned instead of throwing.
            VocabularyGap.Report("FailureCategories.ToToken", category);
            return string.Empty;
        }

        public static bool NeedsSupportHint(FailureCategory category)
        {
            // Only Retry, Support and Unknown give true; Success, Pending, OutcomeUnknown,
            // Duplicate, UserAction and LocalCapture give false.
            return category == FailureCategory.Retry
                || category == FailureCategory.Support
                || category == FailureCategory.Unknown;
        }
    }
}
