/*
 * Turns an OperatorReport into an ErrorNotification for the user. Build takes title, headline,
 * consequence and next step for the report kind from the operation's vocabulary, preferring the
 * advice's own texts where the kind allows. It then adds detail, a fallback headline and a delete
 * hint, and finally flattens the fields into Message. The shorter Build overloads pass null for
 * the delete-offer paths, and BuildUsageError fills a notification without any report.
 */
using System;
using System.IO;
using System.Text;
using BrataDex.Status;

namespace BrataDex.Notifications
{
    /// <summary>
    /// Baut die Texte, die der Anwender nach einem Vorgang sieht.
    /// </summary>
    internal static class OperatorMessageComposer
    {
        public const string NextStepLabel = "Was Sie jetzt tun können:";

        /// <summary>
        /// Used when the advice category is Retry; other categories that need support get the
        /// immediate hint.
        /// </summary>
        private const string SupportHintRetry =
            "Bleibt der Fehler bestehen, übermitteln Sie bitte die folgende Logdatei an den Support:";
        private const string SupportHintImmediate =
            "Bitte übermitteln Sie die folgende Logdatei an den Support:";
        private const string FallbackHeadline = "Der Vorgang wurde abgeschlossen.";

        public static ErrorNotification Build(OperatorReport report, string logPath, string correlationId)
        {
            return Build(report, logPath, correlationId, null, null);
        }

        public static ErrorNotification Build(OperatorReport report, string logPath, string correlationId, string deleteOfferInputPath)
        {
            return Build(report, logPath, correlationId, deleteOfferInputPath, null);
        }

        /// <summary>
        /// StatusCode starts from the advice and stays empty without one. Failures are the
        /// exception: they take it from the advice or from the generic advice.
        /// </summary>
        public static ErrorNotification Build(OperatorReport report, string logPath, string correlationId, string deleteOfferInputPath, string deleteOfferArchivedFilePath)
        {
            OperationVocabulary operation = OperationVocabulary.For(report.Operation);
            FailureAdvice advice = report.Advice;

            ErrorNotification notification = new ErrorNotification();
            notification.LogPath = logPath ?? string.Empty;
            notification.CorrelationId = correlationId ?? string.Empty;
            notification.StatusCode = advice == null ? string.Empty : advice.StatusCode;

            switch (report.Kind)
            {
                case ReportKind.Success:
                    notification.Kind = "success";
                    notification.Title = BuildTitle(operation.SuccessTitle);
                    notification.Headline = FirstNonEmpty(report.Summary, operation.SuccessHeadline);
                    break;

                case ReportKind.Nothing:
                    notification.Kind = "info";
                    notification.Title = BuildTitle(operation.NothingTitle);
                    notification.Headline = FirstNonEmpty(report.Summary, operation.NothingHeadline);
                    break;

                case ReportKind.Pending:
                    notification.Kind = "pending";
                    notification.Title = BuildTitle(operation.PendingTitle);
                    // The advice's cause and next step come first; without advice, or with empty
                    // texts, the vocabulary's pending texts apply.
                    notification.Headline = FirstNonEmpty(CauseOf(advice), operation.PendingHeadline);
                    notification.NextStep = FirstNonEmpty(NextStepOf(advice), operation.PendingNextStep);
                    break;

                // Shares the pending kind and the pending fallbacks but has its own title and
                // consequence.
                case ReportKind.OutcomeUnknown:
                    notification.Kind = "pending";
                    notification.Title = BuildTitle(operation.OutcomeUnknownTitle);
                    notification.Headline = FirstNonEmpty(CauseOf(advice), operation.PendingHeadline);
                    notification.Consequence = operation.OutcomeUnknownConsequence;
                    notification.NextStep = FirstNonEmpty(NextStepOf(advice), operation.PendingNextStep);
                    break;

                case ReportKind.LocalCapture:
                    notification.Kind = "info";
                    notification.Title = BuildTitle(operation.LocalCaptureTitle);
                    // There is no vocabulary fallback here; an empty cause leads to
                    // FallbackHeadline below.
                    notification.Headline = CauseOf(advice);
                    notification.Consequence = operation.LocalCaptureConsequence;
                    notification.NextStep = NextStepOf(advice);
                    break;

                case ReportKind.Duplicate:
                    notification.Kind = "info";
                    notification.Title = BuildTitle(operation.DuplicateTitle);
                    // Without a cause from the advice, the report's summary becomes the headline.
                    notification.Headline = FirstNonEmpty(CauseOf(advice), report.Summary);
                    notification.Consequence = operation.DuplicateConsequence;
                    notification.NextStep = NextStepOf(advice);
                    break;

                case ReportKind.Failure:
                default:
                    // Kinds without their own case are reported as a vocabulary gap and then shown
                    // as failures.
                    if (report.Kind != ReportKind.Failure)
                    {
                        VocabularyGap.Report("OperatorMessageComposer.Build", report.Kind);
                    }

                    // Missing advice becomes the generic advice. It is written back to advice so
                    // that its Detail is used below.
                    FailureAdvice failure = advice ?? FailureAdvice.Generic();
                    notification.Kind = "failure";
                    notification.Title = BuildTitle(operation.FailureTitle);
                    notification.Headline = failure.Cause;
                    notification.Consequence = operation.FailureConsequence;
                    notification.NextStep = failure.NextStep;
                    notification.StatusCode = failure.StatusCode;
                    // Only failures get a support hint.
                    notification.SupportHint = BuildSupportHint(failure);
                    advice = failure;
                    break;
            }

            // Detail comes from the advice for every kind that has one.
            if (advice != null)
            {
                notification.Detail = advice.Detail;
            }

            if (string.IsNullOrEmpty(notification.Headline))
            {
                notification.Headline = FallbackHeadline;
            }

            // The delete hint is built for every kind, is empty without an input path, and is not
            // part of Message.
            notification.DeleteHint = BuildDeleteHint(report.Kind, deleteOfferInputPath, deleteOfferArchivedFilePath);
            notification.Message = BuildFlattenedMessage(notification);
            return notification;
        }

        private static string BuildDeleteHint(ReportKind kind, string inputPath, string archivedFilePath)
        {
            if (string.IsNullOrEmpty(inputPath))
            {
                return string.Empty;
            }

            string because = kind == ReportKind.Duplicate
                ? "Diese Meldung ist bei TORVOZA bereits vorhanden und wurde nicht erneut eingebracht:"
                : "Die Datei wurde NICHT an TORVOZA übermittelt:";

            // The wording depends on whether the archived copy can be confirmed to exist at this
            // moment.
            string backup = BackupExists(archivedFilePath)
                ? "Eine Sicherungskopie liegt bereits im Ordner \"sent-files\" — jede gesendete Datei wird dort gesichert. Sie können die Datei hier löschen."
                : "Es konnte keine Sicherungskopie angelegt werden. Beim Löschen wird zuerst eine Sicherungskopie im Ordner \"sent-files\" abgelegt.";

            return because + Environment.NewLine + inputPath + Environment.NewLine + Environment.NewLine + backup;
        }

        private static bool BackupExists(string archivedFilePath)
        {
            if (string.IsNullOrEmpty(archivedFilePath))
            {
                return false;
            }

            try
            {
                return File.Exists(archivedFilePath);
            }
            catch (Exception)
            {
                // Unprüfbar heißt hier "nicht bestätigt".
                return false;
            }
        }

        /// <summary>
        /// Meldung für den Fall, dass das Programm falsch aufgerufen wurde.
        /// </summary>
        public static ErrorNotification BuildUsageError(string logPath, string correlationId)
        {
            ErrorNotification notification = new ErrorNotification();
            // With a log path, the user is sent to support with the immediate hint. Without one,
            // the next step asks for the correlation id if there is one, or else the time of the
            // operation. Detail stays unset.
            bool haveLog = !string.IsNullOrEmpty(logPath);

            notification.Kind = "usage";
            notification.Title = BuildTitle("Fehler");
            notification.Headline = "Der Aufruf von BrataDex war ungültig.";
            notification.Consequence = "Es wurde nichts an TORVOZA übermittelt und nichts abgeholt.";
            notification.NextStep = haveLog
                ? "Bitte kontaktieren Sie den Support."
                : BuildUsageErrorNextStepWithoutLog(correlationId);
            notification.SupportHint = haveLog ? SupportHintImmediate : string.Empty;
            notification.LogPath = logPath ?? string.Empty;
            notification.CorrelationId = correlationId ?? string.Empty;
            notification.StatusCode = string.Empty;
            notification.Message = BuildFlattenedMessage(notification);
            return notification;
        }

        private static string BuildUsageErrorNextStepWithoutLog(string correlationId)
        {
            if (!string.IsNullOrEmpty(correlationId))
            {
                return "Bitte wenden Sie sich an den Support und nennen Sie die unten angezeigte Vorgangsnummer.";
            }

            return "Bitte wenden Sie sich an den Support und nennen Sie die Uhrzeit dieses Vorgangs.";
        }

        private static string BuildTitle(string title)
        {
            return "BrataDex – " + title;
        }

        /// <summary>
        /// Empty when the advice needs no hint; otherwise the retry wording for Retry and the
        /// immediate wording for every other category.
        /// </summary>
        private static string BuildSupportHint(FailureAdvice advice)
        {
            if (!advice.NeedsSupportHint)
            {
                return string.Empty;
            }

            if (advice.Category == FailureCategory.Retry)
            {
                return SupportHintRetry;
            }

            return SupportHintImmediate;
        }

        /// <summary>
        /// Blocks go in the order headline, consequence, detail, next step under NextStepLabel,
        /// then support hint, separated by a blank line; empty blocks are skipped. Headline "H"
        /// with next step "N" gives H, a blank line, the label and N. The log path and correlation
        /// id are not included.
        /// </summary>
        private static string BuildFlattenedMessage(ErrorNotification notification)
        {
            string message = JoinBlocks(
                JoinBlocks(notification.Headline, notification.Consequence),
                notification.Detail);

            if (!string.IsNullOrEmpty(notification.NextStep))
            {
                message = JoinBlocks(message, NextStepLabel + Environment.NewLine + notification.NextStep);
            }

            return JoinBlocks(message, notification.SupportHint);
        }

        private static string JoinBlocks(string first, string second)
        {
            // Null or empty parts vanish without leaving an extra blank line; two empty parts give
            // an empty string.
            if (string.IsNullOrEmpty(first))
            {
                return second ?? string.Empty;
            }

            if (string.IsNullOrEmpty(second))
            {
                return first;
            }

            StringBuilder builder = new StringBuilder(first);
            builder.Append(Environment.NewLine).Append(Environment.NewLine).Append(second);
            return builder.ToString();
        }

        private static string FirstNonEmpty(string preferred, string fallback)
        {
            if (!string.IsNullOrEmpty(preferred))
            {
                return preferred;
            }

            // A null fallback becomes empty, so the result is never null.
            return fallback ?? string.Empty;
        }

        private static string CauseOf(FailureAdvice advice)
        {
            return advice == null ? string.Empty : advice.Cause;
        }

        private static string NextStepOf(FailureAdvice advice)
        {
            return advice == null ? string.Empty : advice.NextStep;
        }
    }
}
