/*
 * Carries the outcome of a receive-all run back to its caller. The shorter constructors chain into
 * the longest one, supplying zero replies not stored, OutcomeUnknownReason.None and an empty
 * fallback folder. Null string inputs become empty strings. PrintStatus, HttpStatus and
 * ReceivedFilePaths stay writable so they can be filled in after construction.
 */
using System.Collections.Generic;
using BrataDex.Status;

namespace BrataDex.Commands
{
    internal sealed class ReceiveAllResult
    {
        public ReceiveAllResult(int exitCode, string workflowStatus, int downloadedCount, int printedCount, string listStatus)
            : this(exitCode, workflowStatus, downloadedCount, printedCount, listStatus, 0,
                OutcomeUnknownReason.None)
        {
        }

        public ReceiveAllResult(int exitCode, string workflowStatus, int downloadedCount, int printedCount, string listStatus,
            int notStoredCount, OutcomeUnknownReason outcomeUnknown)
            : this(exitCode, workflowStatus, downloadedCount, printedCount, listStatus, notStoredCount, outcomeUnknown, string.Empty)
        {
        }

        public ReceiveAllResult(int exitCode, string workflowStatus, int downloadedCount, int printedCount, string listStatus,
            int notStoredCount, OutcomeUnknownReason outcomeUnknown, string fallbackStoreDirectory)
        {
            ExitCode = exitCode;
            WorkflowStatus = workflowStatus ?? string.Empty;
            DownloadedCount = downloadedCount;
            PrintedCount = printedCount;
            ListStatus = listStatus ?? string.Empty;
            NotStoredCount = notStoredCount;
            OutcomeUnknown = outcomeUnknown;
            FallbackStoreDirectory = fallbackStoreDirectory ?? string.Empty;
            // Empty until a later print step assigns it.
            PrintStatus = string.Empty;
        }

        public int ExitCode { get; private set; }
        public string WorkflowStatus { get; private set; }
        public int DownloadedCount { get; private set; }
        public int PrintedCount { get; private set; }
        public string PrintStatus { get; set; }
        public string ListStatus { get; private set; }
        public int NotStoredCount { get; private set; }
        public OutcomeUnknownReason OutcomeUnknown { get; private set; }
        /// <summary>
        /// Stays 0 unless set after construction.
        /// </summary>
        public int HttpStatus { get; set; }
        public string FallbackStoreDirectory { get; private set; }
        /// <summary>
        /// No constructor sets this, so it is null until assigned and readers must allow for that.
        /// </summary>
        public IList<string> ReceivedFilePaths { get; set; }
    }
}
