/*
 * Runs the print-files command: it turns an input file or the files directly inside an input
 * folder into a sorted list of printable replies, then either sends them to a printer the operator
 * selects or, in a dry run, writes what would be printed into an output folder. ResolveInputPath
 * and ResolveFiles feed the first Execute overload, which passes the list and the count of
 * excluded files to the second. In a dry run, ExecuteDryRun tries split PDF parts first, then an
 * internal whole-file PDF, then a normalized text copy, and tallies each outcome in a
 * DryRunResult. Both paths report key=value lines on the console and return a PrintFilesResult
 * with an exit code, a status and a count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrataDex.Logging;
using BrataDex.Rendering;
using BrataDex.Status;

namespace BrataDex.Commands
{
    internal sealed class PrintFilesCommand
    {
        /// <summary>
        /// Used only by the print path, which passes it to ReceivedFilePrintService; the dry run
        /// does not log.
        /// </summary>
        private readonly Logger logger;

        public PrintFilesCommand(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// An empty path throws ArgumentException, and a path that is neither a file nor a folder
        /// throws OperatorDataException, both before any console output.
        /// </summary>
        public PrintFilesResult Execute(string inputPath, string outputPath, bool dryRun)
        {
            int excludedNoticeCount;
            IList<string> files = ResolveFiles(ResolveInputPath(inputPath), out excludedNoticeCount);
            return Execute(files, excludedNoticeCount, outputPath, dryRun);
        }

        /// <summary>
        /// The list is taken as already filtered, and excludedNoticeCount is only reported, never
        /// recomputed. A dry run returns Failure only when a file threw while being processed;
        /// skipped non-text files still give Success.
        /// </summary>
        public PrintFilesResult Execute(IList<string> files, int excludedNoticeCount, string outputPath, bool dryRun)
        {
            if (dryRun)
            {
                string resolvedOutputPath = ResolveDryRunOutputPath(outputPath);
                DryRunResult result = ExecuteDryRun(files, resolvedOutputPath);

                Console.WriteLine("print.mode=dry-run");
                Console.WriteLine("print.status=" + result.Status);
                Console.WriteLine("print.inputFileCount=" + files.Count.ToString());
                Console.WriteLine("print.excludedNoticeFileCount=" + excludedNoticeCount.ToString());
                Console.WriteLine("print.dryRunOutputPath=" + resolvedOutputPath);
                Console.WriteLine("print.processedFileCount=" + result.ProcessedFileCount.ToString());
                Console.WriteLine("print.normalizedFileCount=" + result.NormalizedFileCount.ToString());
                Console.WriteLine("print.readableFileCount=" + result.ReadableFileCount.ToString());
                Console.WriteLine("print.skippedNonTextFileCount=" + result.SkippedNonTextFileCount.ToString());
                Console.WriteLine("print.failedFileCount=" + result.FailedFileCount.ToString());
                WriteDryRunSavedFiles(result.WrittenFiles);
                if (!string.IsNullOrEmpty(result.WarningMessage))
                {
                    Console.WriteLine("print.warning=" + result.WarningMessage);
                }

                // The dry run passes the normalized-file count and true, while the print path
                // passes the printed count and false. A dry run that wrote only PDFs therefore
                // reports 0 here.
                return new PrintFilesResult(result.FailedFileCount > 0 ? ExitCodes.Failure : ExitCodes.Success, result.Status, result.NormalizedFileCount, true);
            }

            Console.WriteLine("print.mode=print");
            Console.WriteLine("print.excludedNoticeFileCount=" + excludedNoticeCount.ToString());
            // With nothing to print, the printer step is not reached and the run succeeds. The
            // status separates empty input from input where every file was excluded: for example,
            // a folder of 3 files all rejected by ReplyPrintPolicy gives
            // skipped-no-printable-files with skippedFileCount=3.
            if (files.Count == 0)
            {
                string skippedStatus = excludedNoticeCount > 0 ? "skipped-no-printable-files" : "skipped-no-files";
                Console.WriteLine("print.status=" + skippedStatus);
                Console.WriteLine("print.printedFileCount=0");
                Console.WriteLine("print.readableFileCount=0");
                Console.WriteLine("print.skippedFileCount=" + excludedNoticeCount.ToString());
                return new PrintFilesResult(ExitCodes.Success, skippedStatus, 0, false);
            }

            // Written before the print call, so the console shows progress ahead of the printer
            // selection step.
            Console.WriteLine("print.progress=awaiting-printer-selection");

            PrintReceivedFilesResult printResult = ReceivedFilePrintService.PrintWithPrinterSelection(files, logger);
            Console.WriteLine("print.status=" + printResult.Status);
            if (!string.IsNullOrEmpty(printResult.PrinterName))
            {
                Console.WriteLine("print.printerName=" + printResult.PrinterName);
            }
            Console.WriteLine("print.printedFileCount=" + printResult.PrintedFileCount.ToString());
            Console.WriteLine("print.readableFileCount=" + printResult.ReadableFileCount.ToString());
            Console.WriteLine("print.skippedFileCount=" + printResult.SkippedFileCount.ToString());
            if (!string.IsNullOrEmpty(printResult.WarningMessage))
            {
                Console.WriteLine("print.warning=" + printResult.WarningMessage);
            }

            // A cancelled print still gives the Success exit code; see IsSuccessfulPrintStatus.
            return new PrintFilesResult(
                IsSuccessfulPrintStatus(printResult.Status) ? ExitCodes.Success : ExitCodes.Failure,
                printResult.Status,
                printResult.PrintedFileCount,
                false);
        }

        /// <summary>
        /// Matching ignores case. Any other status, including null or empty, gives a failure exit
        /// code.
        /// </summary>
        private static bool IsSuccessfulPrintStatus(string status)
        {
            return string.Equals(status, "printed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "printed-with-warnings", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null list is ignored and empty entries are skipped, so each saved path appears on its
        /// own line.
        /// </summary>
        private static void WriteDryRunSavedFiles(IList<string> writtenFiles)
        {
            if (writtenFiles == null)
            {
                return;
            }

            for (int i = 0; i < writtenFiles.Count; i++)
            {
                if (!string.IsNullOrEmpty(writtenFiles[i]))
                {
                    Console.WriteLine("print.dryRunSavedFile=" + writtenFiles[i]);
                }
            }
        }

        /// <summary>
        /// Each file is handled on its own: any exception is counted as a failure, added to the
        /// warnings, and the loop moves to the next file. The three output paths are tried in
        /// order, and the first that succeeds ends the file's handling through continue.
        /// </summary>
        private DryRunResult ExecuteDryRun(IList<string> files, string outputPath)
        {
            DryRunResult result = new DryRunResult();
            // Created before the loop, so even an empty file list leaves the output folder in
            // place.
            Directory.CreateDirectory(outputPath);

            for (int index = 0; index < files.Count; index++)
            {
                string sourcePath = files[index];
                try
                {
                    byte[] rawContent = File.ReadAllBytes(sourcePath);
                    ReplyContentKind kind;
                    string diagnostic;
                    // Computed before rendering so that the PDF parts and the internal copy share
                    // it; the plain-text path below names its copy after the source file instead.
                    string stem = ReceivedFileStorage.PrintReadyStemFor(Path.GetFileName(sourcePath));
                    IList<ReadablePart> readableParts = ReadableReplyRenderer.TryBuildPdfParts(
                        Path.GetFileName(sourcePath), rawContent, out kind, out diagnostic);
                    // A non-null part list means the renderer split the file. The file counts once
                    // as processed and once as readable however many parts it yields: 3 parts add
                    // 3 written files but 1 to each counter.
                    if (readableParts != null)
                    {
                        for (int part = 0; part < readableParts.Count; part++)
                        {
                            result.WrittenFiles.Add(UniqueFileWriter.Write(
                                outputPath, stem, readableParts[part].FileNameTail, ".pdf", readableParts[part].Pdf));
                        }
                        result.ProcessedFileCount++;
                        result.ReadableFileCount++;
                        continue;
                    }

                    // The internal copy is made only when the layout is readable and the formatter
                    // reports it as text. Otherwise the file falls through to the plain-text
                    // path.
                    if (ReceivedReplyClassifier.HasReadableLayout(kind))
                    {
                        bool isText;
                        byte[] pdf = PrintReadyPdfFormatter.Build(
                            rawContent,
                            "INTERN – NICHT WEITERGEBEN: enthält die Fälle aller Dienstgeber dieser Datei",
                            out isText);
                        // The internal copy counts as processed but neither as readable nor as
                        // normalized.
                        if (isText)
                        {
                            result.WrittenFiles.Add(UniqueFileWriter.Write(outputPath, stem, "_INTERN", ".pdf", pdf));
                            result.ProcessedFileCount++;
                            continue;
                        }
                    }

                    bool changed;
                    bool isTextFile;
                    // NormalizedFileCount rises only when the formatter reports the bytes as
                    // changed. A non-text result is skipped with a warning and does not count as a
                    // failure.
                    byte[] normalized = PrinterPageBreakFormatter.NormalizePayload(rawContent, out changed, out isTextFile);
                    if (!isTextFile)
                    {
                        result.SkippedNonTextFileCount++;
                        result.AddWarning("Skipped non-text file: " + sourcePath);
                        continue;
                    }

                    // The copy keeps the source file's own name; the fixed fallback name is used
                    // only when that name comes back empty.
                    result.WrittenFiles.Add(UniqueFileWriter.Write(
                        outputPath,
                        BuildDryRunOutputFileName(Path.GetFileName(sourcePath)),
                        normalized));
                    result.ProcessedFileCount++;
                    if (changed)
                    {
                        result.NormalizedFileCount++;
                    }
                }
                catch (Exception ex)
                {
                    result.FailedFileCount++;
                    result.AddWarning("Dry-run failed for " + sourcePath + ": " + ex.Message);
                }
            }

            // Any failure takes priority, then any processed file, else no printable files. For
            // example, 4 processed and 1 failed gives dry-run-failed, and files that were only
            // skipped as non-text give dry-run-no-printable-files.
            if (result.FailedFileCount > 0)
            {
                result.Status = "dry-run-failed";
                return result;
            }

            if (result.ProcessedFileCount > 0)
            {
                result.Status = "dry-run-completed";
                return result;
            }

            result.Status = "dry-run-no-printable-files";
            return result;
        }

        private static string BuildDryRunOutputFileName(string sourceName)
        {
            if (!string.IsNullOrEmpty(sourceName))
            {
                return sourceName;
            }

            return "normalized.txt";
        }

        private static string ResolveInputPath(string inputPath)
        {
            if (string.IsNullOrEmpty(inputPath))
            {
                throw new ArgumentException("The print-files command requires --input-path <file-or-directory>.");
            }

            // A relative path is anchored to the current directory, and GetFullPath resolves
            // segments such as .., so the existence check and the later listing work on one
            // absolute path.
            string resolvedPath = Path.IsPathRooted(inputPath)
                ? Path.GetFullPath(inputPath)
                : Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, inputPath));

            if (!File.Exists(resolvedPath) && !Directory.Exists(resolvedPath))
            {
                throw new BrataDex.Status.OperatorDataException(
                    BrataDex.Status.FailureAdvice.ForMissingPrintInput(resolvedPath),
                    "The print-files input path was not found: " + resolvedPath);
            }

            return resolvedPath;
        }

        private static string ResolveDryRunOutputPath(string outputPath)
        {
            // An empty value falls back to print-dry-run-output under the current directory, and a
            // relative value is anchored there too. The folder is not checked here; ExecuteDryRun
            // creates it.
            string resolvedPath = string.IsNullOrEmpty(outputPath)
                ? Path.Combine(Environment.CurrentDirectory, "print-dry-run-output")
                : outputPath;

            if (Path.IsPathRooted(resolvedPath))
            {
                return resolvedPath;
            }

            return Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, resolvedPath));
        }

        /// <summary>
        /// A single file is returned alone, or counted as excluded. A folder is listed without
        /// subfolders and sorted case-insensitively by ordinal, so processing and output order stay
        /// the same across runs. Each file rejected by ReplyPrintPolicy raises excludedNoticeCount
        /// instead of vanishing silently.
        /// </summary>
        private static IList<string> ResolveFiles(string resolvedInputPath, out int excludedNoticeCount)
        {
            List<string> files = new List<string>();
            excludedNoticeCount = 0;

            if (File.Exists(resolvedInputPath))
            {
                if (ReplyPrintPolicy.IsPrintableReplyFile(resolvedInputPath))
                {
                    files.Add(resolvedInputPath);
                }
                else
                {
                    excludedNoticeCount++;
                }
                return files;
            }

            string[] entries = Directory.GetFiles(resolvedInputPath, "*", SearchOption.TopDirectoryOnly);
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < entries.Length; index++)
            {
                if (!ReplyPrintPolicy.IsPrintableReplyFile(entries[index]))
                {
                    excludedNoticeCount++;
                    continue;
                }
                files.Add(entries[index]);
            }

            return files;
        }

        /// <summary>
        /// Mutable tally filled by ExecuteDryRun; Status starts empty and is set on every return
        /// path of ExecuteDryRun.
        /// </summary>
        private sealed class DryRunResult
        {
            public DryRunResult()
            {
                Status = string.Empty;
                WarningMessage = string.Empty;
                WrittenFiles = new List<string>();
            }

            public string Status { get; set; }
            public int ProcessedFileCount { get; set; }
            public int NormalizedFileCount { get; set; }
            public int ReadableFileCount { get; set; }
            public int SkippedNonTextFileCount { get; set; }
            public int FailedFileCount { get; set; }
            public string WarningMessage { get; set; }
            public IList<string> WrittenFiles { get; private set; }

            /// <summary>
            /// Empty messages are ignored, and later ones are joined with " | ". For example,
            /// warnings A and then B give "A | B".
            /// </summary>
            public void AddWarning(string message)
            {
                if (string.IsNullOrEmpty(message))
                {
                    return;
                }

                if (string.IsNullOrEmpty(WarningMessage))
                {
                    WarningMessage = message;
                    return;
                }

                WarningMessage += " | " + message;
            }
        }
    }
}
