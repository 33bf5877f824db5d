/*
 * Polls the TORVOZA reply list, downloads each reply not yet recorded as consumed, stores it
 * through ReceivedFileStorage, records every outcome in the workflow state store, writes one
 * receive section and can print the stored files. Execute checks its arguments and stops early in
 * local capture mode or when the consumed set cannot be read in full. It then runs
 * DownloadAvailableReplies passes until a pass downloads or rejects something or the deadline
 * leaves no room for another poll. The merged pass results go through a fixed order of checks:
 * transport failure, then received or not stored, then outcome unknown, then a failed list, then
 * no replies. The consumed protocol set is shared between Execute and every pass, so a reply
 * stored in one pass is skipped in the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BrataDex.Logging;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Commands
{
    /// <summary>
    /// Describes one reply that reached disk: its protocol, where it was stored, its MD5 check
    /// state, the name TORVOZA sent if it was changed, and whether it landed in a fallback
    /// directory.
    /// </summary>
    internal sealed class ReceivedReplyDownload
    {
        /// <summary>
        /// The shorter constructors chain into the full one, filling empty strings and false for
        /// the values they leave out.
        /// </summary>
        public ReceivedReplyDownload(string protocolNumber, string savedFilePath)
            : this(protocolNumber, savedFilePath, string.Empty)
        {
        }

        public ReceivedReplyDownload(string protocolNumber, string savedFilePath, string md5State)
            : this(protocolNumber, savedFilePath, md5State, string.Empty)
        {
        }

        public ReceivedReplyDownload(string protocolNumber, string savedFilePath, string md5State, string originalFileName)
            : this(protocolNumber, savedFilePath, md5State, originalFileName, false)
        {
        }

        public ReceivedReplyDownload(string protocolNumber, string savedFilePath, string md5State, string originalFileName, bool storedOutsideOutputFolder)
        {
            ProtocolNumber = protocolNumber;
            SavedFilePath = savedFilePath;
            // Null MD5 state and original name become empty strings, so readers and
            // HasIntegrityWarning never see null.
            Md5State = md5State ?? string.Empty;
            OriginalFileName = originalFileName ?? string.Empty;
            StoredOutsideOutputFolder = storedOutsideOutputFolder;
        }

        public string ProtocolNumber { get; private set; }
        public string SavedFilePath { get; private set; }
        public string Md5State { get; private set; }
        public string OriginalFileName { get; private set; }
        public bool StoredOutsideOutputFolder { get; private set; }
        /// <summary>
        /// Computed on each read from Md5State; which states count as a warning is decided by
        /// Md5VerificationStates.
        /// </summary>
        public bool HasIntegrityWarning { get { return Md5VerificationStates.IsIntegrityWarning(Md5State); } }
    }

    internal sealed class ReceiveAllCommand
    {
        /// <summary>
        /// TORVOZA status codes are strings and are compared ordinally, so " 000" or "0" would not
        /// match.
        /// </summary>
        private const string ListStatusOk = "000";
        private const string ReceiveStatusSuccess = "000";
        private const string ReceiveStatusNotFound = "406";
        /// <summary>
        /// Of the non-success receive codes, 406 leaves the reply for a later pass and 407 records
        /// it as not stored; any other code is also recorded as not stored.
        /// </summary>
        private const string ReceiveStatusUnauthorized = "407";

        private readonly TorvozaClient client;
        private readonly string configuredOutputPath;
        private readonly Logger logger;
        private readonly bool isLocalCaptureMode;
        /// <summary>
        /// When true, local capture mode does not short-circuit, and the full list and receive flow
        /// runs against the client.
        /// </summary>
        private readonly bool bypassLocalCaptureShortCircuit;

        /// <summary>
        /// Set by the first WriteOutput call, so each instance writes at most one receive section,
        /// even if Execute is called again.
        /// </summary>
        private bool outputWritten;

        public ReceiveAllCommand(TorvozaClient client, string configuredOutputPath, Logger logger, bool isLocalCaptureMode)
            : this(client, configuredOutputPath, logger, isLocalCaptureMode, false)
        {
        }

        public ReceiveAllCommand(TorvozaClient client, string configuredOutputPath, Logger logger, bool isLocalCaptureMode, bool bypassLocalCaptureShortCircuit)
        {
            this.client = client;
            this.configuredOutputPath = configuredOutputPath;
            this.logger = logger;
            this.isLocalCaptureMode = isLocalCaptureMode;
            this.bypassLocalCaptureShortCircuit = bypassLocalCaptureShortCircuit;
        }

        public ReceiveAllResult Execute(string confirmationOutputPath, string stateFilePath, int maxWaitSeconds, int pollIntervalSeconds, bool printReceivedFiles)
        {
            // The "N" format gives 32 hex digits without dashes; the value tags every log event
            // and output of this run.
            string correlationId = Guid.NewGuid().ToString("N");
            DateTime startedAt = DateTime.UtcNow;
            string effectiveOutputPath = WorkflowPathResolver.ResolveOutputPath(confirmationOutputPath, configuredOutputPath);
            string effectiveStateFilePath = WorkflowPathResolver.ResolveStateFilePath(stateFilePath, effectiveOutputPath, "receive-all-state.jsonl");

            // Arguments are checked only after the paths are resolved, but before any state or
            // network access. A zero wait means a single pass, because the deadline then equals
            // the start time.
            if (maxWaitSeconds < 0)
            {
                throw new ArgumentException("--max-wait-seconds must be zero (single pass) or a positive integer.");
            }

            if (pollIntervalSeconds <= 0)
            {
                throw new ArgumentException("--poll-interval-seconds must be a positive integer.");
            }

            // Writes a skipped section and returns Success without opening the state store or
            // calling the client.
            if (isLocalCaptureMode && !bypassLocalCaptureShortCircuit)
            {
                WriteOutput(
                    "skipped-localcapture",
                    new List<ReceivedReplyDownload>(),
                    new List<string>(),
                    startedAt,
                    maxWaitSeconds,
                    correlationId,
                    effectiveStateFilePath,
                    "TransportMode LocalCapture has no TORVOZA reply queue.",
                    OutcomeUnknownReason.None,
                    0,
                    false,
                    null);
                logger.Info("event=receive-all-skipped-localcapture correlationId=" + correlationId + ".");
                return new ReceiveAllResult(ExitCodes.Success, "skipped-localcapture", 0, 0, string.Empty);
            }

            ConfirmationWorkflowStateStore store = new ConfirmationWorkflowStateStore(effectiveStateFilePath, logger, false);
            bool consumedSetComplete;
            // Reads consumed protocols from every path that WorkflowStateFiles resolves for
            // reading, not only the state file this run writes to.
            ISet<string> consumedReplyProtocols = store.LoadConsumedReplyProtocols(
                WorkflowStateFiles.ResolveReadPaths(effectiveStateFilePath, effectiveOutputPath),
                out consumedSetComplete);

            if (!consumedSetComplete)
            {
                // Without the full set of replies that were already fetched, receive-all would download
                // and print every one of them a second time. Better to stop and report the condition.
                string reason = "The record of already-fetched replies could not be read in full (" + effectiveStateFilePath
                    + "). No replies were fetched, to avoid downloading and printing them a second time.";
                logger.Error("event=receive-all-consumed-set-incomplete correlationId=" + correlationId + " file=" + effectiveStateFilePath + ".", null);
                WriteOutput(
                    "replies-outstanding",
                    new List<ReceivedReplyDownload>(),
                    new List<string>(),
                    startedAt,
                    maxWaitSeconds,
                    correlationId,
                    effectiveStateFilePath,
                    reason,
                    OutcomeUnknownReason.None,
                    0,
                    false,
                    null);
                return new ReceiveAllResult(ExitCodes.Pending, "replies-outstanding", 0, 0, string.Empty, 0, OutcomeUnknownReason.None);
            }

            // The recorder writes received and not-stored entries into the store; its
            // AnyWriteFailed flag is passed to every later output section.
            ConfirmationStateRecorder recorder = ConfirmationStateRecorder.ForReceiveOnly(store, correlationId, startedAt);

            List<ReceivedReplyDownload> downloadedReplies = new List<ReceivedReplyDownload>();
            List<string> notStoredReplyProtocols = new List<string>();
            // The deadline counts from startedAt, so time spent resolving paths and loading state
            // is taken from the wait.
            DateTime deadline = startedAt.AddSeconds(maxWaitSeconds);
            string lastWarning = string.Empty;
            string listStatus = null;
            Exception listTransportError = null;

            OutcomeUnknownReason lastOutcomeUnknown = OutcomeUnknownReason.None;
            int lastHttpStatus = 0;
            // The loop ends after the first pass that yields any download or not-stored entry, so
            // replies listed later are left for the next run.
            while (true)
            {
                DownloadPassResult pass = DownloadAvailableReplies(consumedReplyProtocols, effectiveOutputPath, correlationId, recorder);
                downloadedReplies.AddRange(pass.DownloadedReplies);
                // Protocols rejected again in a later pass are added only once.
                AddNotStored(notStoredReplyProtocols, pass.NotStoredReplyProtocols);
                if (!string.IsNullOrEmpty(pass.WarningMessage))
                {
                    // Only the newest non-empty pass warning is kept; it replaces warnings from
                    // earlier passes.
                    lastWarning = pass.WarningMessage;
                }

                if (pass.TransportException != null)
                {
                    listTransportError = pass.TransportException;
                }

                if (pass.ListStatus != null)
                {
                    listStatus = pass.ListStatus;
                    // A list answer in a later pass outdates a transport error of an earlier one.
                    listTransportError = null;
                }

                // An unknown outcome is kept even if later passes report none, together with the
                // HTTP status from the same pass.
                if (pass.OutcomeUnknown != OutcomeUnknownReason.None)
                {
                    lastOutcomeUnknown = pass.OutcomeUnknown;
                    lastHttpStatus = pass.HttpStatus;
                }

                if (downloadedReplies.Count > 0 || notStoredReplyProtocols.Count > 0)
                {
                    break;
                }

                // Example with a 30 second wait and a 10 second interval: passes run at about 0,
                // 10 and 20 seconds. After the third pass, 20.5 + 10 exceeds 30, so the loop stops
                // instead of sleeping past the deadline. With a zero wait, the first check already
                // breaks.
                if (DateTime.UtcNow.AddSeconds(pollIntervalSeconds) > deadline)
                {
                    break;
                }

                // Blocks the calling thread for the whole interval; nothing in this method can cut
                // the sleep short.
                Thread.Sleep(pollIntervalSeconds * 1000);
            }

            // A transport error only wins when no reply was downloaded or rejected. The failed
            // section is written first so the output exists before the exception reaches the
            // caller.
            if (downloadedReplies.Count == 0 && notStoredReplyProtocols.Count == 0 && listTransportError != null)
            {
                logger.Info("event=receive-all-transport-failed correlationId=" + correlationId + " message=" + listTransportError.Message + ".");
                WriteOutput(
                    "failed",
                    downloadedReplies,
                    notStoredReplyProtocols,
                    startedAt,
                    maxWaitSeconds,
                    correlationId,
                    effectiveStateFilePath,
                    lastWarning,
                    lastOutcomeUnknown,
                    lastHttpStatus,
                    recorder.AnyWriteFailed,
                    null);
                throw listTransportError;
            }

            if (notStoredReplyProtocols.Count > 0 || downloadedReplies.Count > 0)
            {
                string resultStatus = ResolveOutcomeStatus(notStoredReplyProtocols, downloadedReplies);
                // Only a plain "received" exits with Success; replies stored to a fallback
                // directory or left not stored both exit with Failure.
                int exitCode = string.Equals(resultStatus, "received", StringComparison.Ordinal)
                    ? ExitCodes.Success
                    : ExitCodes.Failure;
                logger.Info("event=receive-all-" + resultStatus + " correlationId=" + correlationId + " downloadedCount=" + downloadedReplies.Count.ToString(CultureInfo.InvariantCulture) + " notStoredCount=" + notStoredReplyProtocols.Count.ToString(CultureInfo.InvariantCulture) + ".");
                WriteOutput(
                    resultStatus,
                    downloadedReplies,
                    notStoredReplyProtocols,
                    startedAt,
                    maxWaitSeconds,
                    correlationId,
                    effectiveStateFilePath,
                    lastWarning,
                    lastOutcomeUnknown,
                    lastHttpStatus,
                    recorder.AnyWriteFailed,
                    null);

                // Printing runs after the receive section is written. Its result is written as a
                // separate section here, not through WriteOutput, which was passed null.
                PrintReceivedFilesResult printResult = PrintDownloadedFiles(printReceivedFiles, downloadedReplies);
                ReceiveAllOutputWriter.WritePrintSection(printResult);

                // The fallback directory comes from the first reply stored outside the output
                // folder. The saved path list skips entries without a path.
                return new ReceiveAllResult(exitCode, resultStatus, downloadedReplies.Count, printResult == null ? 0 : printResult.PrintedFileCount, string.Empty, notStoredReplyProtocols.Count, lastOutcomeUnknown, ResolveFallbackStoreDirectory(downloadedReplies)) { PrintStatus = printResult == null ? string.Empty : printResult.Status, ReceivedFilePaths = BuildSavedFilePathList(downloadedReplies), HttpStatus = lastHttpStatus };
            }

            // Reached only when nothing was downloaded or rejected. Pending tells the caller that
            // the server side may have acted and a later run should check again.
            if (lastOutcomeUnknown != OutcomeUnknownReason.None)
            {
                logger.Info("event=receive-all-outcome-unknown correlationId=" + correlationId + " outcome=" + TorvozaStatusCatalog.UnknownOutcomeToken(lastOutcomeUnknown) + ".");
                WriteOutput(
                    FailureCategories.ToToken(FailureCategory.OutcomeUnknown),
                    downloadedReplies,
                    notStoredReplyProtocols,
                    startedAt,
                    maxWaitSeconds,
                    correlationId,
                    effectiveStateFilePath,
                    lastWarning,
                    lastOutcomeUnknown,
                    lastHttpStatus,
                    recorder.AnyWriteFailed,
                    null);
                return new ReceiveAllResult(ExitCodes.Pending, FailureCategories.ToToken(FailureCategory.OutcomeUnknown), 0, 0, string.Empty, 0, lastOutcomeUnknown) { HttpStatus = lastHttpStatus };
            }

            // An empty list status also counts as failed here. When the list call threw or
            // returned null, listStatus stays null and the run ends as no-replies, with the
            // warning kept.
            if (listStatus != null && !string.Equals(listStatus, ListStatusOk, StringComparison.Ordinal))
            {
                logger.Info("event=receive-all-list-failed correlationId=" + correlationId + " listStatus=" + listStatus + ".");
                WriteOutput(
                    "failed",
                    downloadedReplies,
                    notStoredReplyProtocols,
                    startedAt,
                    maxWaitSeconds,
                    correlationId,
                    effectiveStateFilePath,
                    lastWarning,
                    lastOutcomeUnknown,
                    lastHttpStatus,
                    recorder.AnyWriteFailed,
                    null);
                return new ReceiveAllResult(ExitCodes.Failure, "failed", 0, 0, listStatus);
            }

            // Covers a list that succeeded with nothing new, entries that were all consumed or
            // still at 406, and a null list response.
            logger.Info("event=receive-all-no-replies correlationId=" + correlationId + ".");
            WriteOutput(
                "no-replies",
                downloadedReplies,
                notStoredReplyProtocols,
                startedAt,
                maxWaitSeconds,
                correlationId,
                effectiveStateFilePath,
                lastWarning,
                lastOutcomeUnknown,
                lastHttpStatus,
                recorder.AnyWriteFailed,
                null);
            return new ReceiveAllResult(ExitCodes.Success, "no-replies", 0, 0, string.Empty);
        }

        /// <summary>
        /// Returns the directory of the first reply stored outside the output folder, or empty if
        /// there is none or the path cannot be parsed.
        /// </summary>
        private static string ResolveFallbackStoreDirectory(IList<ReceivedReplyDownload> downloaded)
        {
            for (int i = 0; i < downloaded.Count; i++)
            {
                if (downloaded[i] != null && downloaded[i].StoredOutsideOutputFolder)
                {
                    try
                    {
                        return Path.GetDirectoryName(downloaded[i].SavedFilePath) ?? string.Empty;
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Not-stored takes precedence. For example, one reply stored to the fallback directory
        /// plus one rejected with 407 gives "replies-not-stored", not "received-to-fallback".
        /// </summary>
        private static string ResolveOutcomeStatus(IList<string> notStored, IList<ReceivedReplyDownload> downloaded)
        {
            if (notStored.Count > 0)
            {
                return "replies-not-stored";
            }
            for (int i = 0; i < downloaded.Count; i++)
            {
                if (downloaded[i] != null && downloaded[i].StoredOutsideOutputFolder)
                {
                    return "received-to-fallback";
                }
            }
            return "received";
        }

        private void WriteOutput(string workflowStatus, IList<ReceivedReplyDownload> downloaded, IList<string> notStored, DateTime startedAtUtc, int maxWaitSeconds, string correlationId, string stateFilePath, string lastError, OutcomeUnknownReason outcomeUnknown, int httpStatus, bool stateWriteFailed, PrintReceivedFilesResult printResult)
        {
            // Later calls on the same instance return without writing, keeping a single receive
            // section per instance.
            if (outputWritten)
            {
                return;
            }

            outputWritten = true;
            ReceiveAllOutputWriter.WriteReceiveSection(workflowStatus, downloaded, notStored, WorkflowTiming.GetElapsedSeconds(startedAtUtc), maxWaitSeconds, correlationId, stateFilePath, lastError, outcomeUnknown, httpStatus, stateWriteFailed);
            if (printResult != null)
            {
                ReceiveAllOutputWriter.WritePrintSection(printResult);
            }
        }

        /// <summary>
        /// Returns null when printing is off or nothing was downloaded; Execute then reports zero
        /// printed files and an empty print status.
        /// </summary>
        private PrintReceivedFilesResult PrintDownloadedFiles(bool printReceivedFiles, IList<ReceivedReplyDownload> downloaded)
        {
            if (!printReceivedFiles || downloaded.Count == 0)
            {
                return null;
            }

            return ReceivedFilePrintService.PrintWithPrinterSelection(BuildSavedFilePathList(downloaded), logger);
        }

        /// <summary>
        /// Appends in source order and skips protocols already present; a null source is ignored.
        /// </summary>
        private static void AddNotStored(IList<string> target, IList<string> source)
        {
            if (source == null)
            {
                return;
            }

            for (int i = 0; i < source.Count; i++)
            {
                if (!target.Contains(source[i]))
                {
                    target.Add(source[i]);
                }
            }
        }

        /// <summary>
        /// Runs one list call, then one receive call for each listed protocol that has a number and
        /// is not consumed. Early returns for a thrown or null list leave ListStatus null, which
        /// Execute reads as "no list answer this pass".
        /// </summary>
        private DownloadPassResult DownloadAvailableReplies(ISet<string> consumedReplyProtocols, string outputPath, string correlationId, ConfirmationStateRecorder recorder)
        {
            DownloadPassResult result = new DownloadPassResult();
            ServiceResult listResult;
            try
            {
                listResult = client.ListReplies();
            }
            catch (Exception ex)
            {
                // Only this list exception survives in Execute, because no list status is set in
                // this pass.
                result.TransportException = ex;
                result.AddWarning("List request failed: " + ex.Message);
                logger.Info("event=receive-all-list-exception correlationId=" + correlationId + " message=" + ex.Message + ".");
                return result;
            }

            if (listResult == null)
            {
                result.AddWarning("List request returned no response.");
                return result;
            }

            // Set before the unknown-outcome check, so even an unknown-outcome pass makes Execute
            // drop an earlier transport error.
            result.ListStatus = listResult.Status ?? string.Empty;
            if (listResult.OutcomeUnknown != OutcomeUnknownReason.None)
            {
                result.OutcomeUnknown = listResult.OutcomeUnknown;
                result.HttpStatus = listResult.HttpStatus;
                result.AddWarning("The answer to the reply list did not arrive (" + TorvozaStatusCatalog.UnknownOutcomeToken(listResult.OutcomeUnknown) + ").");
                logger.Error("event=receive-all-list-outcome-unknown correlationId=" + correlationId + " outcome=" + TorvozaStatusCatalog.UnknownOutcomeToken(listResult.OutcomeUnknown) + ".", null);
                return result;
            }
            if (!string.Equals(listResult.Status, ListStatusOk, StringComparison.Ordinal))
            {
                result.AddWarning("List returned status " + (string.IsNullOrEmpty(listResult.Status) ? "(empty)" : listResult.Status) + ".");
                logger.Info("event=receive-all-list-status correlationId=" + correlationId + " status=" + listResult.Status + ".");
                return result;
            }

            if (listResult.Ruecksendungen == null || listResult.Ruecksendungen.Count == 0)
            {
                return result;
            }

            for (int i = 0; i < listResult.Ruecksendungen.Count; i++)
            {
                RuecksendungInfo info = listResult.Ruecksendungen[i];
                // Entries without a protocol number are dropped without a warning or a state
                // record.
                if (info == null || string.IsNullOrEmpty(info.ProtocolNumber))
                {
                    continue;
                }

                // The set is the one Execute loaded. Additions made later in this loop make later
                // passes skip protocols already stored in this run.
                if (consumedReplyProtocols != null && consumedReplyProtocols.Contains(info.ProtocolNumber))
                {
                    continue;
                }

                ServiceResult receiveResult;
                try
                {
                    receiveResult = client.ReceiveReply(info.ProtocolNumber);
                }
                catch (Exception ex)
                {
                    // This pass also set ListStatus, so Execute drops the exception right after
                    // taking it. A receive exception therefore surfaces only as this warning, and
                    // the unconsumed protocol is tried again in the next pass or run.
                    result.TransportException = ex;
                    result.AddWarning("Receive failed for reply protocol " + info.ProtocolNumber + ": " + ex.Message);
                    logger.Info("event=receive-all-receive-exception correlationId=" + correlationId + " replyProtocol=" + info.ProtocolNumber + " message=" + ex.Message + ".");
                    continue;
                }

                // A null answer is treated as a rejection and recorded as not stored, not retried
                // in this run.
                if (receiveResult == null)
                {
                    RecordNotStored(result, recorder, info.ProtocolNumber, "Receive returned no response for reply protocol " + info.ProtocolNumber + ".");
                    continue;
                }

                // The pickup may have gone through on the server, so the protocol is recorded as
                // not stored and the pass carries the unknown outcome to Execute.
                if (receiveResult.OutcomeUnknown != OutcomeUnknownReason.None)
                {
                    result.OutcomeUnknown = receiveResult.OutcomeUnknown;
                    result.HttpStatus = receiveResult.HttpStatus;
                    RecordNotStored(result, recorder, info.ProtocolNumber, "The answer to the pickup of reply protocol " + info.ProtocolNumber + " did not arrive (" + TorvozaStatusCatalog.UnknownOutcomeToken(receiveResult.OutcomeUnknown) + ").");
                    logger.Error("event=receive-all-receive-outcome-unknown correlationId=" + correlationId + " replyProtocol=" + info.ProtocolNumber + " outcome=" + TorvozaStatusCatalog.UnknownOutcomeToken(receiveResult.OutcomeUnknown) + ".", null);
                    continue;
                }
                if (string.Equals(receiveResult.Status, ReceiveStatusSuccess, StringComparison.Ordinal))
                {
                    // Success without an attachment is recorded as not stored, since there is
                    // nothing to write.
                    if (!receiveResult.HasReceivedFile)
                    {
                        RecordNotStored(result, recorder, info.ProtocolNumber, "Receive returned status 000 but no attachment payload was present for reply protocol " + info.ProtocolNumber + ".");
                        continue;
                    }

                    try
                    {
                        // Save throws when every storage candidate fails. An MD5 mismatch does not
                        // throw; it comes back in Md5State.
                        ReceivedFileSaveResult saveResult = ReceivedFileStorage.Save(
                            receiveResult.ReceivedFile.Name,
                            info.ProtocolNumber,
                            outputPath,
                            receiveResult.ReceivedFile.Payload,
                            receiveResult.ReceivedFile.Md5,
                            logger
                        );
                        string savedPath = saveResult.SavedFilePath;

                        // Marked consumed only after Save returned a path, so a failed write never
                        // hides the reply from later passes.
                        if (consumedReplyProtocols != null)
                        {
                            consumedReplyProtocols.Add(info.ProtocolNumber);
                        }
                        recorder.RecordReceived(info.ProtocolNumber, savedPath);
                        result.DownloadedReplies.Add(new ReceivedReplyDownload(info.ProtocolNumber, savedPath, saveResult.Md5State, saveResult.OriginalFileName, saveResult.StoredOutsideOutputFolder));
                        logger.Info("event=receive-all-reply-received correlationId=" + correlationId + " replyProtocol=" + info.ProtocolNumber + " savedFile=" + savedPath + ".");
                    }
                    catch (Exception ex)
                    {
                        // The protocol stays unconsumed so a later run can retry the receive.
                        if (consumedReplyProtocols != null)
                        {
                            // Undoes the Add when RecordReceived or a later step throws after it;
                            // when Save itself threw, nothing was added.
                            consumedReplyProtocols.Remove(info.ProtocolNumber);
                        }
                        RecordNotStored(result, recorder, info.ProtocolNumber, "Reply protocol " + info.ProtocolNumber + " could not be stored: " + ex.Message);
                        logger.Error("event=receive-all-store-failed correlationId=" + correlationId + " replyProtocol=" + info.ProtocolNumber + ".", ex);
                    }
                    continue;
                }

                // Status 406: the reply is not available yet; it is left for a later pass.
                if (string.Equals(receiveResult.Status, ReceiveStatusNotFound, StringComparison.Ordinal))
                {
                    logger.Info("event=receive-all-receive-retry correlationId=" + correlationId + " replyProtocol=" + info.ProtocolNumber + " status=" + receiveResult.Status + ".");
                    continue;
                }

                if (string.Equals(receiveResult.Status, ReceiveStatusUnauthorized, StringComparison.Ordinal))
                {
                    RecordNotStored(result, recorder, info.ProtocolNumber, "Receive returned status 407 (authorization mismatch) for reply protocol " + info.ProtocolNumber + ".");
                    logger.Info("event=receive-all-receive-unauthorized correlationId=" + correlationId + " replyProtocol=" + info.ProtocolNumber + ".");
                    continue;
                }

                // Any other status, including an empty one, is recorded as not stored with the
                // status in the reason.
                RecordNotStored(result, recorder, info.ProtocolNumber, "Receive returned status " + (string.IsNullOrEmpty(receiveResult.Status) ? "(empty)" : receiveResult.Status) + " for reply protocol " + info.ProtocolNumber + ".");
                logger.Info("event=receive-all-receive-status correlationId=" + correlationId + " replyProtocol=" + info.ProtocolNumber + " status=" + receiveResult.Status + ".");
            }

            return result;
        }

        /// <summary>
        /// Each rejection goes to three places: the pass warning, the pass not-stored list used for
        /// the exit status, and the state store through the recorder.
        /// </summary>
        private static void RecordNotStored(DownloadPassResult result, ConfirmationStateRecorder recorder, string replyProtocol, string reason)
        {
            result.AddWarning(reason);
            result.NotStoredReplyProtocols.Add(replyProtocol);
            recorder.RecordReplyNotStored(replyProtocol, reason);
        }

        /// <summary>
        /// A null list gives an empty result; null entries and entries without a saved path are
        /// skipped.
        /// </summary>
        private static IList<string> BuildSavedFilePathList(IList<ReceivedReplyDownload> downloadedReplies)
        {
            List<string> savedFilePaths = new List<string>();
            if (downloadedReplies == null)
            {
                return savedFilePaths;
            }

            for (int i = 0; i < downloadedReplies.Count; i++)
            {
                ReceivedReplyDownload entry = downloadedReplies[i];
                if (entry == null || string.IsNullOrEmpty(entry.SavedFilePath))
                {
                    continue;
                }

                savedFilePaths.Add(entry.SavedFilePath);
            }

            return savedFilePaths;
        }

        /// <summary>
        /// Per-pass accumulator. DownloadAvailableReplies fills it, and Execute merges it into the
        /// run totals after each pass.
        /// </summary>
        private sealed class DownloadPassResult
        {
            public DownloadPassResult()
            {
                DownloadedReplies = new List<ReceivedReplyDownload>();
                NotStoredReplyProtocols = new List<string>();
                WarningMessage = string.Empty;
                OutcomeUnknown = OutcomeUnknownReason.None;
                HttpStatus = 0;
            }

            public IList<ReceivedReplyDownload> DownloadedReplies { get; private set; }

            public IList<string> NotStoredReplyProtocols { get; private set; }
            public string WarningMessage { get; private set; }

            /// <summary>
            /// Null means no list response arrived (the call threw or returned null); any non-null
            /// value, even an empty one, means one did.
            /// </summary>
            public string ListStatus { get; set; }

            public OutcomeUnknownReason OutcomeUnknown { get; set; }
            public int HttpStatus { get; set; }

            public Exception TransportException { get; set; }

            /// <summary>
            /// Combines the message with the earlier ones through WarningAccumulator.Append rather
            /// than replacing them, so one pass can report several problems.
            /// </summary>
            public void AddWarning(string message)
            {
                WarningMessage = WarningAccumulator.Append(WarningMessage, message);
            }
        }
    }
}
