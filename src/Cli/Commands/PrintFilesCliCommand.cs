/*
 * Parses the print-files arguments and prints either a given file or directory, or the file list
 * read from an earlier result file, then turns the outcome into an operator report. Bind fills the
 * fields that Execute reads, so Bind has to run first. Both input paths end in a PrintFilesCommand
 * built with the context's logger. The single result that command returns sets both the report
 * stored on the context and the process exit code.
 */
using System;
using BrataDex.Commands;
using BrataDex.Diagnostics;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    internal sealed class PrintFilesCliCommand : ICommand
    {
        private string inputFilePath;
        private string resultFilePath;
        private string outputPath;
        private bool dryRun;

        public string Name { get { return "print-files"; } }

        public OperationKind Operation { get { return OperationKind.Print; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe print-files --input-path <file-or-directory> [--dry-run [--output-path <directory>]] [--log-path <file>] [--quiet]",
                    "  bratadex.exe print-files --from-result-file <file> [--dry-run [--output-path <directory>]] [--log-path <file>] [--quiet]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            inputFilePath = args.TakeOption("--input-path");
            resultFilePath = args.TakeOption("--from-result-file");
            dryRun = args.TakeFlag("--dry-run");
            outputPath = args.TakeOption("--output-path");

            // Throws when both sources are empty and also when both are given, because true ==
            // true and false == false both match. Only one source per run is accepted.
            if (string.IsNullOrEmpty(inputFilePath) == string.IsNullOrEmpty(resultFilePath))
            {
                throw new ArgumentException("The print-files command requires either --input-path <file-or-directory> or --from-result-file <file>.");
            }

            // An output directory is only accepted for a preview, so --output-path without
            // --dry-run is rejected.
            if (!dryRun && !string.IsNullOrEmpty(outputPath))
            {
                throw new ArgumentException("The --output-path option is only valid with --dry-run for the print-files command.");
            }

            args.EnsureFullyConsumed(Name, null);
        }

        public int Execute(CommandContext context)
        {
            PrintFilesResult result = string.IsNullOrEmpty(resultFilePath)
                ? new PrintFilesCommand(context.Logger).Execute(inputFilePath, outputPath, dryRun)
                : ExecuteFromResultFile(context);

            context.Report = BuildReport(result);

            return result.ExitCode;
        }

        private PrintFilesResult ExecuteFromResultFile(CommandContext context)
        {
            // Set by the reader to the number of listed entries reported as missing. It is only
            // logged and printed; the print itself gets just the returned paths.
            int missingFileCount;
            System.Collections.Generic.IList<string> filePaths = ReceivedFileListFile.Read(resultFilePath, out missingFileCount);

            if (context.Logger != null)
            {
                context.Logger.Info("event=print-from-result-file file=" + ReceivedFileListFile.PathFor(resultFilePath)
                    + " fileCount=" + filePaths.Count + " missingFileCount=" + missingFileCount + ".");
            }

            // Written as a key=value line on standard output even when the logger is null, so the
            // count is visible either way.
            Console.WriteLine("print.missingFileCount=" + missingFileCount);

            // The listed files are taken as they are, with no notices left out, so the excluded
            // notice count is zero.
            return new PrintFilesCommand(context.Logger).Execute(filePaths, 0, outputPath, dryRun);
        }

        // Testbare Übersetzung des fachlichen Ergebnisses in einen Bericht.
        internal static OperatorReport BuildReport(PrintFilesResult result)
        {
            // Checks run in a fixed order and the first match wins. A failed exit code beats a dry
            // run, so a failed preview is still reported as a failure. Example: a success exit
            // code, no dry run, no cancel and PrintedFileCount 3 give "3 Dateien wurden an den
            // Drucker übergeben."
            if (result.ExitCode != ExitCodes.Success)
            {
                return OperatorReport.Failure(OperationKind.Print, FailureAdvice.ForPrintFailure(result.Status));
            }

            if (result.IsDryRun)
            {
                return OperatorReport.Nothing(OperationKind.Print, "Die Vorschau wurde erstellt. Es wurde nichts gedruckt.");
            }

            if (PrintStatuses.Is(result.Status, "cancelled"))
            {
                return OperatorReport.Nothing(OperationKind.Print, "Der Druck wurde abgebrochen. Die Dateien bleiben gespeichert und können jederzeit erneut gedruckt werden.");
            }

            // A count of zero or below, without a cancel, yields a nothing-to-do report with an
            // empty message.
            if (result.PrintedFileCount <= 0)
            {
                return OperatorReport.Nothing(OperationKind.Print, string.Empty);
            }

            string summary = result.PrintedFileCount == 1
                ? "1 Datei wurde an den Drucker übergeben."
                : result.PrintedFileCount + " Dateien wurden an den Drucker übergeben.";

            return OperatorReport.Success(OperationKind.Print, summary);
        }
    }
}
