using System;

namespace BrataDex.Commands
{
    // Outcome tokens of both the print path and the dry-run path.
    // Exposed as strings because they end up verbatim in the command
    // output; the constant set is the single source of truth for both
    // write sites and comparison sites.
    internal static class PrintStatuses
    {
        /// <summary>
        /// These tokens go out verbatim as print.status values, so renaming one changes the output
        /// format.
        /// </summary>
        public const string SkippedNoFiles = "skipped-no-files";
        public const string SkippedNonInteractive = "skipped-non-interactive";
        public const string SkippedNoPrintableFiles = "skipped-no-printable-files";
        public const string Printed = "printed";
        public const string PrintedWithWarnings = "printed-with-warnings";
        public const string Cancelled = "cancelled";
        public const string Failed = "failed";
        public const string DryRunCompleted = "dry-run-completed";
        public const string DryRunFailed = "dry-run-failed";
        public const string DryRunNoPrintableFiles = "dry-run-no-printable-files";

        public static bool Is(string status, string expected)
        {
            // Case-insensitive, so a status that differs only in case still matches.
            return string.Equals(status, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed class PrintFilesResult
    {
        public PrintFilesResult(int exitCode, string status, int printedFileCount, bool isDryRun)
        {
            ExitCode = exitCode;
            // A null status becomes empty so output writers never print "null".
            Status = status ?? string.Empty;
            PrintedFileCount = printedFileCount;
            IsDryRun = isDryRun;
        }

        public int ExitCode { get; private set; }
        public string Status { get; private set; }
        public int PrintedFileCount { get; private set; }
        public bool IsDryRun { get; private set; }
    }
}
