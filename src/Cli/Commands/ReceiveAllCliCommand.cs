/*
 * Runs a collecting receive of every reply that can be fetched, optionally printing the replies.
 * Bind takes only options and flags. Execute builds an operation client from them and runs
 * ReceiveAllCommand with that client and its settings. It then puts the received file paths and an
 * operator report on the context. When asked by flag or by the ShowPrintReadyAfterReceive setting,
 * it also stores a print-ready overview handoff on the context.
 */
using System;
using BrataDex.Commands;
using BrataDex.Diagnostics;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    // Sammellauf: holt alle abholbaren Rückmeldungen von TORVOZA ab.
    internal sealed class ReceiveAllCliCommand : ICommand
    {
        private string outputPath;
        private string confirmationOutputPath;
        private string stateFilePath;
        /// <summary>
        /// The third argument of the parse call is 0 here and 180 in send-with-confirmation; the
        /// poll interval uses 5 in both.
        /// </summary>
        private int maxWaitSeconds;
        private int pollIntervalSeconds;
        private bool integrationLoggingEnabled;
        private bool printReceivedFiles;
        private bool showPrintReady;

        public string Name { get { return "receive-all"; } }

        public OperationKind Operation { get { return OperationKind.Receive; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe receive-all [--output-path <directory>] [--confirmation-output-path <directory>] [--max-wait-seconds <seconds>] [--poll-interval-seconds <seconds>] [--state-path <file>] [--log-path <file>] [--quiet] [--integration-log] [--print-received-files] [--show-print-ready]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            outputPath = args.TakeOption("--output-path");
            confirmationOutputPath = args.TakeOption("--confirmation-output-path");
            stateFilePath = args.TakeOption("--state-path");
            maxWaitSeconds = RawArguments.ParsePositiveIntOption(args.TakeOption("--max-wait-seconds"), "--max-wait-seconds", 0);
            pollIntervalSeconds = RawArguments.ParsePositiveIntOption(args.TakeOption("--poll-interval-seconds"), "--poll-interval-seconds", 5);
            integrationLoggingEnabled = args.TakeFlag("--integration-log");
            printReceivedFiles = args.TakeFlag("--print-received-files");
            showPrintReady = args.TakeFlag("--show-print-ready");

            // The message given here states that a positional argument is not accepted, because
            // every available reply is fetched.
            args.EnsureFullyConsumed(Name, "The receive-all command does not accept a positional argument; it downloads every available reply.");
        }

        public int Execute(CommandContext context)
        {
            OperationClientInputs inputs = new OperationClientInputs();
            inputs.CommandName = Name;
            inputs.IntegrationLoggingEnabled = integrationLoggingEnabled;
            inputs.OutputPath = outputPath;
            // Receiving has no input file and no request copy, so both are cleared explicitly
            // before the client is built.
            inputs.InputFilePath = null;
            inputs.DebugSaveRequestCopy = false;

            OperationClient operationClient = context.BuildOperationClient(inputs);

            // This command always passes false for the automatic retry after a certificate trust
            // failure.
            bool autoRetryCertificateTrustFailure = false;

            ReceiveAllResult result = new ReceiveAllCommand(operationClient.Client, operationClient.Settings.OutputPath, context.Logger, operationClient.Settings.IsLocalCaptureMode, autoRetryCertificateTrustFailure)
                .Execute(confirmationOutputPath, stateFilePath, maxWaitSeconds, pollIntervalSeconds, printReceivedFiles);

            context.ReceivedFilePaths = result.ReceivedFilePaths;
            context.Report = BuildReport(result);

            // The flag alone is enough. The setting is read only when context.Settings exists,
            // with false passed as its default.
            if (showPrintReady || (context.Settings != null && context.Settings.GetBoolean("ShowPrintReadyAfterReceive", false)))
            {
                context.OverviewAfterRun = PrintReadyOverviewLauncher.HandoffAfterReceive(result.ReceivedFilePaths, context.Logger == null ? string.Empty : context.Logger.LogFilePath, context.CorrelationId);
            }

            return result.ExitCode;
        }

        // Testbare Übersetzung des fachlichen Ergebnisses in einen Bericht.
        internal static OperatorReport BuildReport(ReceiveAllResult result)
        {
            // An unknown outcome is reported only when nothing arrived. With OutcomeUnknown set
            // but DownloadedCount 2, the check falls through to the workflow statuses and counts
            // below.
            if (result.OutcomeUnknown != OutcomeUnknownReason.None && result.DownloadedCount == 0 && result.NotStoredCount == 0)
            {
                return OperatorReport.ForUnknownOutcome(OperationKind.Receive, result.OutcomeUnknown, result.HttpStatus);
            }

            // Workflow statuses are compared exactly and case-sensitively. They are checked before
            // the exit code, so they decide the report even when the exit code is not success.
            if (string.Equals(result.WorkflowStatus, "replies-outstanding", StringComparison.Ordinal))
            {
                return OperatorReport.Pending(OperationKind.Receive, null);
            }

            if (string.Equals(result.WorkflowStatus, "replies-not-stored", StringComparison.Ordinal))
            {
                return OperatorReport.Failure(OperationKind.Receive, FailureAdvice.ForReplyNotStored());
            }

            if (string.Equals(result.WorkflowStatus, "received-to-fallback", StringComparison.Ordinal))
            {
                return OperatorReport.Failure(OperationKind.Receive, FailureAdvice.ForReplyStoredOutsideOutputFolder(result.FallbackStoreDirectory));
            }

            // A failed run that has a list status reports that status; without one, it falls back
            // to a generic failure.
            if (result.ExitCode != ExitCodes.Success)
            {
                if (!string.IsNullOrEmpty(result.ListStatus))
                {
                    return OperatorReport.ForStatus(OperationKind.Receive, result.ListStatus, null);
                }

                return OperatorReport.Failure(OperationKind.Receive, null);
            }

            // A successful run that fetched nothing yields a nothing-to-do report with an empty
            // message.
            if (result.DownloadedCount == 0)
            {
                return OperatorReport.Nothing(OperationKind.Receive, string.Empty);
            }

            return OperatorReport.Success(OperationKind.Receive, BuildSuccessSummary(result));
        }

        private static string BuildSuccessSummary(ReceiveAllResult result)
        {
            // The printed count picks the ending. Downloaded 3 with Printed 0 ends in a period, or
            // in the print-ready hint when printing failed. Printed 3 or more of 3 ends in "und
            // gedruckt.". Printed 2 of 3 ends in ", davon 2 gedruckt.".
            string summary = result.DownloadedCount == 1
                ? "1 Rückmeldung wurde von TORVOZA abgeholt"
                : result.DownloadedCount + " Rückmeldungen wurden von TORVOZA abgeholt";

            if (result.PrintedCount <= 0)
            {
                if (PrintStatuses.Is(result.PrintStatus, "failed"))
                {
                    return summary + ". Der Druck war nicht möglich; die Dateien liegen im Ordner \"print-ready\" und können von dort gedruckt werden.";
                }

                return summary + ".";
            }

            if (result.PrintedCount >= result.DownloadedCount)
            {
                return summary + " und gedruckt.";
            }

            return summary + ", davon " + result.PrintedCount + " gedruckt.";
        }
    }
}
