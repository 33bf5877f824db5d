/*
 * Reruns the print-ready step over replies that already lie on disk, either as a preview or for
 * real. Bind requires --input-path and takes an optional --dry-run. Execute hands both to
 * PrintReadyRebuilder, writes its result as key=value lines on standard output and stores an
 * operator report on the context. The status "failed" is the only one that gives a failure exit
 * code; every other status, including "nothing-found", ends with success.
 */
using System;
using BrataDex.Commands;
using BrataDex.Diagnostics;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    // Wiederholungslauf: macht aus bereits vorliegenden Rückmeldungen
    // lesbare Druckfassungen.
    internal sealed class RebuildPrintReadyCliCommand : ICommand
    {
        private string inputPath;
        private bool dryRun;

        public string Name { get { return "rebuild-print-ready"; } }

        public OperationKind Operation { get { return OperationKind.PrintPreparation; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe rebuild-print-ready --input-path <file-or-directory> [--dry-run] [--log-path <file>] [--quiet]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            inputPath = args.TakeOption("--input-path");
            dryRun = args.TakeFlag("--dry-run");

            if (string.IsNullOrEmpty(inputPath))
            {
                throw new ArgumentException("The rebuild-print-ready command requires --input-path <file-or-directory>.");
            }

            args.EnsureFullyConsumed(Name, null);
        }

        public int Execute(CommandContext context)
        {
            // The rebuilder gets the raw input path; the path printed below comes from its result,
            // not from the argument.
            PrintReadyRebuildResult result = new PrintReadyRebuilder(context.Logger).Execute(inputPath, dryRun);

            // Each count is printed even when it is zero. The file lists below print one line per
            // entry and nothing when they are empty.
            Console.WriteLine("rebuild.mode=" + (result.IsDryRun ? "dry-run" : "apply"));
            Console.WriteLine("rebuild.inputPath=" + result.InputPath);
            Console.WriteLine("rebuild.status=" + result.Status);
            Console.WriteLine("rebuild.scannedFileCount=" + result.ScannedFileCount);
            Console.WriteLine("rebuild.foundFileCount=" + result.FoundFileCount);
            Console.WriteLine("rebuild.rebuiltFileCount=" + result.RebuiltFileCount);
            Console.WriteLine("rebuild.unchangedFileCount=" + result.UnchangedFileCount);
            Console.WriteLine("rebuild.removedFileCount=" + result.RemovedFileCount);
            Console.WriteLine("rebuild.skippedFileCount=" + result.SkippedFileCount);
            Console.WriteLine("rebuild.fallbackFileCount=" + result.FallbackFileCount);
            Console.WriteLine("rebuild.failedFileCount=" + result.FailedFileCount);
            for (int i = 0; i < result.RebuiltFiles.Count; i++)
            {
                Console.WriteLine("rebuild.rebuiltFile=" + result.RebuiltFiles[i]);
            }
            for (int i = 0; i < result.RemovedFiles.Count; i++)
            {
                Console.WriteLine("rebuild.removedFile=" + result.RemovedFiles[i]);
            }
            for (int i = 0; i < result.FallbackFiles.Count; i++)
            {
                Console.WriteLine("rebuild.fallbackFile=" + result.FallbackFiles[i]);
            }
            for (int i = 0; i < result.FailedFiles.Count; i++)
            {
                Console.WriteLine("rebuild.failedFile=" + result.FailedFiles[i]);
            }
            if (!string.IsNullOrEmpty(result.WarningMessage))
            {
                Console.WriteLine("rebuild.warning=" + result.WarningMessage);
            }

            context.Report = BuildReport(result);

            // Only "failed" maps to a failure exit code. A dry run or "nothing-found" still exits
            // with success, even though the report then says nothing was done.
            return PrintReadyRebuildStatuses.Is(result.Status, "failed") ? ExitCodes.Failure : ExitCodes.Success;
        }

        private static OperatorReport BuildReport(PrintReadyRebuildResult result)
        {
            // First match wins, so a failed run is reported as a failure even in dry-run mode. The
            // advice receives the failed file count.
            if (PrintReadyRebuildStatuses.Is(result.Status, "failed"))
            {
                return OperatorReport.Failure(OperationKind.PrintPreparation, FailureAdvice.ForPrintReadyRebuildFailure(result.FailedFileCount));
            }

            if (result.IsDryRun)
            {
                return OperatorReport.Nothing(OperationKind.PrintPreparation, "Die Vorschau wurde erstellt. Es wurde nichts geändert.");
            }

            // Checked after the dry run, so a preview that finds nothing still gets the preview
            // message.
            if (PrintReadyRebuildStatuses.Is(result.Status, "nothing-found"))
            {
                return OperatorReport.Nothing(OperationKind.PrintPreparation, "Im angegebenen Ordner liegen keine Krankenstandsbescheinigungen und keine Clearingmeldungen.");
            }

            // Example: RebuiltFileCount 1 gives the singular sentence, and 4 gives "4 lesbare
            // Druckfassungen wurden erstellt.". A count of 0 under any status not handled above
            // also takes the plural form with 0.
            string summary = result.RebuiltFileCount == 1
                ? "1 lesbare Druckfassung wurde erstellt."
                : result.RebuiltFileCount + " lesbare Druckfassungen wurden erstellt.";

            return OperatorReport.Success(OperationKind.PrintPreparation, summary);
        }
    }
}
