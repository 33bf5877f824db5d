/*
 * Fetches one reply by the protocol number given as the first positional argument, and maps the
 * ReceiveCommand result to a report and exit code. Bind requires that argument before reading the
 * options. Execute builds an operation client with no input file and checks the result in a fixed
 * order, so an unknown outcome wins over local capture and success.
 */
using System;
using BrataDex.Commands;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    // Abholen einer einzelnen Rückmeldung.
    internal sealed class ReceiveCliCommand : ICommand
    {
        private string protocolNumber;
        private string outputPath;
        private bool integrationLoggingEnabled;

        public string Name { get { return "receive"; } }

        public OperationKind Operation { get { return OperationKind.Receive; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe receive <protocolNumber> [--output-path <directory>] [--log-path <file>] [--quiet] [--integration-log]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            // Taken before the options; an empty or missing value stops binding with an argument
            // error.
            protocolNumber = args.TakePositional();

            if (string.IsNullOrEmpty(protocolNumber))
            {
                throw new ArgumentException("The selected command requires an argument.");
            }

            outputPath = args.TakeOption("--output-path");
            integrationLoggingEnabled = args.TakeFlag("--integration-log");

            args.EnsureFullyConsumed(Name, null);
        }

        public int Execute(CommandContext context)
        {
            OperationClientInputs inputs = new OperationClientInputs();
            inputs.CommandName = Name;
            inputs.IntegrationLoggingEnabled = integrationLoggingEnabled;
            inputs.OutputPath = outputPath;
            inputs.InputFilePath = null;
            inputs.DebugSaveRequestCopy = false;

            OperationClient operationClient = context.BuildOperationClient(inputs);

            ServiceResult result = new ReceiveCommand(operationClient.Client, operationClient.Settings.OutputPath, context.Logger)
                .Execute(protocolNumber);

            // An unknown outcome exits as pending, not as failure, with a report built from the
            // reason and the HTTP status.
            if (result.OutcomeUnknown != OutcomeUnknownReason.None)
            {
                context.Report = OperatorReport.ForUnknownOutcome(Operation, result.OutcomeUnknown, result.HttpStatus);
                return ExitCodes.Pending;
            }

            if (result.IsLocalCapture)
            {
                context.Report = OperatorReport.LocalCapture(Operation);
                return ExitCodes.Success;
            }

            // Only a success that stored a file reaches the success report below.
            if (result.IsSuccess && !result.HasStoredFile)
            {
                // TORVOZA hat keine abholbare Datei gemeldet.
                context.Report = OperatorReport.Pending(Operation, null);
                return ExitCodes.Pending;
            }

            if (result.IsSuccess)
            {
                context.Report = OperatorReport.Success(Operation, "Die Rückmeldung wurde von TORVOZA abgeholt und gespeichert.");
                return ExitCodes.Success;
            }

            // Every remaining result is not a success; it reports its status and message and exits
            // with failure.
            context.Report = OperatorReport.ForStatus(Operation, result.Status, result.Message);
            return ExitCodes.Failure;
        }
    }
}
