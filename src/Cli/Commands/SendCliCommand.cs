/*
 * Sends one request file and turns the resulting SendOutcome into an operator report. Bind reads
 * the options and flags. Execute builds an operation client, runs SendCommand and records a delete
 * offer on the context when the outcome names an input file that may be removed. The
 * positional-argument message and BuildReport are internal and reused by send-with-confirmation,
 * so both commands report outcomes the same way.
 */
using BrataDex.Commands;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    // Versand einer Meldung: "send" verschickt nur, "send-with-
    // confirmation" wartet anschließend auf die Bestätigung. Gemeinsame Grammatik.
    internal sealed class SendCliCommand : ICommand
    {
        /// <summary>
        /// Passed to EnsureFullyConsumed by both send commands. Its text points to --input-path
        /// when a positional file argument is given.
        /// </summary>
        internal const string PositionalOverride =
            "The send and send-with-confirmation commands accept --input-path <request.xml> instead of a positional file argument.";

        private string inputFilePath;
        private string outputPath;
        private bool integrationLoggingEnabled;
        private bool debugSaveRequestCopy;
        private bool archiveAndDelete;
        private bool offerDeleteOnRejection;

        public string Name { get { return "send"; } }

        public OperationKind Operation { get { return OperationKind.Send; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe send [--input-path <request.xml>] [--output-path <directory>] [--log-path <file>] [--quiet] [--integration-log] [--debug-save-request-copy] [--archive-and-delete] [--offer-delete-on-rejection]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            // May stay empty. The operation client receives it in its inputs, and SendCommand gets
            // both this value and the client's settings input path.
            inputFilePath = args.TakeOption("--input-path");
            outputPath = args.TakeOption("--output-path");
            integrationLoggingEnabled = args.TakeFlag("--integration-log");
            debugSaveRequestCopy = args.TakeFlag("--debug-save-request-copy");
            archiveAndDelete = args.TakeFlag("--archive-and-delete");
            offerDeleteOnRejection = args.TakeFlag("--offer-delete-on-rejection");

            args.EnsureFullyConsumed(Name, PositionalOverride);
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

            SendOutcome outcome = new SendCommand(operationClient.Client, operationClient.Settings.InputFilePath, operationClient.Settings.OutputPath, context.Logger)
                .Execute(inputFilePath, debugSaveRequestCopy, archiveAndDelete, offerDeleteOnRejection);

            // The offer is recorded only when the outcome names a deletable input path. The
            // archive directory and archived path are passed along as given.
            if (!string.IsNullOrEmpty(outcome.DeletableInputPath))
            {
                context.SendFailureDeleteOffer = new SendFailureDeleteOffer(
                    outcome.DeletableInputPath,
                    outcome.DeleteArchiveDirectory,
                    outcome.ArchivedInputPath);
            }

            context.Report = BuildReport(outcome);
            return outcome.ExitCode;
        }

        // Testbare Übersetzung des fachlichen Ergebnisses in einen Bericht.
        internal static OperatorReport BuildReport(SendOutcome outcome)
        {
            // Order decides the report: local capture, then unknown outcome, then a TORVOZA status,
            // then a success summary, and finally the exit code alone.
            if (outcome.IsLocalCapture)
            {
                return OperatorReport.LocalCapture(OperationKind.Send);
            }

            if (outcome.OutcomeUnknown != OutcomeUnknownReason.None)
            {
                return OperatorReport.ForUnknownOutcome(OperationKind.Send, outcome.OutcomeUnknown, outcome.HttpStatus);
            }

            // A remote status wins even when the exit code is success, so the summary below is
            // used only when no such status came back.
            if (!string.IsNullOrEmpty(outcome.TorvozaStatus))
            {
                return OperatorReport.ForStatus(OperationKind.Send, outcome.TorvozaStatus, outcome.TorvozaMessage);
            }

            // Success needs both a success exit code and a non-empty summary; a success without a
            // summary falls through to the exit-code report.
            if (outcome.ExitCode == ExitCodes.Success && !string.IsNullOrEmpty(outcome.OperatorSummary))
            {
                return OperatorReport.Success(OperationKind.Send, outcome.OperatorSummary);
            }

            // Every case not matched above, such as a failure with no remote status, is reported
            // from the exit code alone.
            return OperatorReport.FromExitCode(OperationKind.Send, outcome.ExitCode);
        }
    }
}
