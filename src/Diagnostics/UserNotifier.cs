/*
 * Decides whether a run's outcome or a usage error should be shown in a dialog. When it should, it
 * writes an ErrorNotification to a temp file and starts this executable detached with a show-error
 * argument naming that file. A dialog is wanted only when the environment does not suppress
 * dialogs, the session is interactive, the matching setting is on and no conflicting notification
 * window is open. Every public method catches its own exceptions and returns whether the process
 * was started.
 */
using System;
using System.IO;
using BrataDex.Configuration;
using BrataDex.Logging;
using BrataDex.Notifications;
using BrataDex.Status;

namespace BrataDex.Diagnostics
{
    // Hands the result to a detached "show-error" process of this executable, which shows the dialog. Best effort:
    // a dialog that cannot be shown never changes the exit code.
    internal static class UserNotifier
    {
        /// <summary>
        /// Both settings count as true when missing or when no SettingsStore is given.
        /// </summary>
        private const string ShowErrorDialogSettingKey = "ShowErrorDialogOnFailure";
        private const string ShowResultDialogSettingKey = "ShowResultDialog";

        public static bool Show(
            SettingsStore settings,
            OperatorReport report,
            Logger logger,
            string correlationId,
            bool quiet)
        {
            // Short form: no input file, no archive paths and no delete offer reach the
            // notification.
            return Show(settings, report, logger, correlationId, quiet, null, null, null, false);
        }

        public static bool ShowUsageError(SettingsStore settings, Logger logger, string correlationId)
        {
            try
            {
                if (!IsUsageErrorWanted(settings, logger, correlationId))
                {
                    return false;
                }

                // Usage errors are gated like failures, with the same setting and the same window
                // kind, and the quiet flag does not apply to them.
                return Launch(OperatorMessageComposer.BuildUsageError(logger != null ? logger.LogFilePath : string.Empty, correlationId), logger, correlationId);
            }
            catch (Exception exception)
            {
                LogNotificationFailure(logger, exception);
                return false;
            }
        }

        public static bool Show(
            SettingsStore settings,
            OperatorReport report,
            Logger logger,
            string correlationId,
            bool quiet,
            string inputFilePath,
            string archiveDirectory,
            string archivedFilePath,
            bool offerDeleteInput)
        {
            try
            {
                // A null report returns false before anything is logged.
                if (report == null || !IsWanted(settings, report, quiet, logger, correlationId))
                {
                    return false;
                }

                string logPath = logger != null ? logger.LogFilePath : string.Empty;

                // The delete option is offered only when it was asked for and there is an input file to delete.
                bool offerDelete = offerDeleteInput && !string.IsNullOrEmpty(inputFilePath);

                // The composer sees the input path only when deletion is offered, while
                // InputFilePath is set on the notification either way.
                ErrorNotification notification = OperatorMessageComposer.Build(
                    report,
                    logPath,
                    correlationId,
                    offerDelete ? inputFilePath : null,
                    archivedFilePath);

                // Null paths become empty strings before the notification is written to its temp
                // file.
                notification.InputFilePath = inputFilePath ?? string.Empty;
                notification.ArchiveDirectory = archiveDirectory ?? string.Empty;
                notification.ArchivedFilePath = archivedFilePath ?? string.Empty;
                notification.OfferDeleteInput = offerDelete;

                return Launch(notification, logger, correlationId);
            }
            catch (Exception exception)
            {
                LogNotificationFailure(logger, exception);
                return false;
            }
        }

        private static bool IsUsageErrorWanted(SettingsStore settings, Logger logger, string correlationId)
        {
            return !DialogSuppression.IsSuppressedByEnvironment()
                && DialogSuppression.IsInteractiveSession()
                && IsDialogEnabled(settings, ShowErrorDialogSettingKey)
                && TryClaimWindow(NotificationWindowKind.Failure, logger, correlationId);
        }

        private static void LogNotificationFailure(Logger logger, Exception exception)
        {
            try
            {
                if (logger != null)
                {
                    logger.Info("event=notification-failed message=" + exception.Message + ".");
                }
            }
            catch (Exception)
            {
                // Logging must stay best effort.
            }
        }

        private static bool Launch(ErrorNotification notification, Logger logger, string correlationId)
        {
            string file = null;

            try
            {
                // The temp file is left for the launched process; it is removed here only when the
                // launch fails or throws.
                file = notification.WriteToTempFile();

                string executablePath = DetachedProcessLauncher.ResolveOwnExecutablePath();

                // An unresolved executable path counts as a failed launch, and no start is
                // attempted. The file path is quoted so that a path with spaces stays one
                // argument.
                bool launched = !string.IsNullOrEmpty(executablePath)
                    && DetachedProcessLauncher.TryLaunchDetached(
                        executablePath,
                        "show-error \"" + file + "\"");

                if (!launched)
                {
                    if (logger != null)
                    {
                        logger.Info("event=notification-dialog-not-shown reason=spawn-failed correlationId=" + correlationId + ".");
                    }

                    TryDeleteFile(file);
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                if (logger != null)
                {
                    logger.Info("event=notification-dialog-failed message=" + exception.Message + ".");
                }

                // file is still null when WriteToTempFile itself threw; TryDeleteFile skips an
                // empty path.
                TryDeleteFile(file);
                return false;
            }
        }

        private static bool IsWanted(
            SettingsStore settings,
            OperatorReport report,
            bool quiet,
            Logger logger,
            string correlationId)
        {
            // The class is named in the audit trail both where a window is shown and where it is not.
            if (logger != null)
            {
                logger.Info(
                    "event=notification-class class=" + DescribeDialogClass(report)
                    + " quiet=" + (quiet ? "true" : "false")
                    + " correlationId=" + correlationId + ".");
            }

            // Suppression by the environment or a non-interactive session rules out every kind of
            // dialog, failures included.
            if (DialogSuppression.IsSuppressedByEnvironment() || !DialogSuppression.IsInteractiveSession())
            {
                return false;
            }

            // Failures and follow-ups ignore quiet and the operation check; only the error-dialog
            // setting and the failure window decide.
            if (report.IsFailure || report.RequiresOperatorFollowUp)
            {
                return IsDialogEnabled(settings, ShowErrorDialogSettingKey)
                    && TryClaimWindow(NotificationWindowKind.Failure, logger, correlationId);
            }

            // Example: a successful run with quiet false, an operation that reports its result,
            // ShowResultDialog unset and no window open yields true.
            return !quiet
                && OperationVocabulary.ReportsResultToOperator(report.Operation)
                && IsDialogEnabled(settings, ShowResultDialogSettingKey)
                && TryClaimWindow(NotificationWindowKind.Result, logger, correlationId);
        }

        private static string DescribeDialogClass(OperatorReport report)
        {
            if (report.IsFailure)
            {
                return "failure";
            }

            if (report.RequiresOperatorFollowUp)
            {
                return "follow-up";
            }

            return "result";
        }

        /// <summary>
        /// Checks the lock state only and holds nothing itself. Example: a result notice while a
        /// failure window is open is refused and logged with kind=result.
        /// </summary>
        private static bool TryClaimWindow(NotificationWindowKind kind, Logger logger, string correlationId)
        {
            // A result notice is not shown while a failure window is open, so it never hides that a run failed.
            bool occupied = NotificationWindowLock.IsOpen(kind)
                || (kind == NotificationWindowKind.Result && NotificationWindowLock.IsOpen(NotificationWindowKind.Failure));

            if (!occupied)
            {
                return true;
            }

            if (logger != null)
            {
                logger.Info(
                    "event=notification-suppressed reason=window-already-open kind="
                    + (kind == NotificationWindowKind.Failure ? "failure" : "result")
                    + " correlationId=" + correlationId + ".");
            }

            return false;
        }

        private static bool IsDialogEnabled(SettingsStore settings, string settingKey)
        {
            // A null SettingsStore enables every dialog, and a missing key defaults to enabled.
            return settings == null || settings.GetBoolean(settingKey, true);
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Best effort.
            }
        }
    }
}
