namespace BrataDex.Commands
{
    /// <summary>
    /// Outcome of one printing run of <see cref="ReceivedFilePrintService"/>: the status token (one of
    /// <see cref="PrintStatuses"/>), the printer the operator chose and the per-file counts.
    /// </summary>
    internal sealed class PrintReceivedFilesResult
    {
        public PrintReceivedFilesResult(string status, string printerName, int printedFileCount, int readableFileCount,
            int skippedFileCount, string warningMessage)
        {
            // Null strings become empty so output writers never print "null".
            Status = status ?? string.Empty;
            PrinterName = printerName ?? string.Empty;
            PrintedFileCount = printedFileCount;
            ReadableFileCount = readableFileCount;
            SkippedFileCount = skippedFileCount;
            WarningMessage = warningMessage ?? string.Empty;
        }

        public string Status { get; private set; }
        public string PrinterName { get; private set; }
        /// <summary>Printed replies (files), one print job each; the overview calls them "Druckaufträge".</summary>
        public int PrintedFileCount { get; private set; }
        /// <summary>Printed files that went out as readable per-employer documents.</summary>
        public int ReadableFileCount { get; private set; }
        /// <summary>Notice files, non-text files and copies that could not be printed.</summary>
        public int SkippedFileCount { get; private set; }
        public string WarningMessage { get; private set; }
    }
}
