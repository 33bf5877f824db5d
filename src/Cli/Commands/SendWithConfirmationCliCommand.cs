/*
 * Sends a request and then waits for its confirmation. It uses the same argument grammar as send,
 * plus wait, poll, state and print options. Execute builds the operation client like send and runs
 * SendWithConfirmationCommand with the client's local capture mode. It then records the delete
 * offer and received file paths on the context. The report comes from SendCliCommand.BuildReport,
 * so both send commands map outcomes the same way.
 */
using BrataDex.Commands;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    internal sealed class SendWithConfirmationCliCommand : ICommand
    {
        private string inputFilePath;
        private string outputPath;
        private string confirmationOutputPath;
        private string stateFilePath;
        /// <summary>
        /// The third argument of the parse call is 180 here and 0 in receive-all; the poll interval
        /// uses 5 in both.
        /// </summary>
        private int maxWaitSeconds;
        private int pollIntervalSeconds;
        private bool integrationLoggingEnabled;
        private bool debugSaveRequestCopy;
        private bool printReceivedFiles;
        private bool archiveAndDelete;
        private bool offerDeleteOnRejection;

        public string Name { get { return "send-with-confirmation"; } }

        public OperationKind Operation { get { return OperationKind.Send; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe send-with-confirmation [--input-path <request.xml>] [--output-path <directory>] [--confirmation-output-path <directory>] [--max-wait-seconds <seconds>] [--poll-interval-seconds <seconds>] [--state-path <file>] [--log-path <file>] [--quiet] [--integration-log] [--debug-save-request-copy] [--print-received-files] [--archive-and-delete] [--offer-delete-on-rejection]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            inputFilePath = args.TakeOption("--input-path");
            outputPath = args.TakeOption("--output-path");
            confirmationOutputPath = args.TakeOption("--confirmation-output-path");
            stateFilePath = args.TakeOption("--state-path");
            maxWaitSeconds = RawArguments.ParsePositiveIntOption(args.TakeOption("--max-wait-seconds"), "--max-wait-seconds", 180);
            pollIntervalSeconds = RawArguments.ParsePositiveIntOption(args.TakeOption("--poll-interval-seconds"), "--poll-interval-seconds", 5);
            integrationLoggingEnabled = args.TakeFlag("--integration-log");
            debugSaveRequestCopy = args.TakeFlag("--debug-save-request-copy");
            printReceivedFiles = args.TakeFlag("--print-received-files");
            archiveAndDelete = args.TakeFlag("--archive-and-delete");
            offerDeleteOnRejection = args.TakeFlag("--offer-delete-on-rejection");

            // Reuses the send command's message, since both commands take the request file only
            // through --input-path.
            args.EnsureFullyConsumed(Name, SendCliCommand.PositionalOverride);
        }

        public int Execute(CommandContext context)
        {
            OperationClientInputs inputs = new OperationClientInputs();
            inputs.CommandName = Name;
            inputs.IntegrationLoggingEnabled = integrationLoggingEnabled;
            inputs.OutputPath = outputPath;
            inputs.InputFilePath = inputFilePath;
            inputs.DebugSaveRequestCopy = debugSaveRequestCopy;

            OperationClient operationClient = context.BuildOperationClient(inputs);

            // Unlike send, this call passes in the client's local capture mode. It also forwards
            // the wait, poll, state and print values taken in Bind.
            SendOutcome outcome = new SendWithConfirmationCommand(operationClient.Client, operationClient.Settings.InputFilePath, operationClient.Settings.OutputPath, context.Logger, operationClient.Settings.IsLocalCaptureMode)
                .Execute(inputFilePath, confirmationOutputPath, maxWaitSeconds, pollIntervalSeconds, stateFilePath, debugSaveRequestCopy, printReceivedFiles, archiveAndDelete, offerDeleteOnRejection);

            // As in send, an offer is stored only when the outcome names a deletable input path.
            if (!string.IsNullOrEmpty(outcome.DeletableInputPath))
            {
                context.SendFailureDeleteOffer = new SendFailureDeleteOffer(
                    outcome.DeletableInputPath,
                    outcome.DeleteArchiveDirectory,
                    outcome.ArchivedInputPath);
            }

            // Received paths are copied to the context before the report is built, whatever the
            // exit code is.
            context.ReceivedFilePaths = outcome.ReceivedFilePaths;
            context.Report = SendCliCommand.BuildReport(outcome);
            return outcome.ExitCode;
        }
    }
}
