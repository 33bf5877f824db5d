/*
 * Collects the results of a send-and-wait workflow in SendConfirmationOutput and prints them as
 * key=value lines on standard output. The holder's string properties start empty so the writer can
 * test them with string.IsNullOrEmpty and skip absent values, and null result objects skip whole
 * sections. Write prints in a fixed order: workflow status, send result, receive result, matched
 * and saved files, extra replies, a saved-file count, wait and workflow data, and print results.
 */
using BrataDex.Soap;
using BrataDex.Status;
using System;
using System.Globalization;

namespace BrataDex.Commands
{
    /// <summary>
    /// Mutable holder that the caller fills before Write; the result objects, the reply list and
    /// PrintResult start as null, which Write treats as absent.
    /// </summary>
    internal sealed class SendConfirmationOutput
    {
        public SendConfirmationOutput()
        {
            this.WorkflowStatus = string.Empty;
            this.MatchedReplyProtocol = string.Empty;
            this.SavedFilePath = string.Empty;
            this.Md5State = string.Empty;
            this.CorrelationId = string.Empty;
            this.StateFilePath = string.Empty;
            this.LastError = string.Empty;
            this.AdditionalWarning = string.Empty;
        }

        public string WorkflowStatus { get; set; }
        public ServiceResult SendResult { get; set; }
        public ServiceResult ReceiveResult { get; set; }
        public string MatchedReplyProtocol { get; set; }
        public string SavedFilePath { get; set; }
        public string Md5State { get; set; }
        public bool StoredOutsideOutputFolder { get; set; }
        /// <summary>
        /// ElapsedSeconds and MaxWaitSeconds are printed every time, even when zero.
        /// </summary>
        public int ElapsedSeconds { get; set; }
        public int MaxWaitSeconds { get; set; }
        public string CorrelationId { get; set; }
        public string StateFilePath { get; set; }
        public string LastError { get; set; }
        public System.Collections.Generic.IList<ReceivedReplyDownload> AdditionalReceivedReplies { get; set; }
        public string AdditionalWarning { get; set; }
        public PrintReceivedFilesResult PrintResult { get; set; }
    }

    internal static class SendConfirmationOutputWriter
    {
        /// <summary>
        /// Expects a non-null output; a null argument fails with NullReferenceException on the
        /// first property access.
        /// </summary>
        public static void Write(SendConfirmationOutput output)
        {
            // Counts the main saved file plus each non-null additional reply; for example, a saved
            // file and two replies, one of them null, give 2.
            int savedFileCount = 0;
            Console.WriteLine("workflowStatus=" + output.WorkflowStatus);
            if (output.SendResult != null)
            {
                Console.WriteLine("send.status=" + output.SendResult.Status);
                // Category is printed as a stable token next to the raw status so scripts need not
                // parse TORVOZA's wording.
                Console.WriteLine("send.statusCategory=" + BrataDex.Status.FailureCategories.ToToken(output.SendResult.StatusInfo.Category));
                if (!string.IsNullOrEmpty(output.SendResult.LocalOutcomeToken))
                {
                    Console.WriteLine("send.localOutcome=" + output.SendResult.LocalOutcomeToken);
                }
                // Zero means no HTTP status was recorded, so the line is left out.
                if (output.SendResult.HttpStatus != 0)
                {
                    Console.WriteLine("send.httpStatus=" + output.SendResult.HttpStatus.ToString(CultureInfo.InvariantCulture));
                }
                if (!string.IsNullOrEmpty(output.SendResult.ProtocolNumber))
                {
                    Console.WriteLine("send.protokollnummer=" + output.SendResult.ProtocolNumber);
                }
                if (!string.IsNullOrEmpty(output.SendResult.Message))
                {
                    Console.WriteLine("send.message=" + output.SendResult.Message);
                }
            }
            // The receive section needs a non-empty status, not just a result object.
            if (output.ReceiveResult != null && !string.IsNullOrEmpty(output.ReceiveResult.Status))
            {
                Console.WriteLine("receive.status=" + output.ReceiveResult.Status);
                Console.WriteLine("receive.statusCategory=" + BrataDex.Status.FailureCategories.ToToken(output.ReceiveResult.StatusInfo.Category));
            }
            if (!string.IsNullOrEmpty(output.MatchedReplyProtocol))
            {
                Console.WriteLine("receive.replyProtokollnummer=" + output.MatchedReplyProtocol);
            }
            if (!string.IsNullOrEmpty(output.SavedFilePath))
            {
                Console.WriteLine("receive.savedFile=" + output.SavedFilePath);
                savedFileCount++;
                // The MD5 lines appear only together with a saved file; an Md5State on its own
                // prints nothing.
                if (!string.IsNullOrEmpty(output.Md5State))
                {
                    Console.WriteLine("receive.md5=" + output.Md5State);
                    // The warning count is derived from the state string through
                    // Md5VerificationStates, so it is 0 or 1.
                    Console.WriteLine("receive.integrityWarningCount=" + (Md5VerificationStates.IsIntegrityWarning(output.Md5State) ? 1 : 0).ToString());
                }
                Console.WriteLine("receive.fallbackStoreCount=" + (output.StoredOutsideOutputFolder ? 1 : 0).ToString());
                if (output.StoredOutsideOutputFolder)
                {
                    Console.WriteLine("receive.fallbackStorePath=" + output.SavedFilePath);
                }
            }
            if (output.AdditionalReceivedReplies != null && output.AdditionalReceivedReplies.Count > 0)
            {
                for (int i = 0; i < output.AdditionalReceivedReplies.Count; i++)
                {
                    ReceivedReplyDownload reply = output.AdditionalReceivedReplies[i];
                    if (reply != null)
                    {
                        if (!string.IsNullOrEmpty(reply.ProtocolNumber))
                        {
                            Console.WriteLine("receive.additionalReplyProtokollnummer=" + reply.ProtocolNumber);
                        }
                        if (!string.IsNullOrEmpty(reply.SavedFilePath))
                        {
                            Console.WriteLine("receive.additionalSavedFile=" + reply.SavedFilePath);
                        }
                        // Counted even when the reply has no saved path, as long as the entry
                        // itself is not null.
                        savedFileCount++;
                    }
                }
            }
            // Left out when nothing was saved, unlike the wait and workflow lines below, which
            // always print.
            if (savedFileCount > 0)
            {
                Console.WriteLine("receive.savedFileCount=" + savedFileCount.ToString());
            }
            Console.WriteLine("wait.elapsedSeconds=" + output.ElapsedSeconds.ToString());
            Console.WriteLine("wait.maxSeconds=" + output.MaxWaitSeconds.ToString());
            // Printed even when empty, so these two keys are always present.
            Console.WriteLine("workflow.correlationId=" + output.CorrelationId);
            Console.WriteLine("workflow.statePath=" + output.StateFilePath);
            if (!string.IsNullOrEmpty(output.LastError))
            {
                Console.WriteLine("workflow.lastError=" + output.LastError);
            }
            if (!string.IsNullOrEmpty(output.AdditionalWarning))
            {
                Console.WriteLine("receive.additionalWarning=" + output.AdditionalWarning);
            }
            if (output.PrintResult != null)
            {
                Console.WriteLine("print.status=" + output.PrintResult.Status);
                if (!string.IsNullOrEmpty(output.PrintResult.PrinterName))
                {
                    Console.WriteLine("print.printerName=" + output.PrintResult.PrinterName);
                }
                // These three counts are always printed once a print result exists.
                Console.WriteLine("print.printedFileCount=" + output.PrintResult.PrintedFileCount.ToString());
                Console.WriteLine("print.readableFileCount=" + output.PrintResult.ReadableFileCount.ToString());
                Console.WriteLine("print.skippedFileCount=" + output.PrintResult.SkippedFileCount.ToString());
                if (!string.IsNullOrEmpty(output.PrintResult.WarningMessage))
                {
                    Console.WriteLine("print.warning=" + output.PrintResult.WarningMessage);
                }
            }
        }
    }
}
