/*
 * Runs the list command. Bind takes the optional output path and the integration-log flag and
 * rejects anything else. Execute builds an operation client through the context, runs ListCommand,
 * and maps the result to an operator report stored in the context plus an exit code. The checks
 * run in a fixed order: local capture, then unknown outcome, then failure or the count of waiting
 * replies.
 */
using BrataDex.Commands;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    internal sealed class ListCliCommand : ICommand
    {
        private string outputPath;
        private bool integrationLoggingEnabled;

        public string Name { get { return "list"; } }

        public OperationKind Operation { get { return OperationKind.Inspect; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe list [--output-path <directory>] [--log-path <file>] [--quiet] [--integration-log]"
                };
            }
        }

        public void Bind(RawArguments args)
        {
            // TakeOption throws if --output-path was given twice.
            this.outputPath = args.TakeOption(OptionCatalog.OutputPath);
            this.integrationLoggingEnabled = args.TakeFlag(OptionCatalog.IntegrationLog);
            // Any positional argument gets this list-specific message instead of the generic one.
            args.EnsureFullyConsumed(Name, "The list command does not accept an argument.");
        }

        public int Execute(CommandContext context)
        {
            OperationClientInputs inputs = new OperationClientInputs();
            inputs.CommandName = Name;
            inputs.IntegrationLoggingEnabled = this.integrationLoggingEnabled;
            inputs.OutputPath = this.outputPath;
            // With no input path, BuildOperationClient still reads the InputFilePath setting as a
            // fallback.
            inputs.InputFilePath = null;
            inputs.DebugSaveRequestCopy = false;

            OperationClient operationClient = context.BuildOperationClient(inputs);
            ServiceResult result = new ListCommand(operationClient.Client, context.Logger).Execute();
            // Local capture is checked first because no real service answer exists to judge
            // success or count from.
            if (result.IsLocalCapture)
            {
                context.Report = OperatorReport.LocalCapture(OperationKind.Inspect);
                return ExitCodes.Success;
            }

            // An outcome that cannot be known maps to the Pending exit code; the report carries
            // the reason and the HTTP status.
            if (result.OutcomeUnknown != OutcomeUnknownReason.None)
            {
                context.Report = OperatorReport.ForUnknownOutcome(OperationKind.Inspect, result.OutcomeUnknown, result.HttpStatus);
                return ExitCodes.Pending;
            }

            // The report is stored before returning so it is available however the exit code is
            // used.
            context.Report = BuildReport(result);
            return result.IsSuccess ? ExitCodes.Success : ExitCodes.Failure;
        }

        private static OperatorReport BuildReport(ServiceResult result)
        {
            if (!result.IsSuccess)
            {
                return OperatorReport.ForStatus(OperationKind.Inspect, result.Status, result.Message);
            }

            // A null list counts as zero, so it reports nothing waiting instead of failing. For
            // example, 1 gives the singular German sentence and 3 gives "Bei TORVOZA liegen 3
            // Rückmeldungen zum Abholen bereit."
            int count = result.Ruecksendungen == null ? 0 : result.Ruecksendungen.Count;
            if (count == 0)
            {
                return OperatorReport.Nothing(OperationKind.Inspect, string.Empty);
            }

            return OperatorReport.Success(OperationKind.Inspect,
                count == 1
                    ? "Bei TORVOZA liegt 1 R\u00FCckmeldung zum Abholen bereit."
                    : "Bei TORVOZA liegen " + count.ToString() + " R\u00FCckmeldungen zum Abholen bereit.");
        }
    }
}
