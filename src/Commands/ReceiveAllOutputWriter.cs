/*
 * Prints the receive-all outcome to standard output as key=value lines, in a receive section and
 * an optional print section. WriteReceiveSection echoes each downloaded reply's fields while
 * counting saved, integrity-warning and fallback-stored replies. It then prints those totals, the
 * protocols that were not stored, optional outcome and HTTP details, and the wait and workflow
 * fields. Counters and workflow fields are always printed, even when zero or empty; per-reply and
 * error fields appear only when set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BrataDex.Status;

namespace BrataDex.Commands
{
    internal static class ReceiveAllOutputWriter
    {
        public static void WriteReceiveSection(string workflowStatus, IList<ReceivedReplyDownload> downloadedReplies,
            IList<string> notStoredReplyProtocols, int elapsedSeconds, int maxWaitSeconds, string correlationId,
            string stateFilePath, string lastError, OutcomeUnknownReason outcomeUnknown, int httpStatus,
            bool stateWriteFailed)
        {
            int savedCount = 0;
            int integrityWarningCount = 0;
            int fallbackStoreCount = 0;
            // A null list counts as zero replies not stored.
            int notStoredCount = notStoredReplyProtocols == null ? 0 : notStoredReplyProtocols.Count;

            Console.WriteLine("workflowStatus=" + workflowStatus);
            if (downloadedReplies != null)
            {
                for (int index = 0; index < downloadedReplies.Count; index++)
                {
                    ReceivedReplyDownload reply = downloadedReplies[index];
                    // Null entries are skipped and not counted anywhere.
                    if (reply == null)
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(reply.ProtocolNumber))
                    {
                        Console.WriteLine("receive.replyProtokollnummer=" + reply.ProtocolNumber);
                    }
                    if (!string.IsNullOrEmpty(reply.SavedFilePath))
                    {
                        Console.WriteLine("receive.savedFile=" + reply.SavedFilePath);
                    }
                    if (!string.IsNullOrEmpty(reply.Md5State))
                    {
                        Console.WriteLine("receive.md5=" + reply.Md5State);
                    }
                    if (!string.IsNullOrEmpty(reply.OriginalFileName))
                    {
                        Console.WriteLine("receive.originalFileName=" + reply.OriginalFileName);
                    }
                    // A fallback-stored reply prints its saved path a second time under its own
                    // key, so files kept outside the output folder stand out.
                    if (reply.StoredOutsideOutputFolder)
                    {
                        Console.WriteLine("receive.fallbackStorePath=" + reply.SavedFilePath);
                        fallbackStoreCount++;
                    }
                    if (reply.HasIntegrityWarning)
                    {
                        integrityWarningCount++;
                    }
                    // Every non-null reply counts as saved, whether or not it carries a saved
                    // path.
                    savedCount++;
                }
            }
            Console.WriteLine("receive.savedFileCount=" + savedCount.ToString());
            Console.WriteLine("receive.integrityWarningCount=" + integrityWarningCount.ToString());
            Console.WriteLine("receive.fallbackStoreCount=" + fallbackStoreCount.ToString());
            Console.WriteLine("receive.notStoredCount=" + notStoredCount.ToString());
            if (notStoredReplyProtocols != null)
            {
                for (int index = 0; index < notStoredReplyProtocols.Count; index++)
                {
                    Console.WriteLine("receive.notStoredReplyProtokollnummer=" + notStoredReplyProtocols[index]);
                }
            }

            // None prints nothing. Any other reason is mapped to its token by
            // TorvozaStatusCatalog.
            if (outcomeUnknown != OutcomeUnknownReason.None)
            {
                Console.WriteLine("receive.localOutcome=" + TorvozaStatusCatalog.UnknownOutcomeToken(outcomeUnknown));
            }
            // Zero means no HTTP status was recorded, and the line is left out.
            if (httpStatus != 0)
            {
                Console.WriteLine("receive.httpStatus=" + httpStatus.ToString(CultureInfo.InvariantCulture));
            }

            Console.WriteLine("wait.elapsedSeconds=" + elapsedSeconds.ToString());
            Console.WriteLine("wait.maxSeconds=" + maxWaitSeconds.ToString());
            // Written even when null or empty, giving a key with an empty value.
            Console.WriteLine("workflow.correlationId=" + correlationId);
            Console.WriteLine("workflow.statePath=" + stateFilePath);
            if (!string.IsNullOrEmpty(lastError))
            {
                Console.WriteLine("workflow.lastError=" + lastError);
            }
            if (stateWriteFailed)
            {
                Console.WriteLine("workflow.stateWriteFailed=true");
            }
        }

        public static void WritePrintSection(PrintReceivedFilesResult printResult)
        {
            // Without a print result there is no print section, and the receive section stands
            // alone.
            if (printResult == null)
            {
                return;
            }

            Console.WriteLine("print.status=" + printResult.Status);
            if (!string.IsNullOrEmpty(printResult.PrinterName))
            {
                Console.WriteLine("print.printerName=" + printResult.PrinterName);
            }
            // The three counts are always printed; the printer name and warning appear only when
            // non-empty.
            Console.WriteLine("print.printedFileCount=" + printResult.PrintedFileCount.ToString());
            Console.WriteLine("print.readableFileCount=" + printResult.ReadableFileCount.ToString());
            Console.WriteLine("print.skippedFileCount=" + printResult.SkippedFileCount.ToString());
            if (!string.IsNullOrEmpty(printResult.WarningMessage))
            {
                Console.WriteLine("print.warning=" + printResult.WarningMessage);
            }
        }
    }
}
