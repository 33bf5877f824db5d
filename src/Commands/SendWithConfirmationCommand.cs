/*
 * Sends one request file through the client, archives the file and the client's answer, and then
 * polls the reply list until a reply correlated with the send can be downloaded or the wait window
 * ends. Execute is the public entry. It runs Run, which validates the input, sends, records state
 * and picks an early outcome or hands over to PollUntilConfirmed. After a matched reply is saved,
 * DownloadAllAvailableReplies pulls every other unconsumed reply in one extra pass. The operator*
 * fields carry status, summary and received paths out of Run into the SendOutcome that Execute
 * builds. Each path writes a workflow status through SendConfirmationOutputWriter and returns an
 * ExitCodes value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrataDex.Logging;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Commands
{
    /// <summary>
    /// One instance holds the client, the configured fallback paths and the capture-mode flag.
    /// Execute also reads back per-run results that Run leaves in the operator* fields.
    /// </summary>
    internal sealed class SendWithConfirmationCommand
    {
        /// <summary>
        /// Status strings are compared ordinally. The send codes apply to the SendMessage result
        /// and the receive codes to ListReplies and ReceiveReply results, even though
        /// SendStatusAccepted and ReceiveStatusSuccess hold the same text.
        /// </summary>
        private const string SendStatusAccepted = "000";
        private const string SendStatusDuplicate = "405";
        private const string ReceiveStatusSuccess = "000";
        private const string ReceiveStatusNotFound = "406";
        private const string ReceiveStatusUnauthorized = "407";

        /// <summary>
        /// Captures the digit run after "duplikatVon:" in any letter case, with optional spaces
        /// around the colon. For example, a message containing "DuplikatVon : 4711" yields "4711".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DuplicateProtocolRegex =
            new System.Text.RegularExpressions.Regex(
                @"duplikatVon\s*:\s*(\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        private readonly TorvozaClient client;
        private readonly string configuredInputFilePath;
        private readonly string configuredOutputPath;
        private readonly Logger logger;
        private readonly bool isLocalCaptureMode;

        /// <summary>
        /// These fields start at their defaults and only some paths in Run and PollUntilConfirmed
        /// set them. Execute copies whatever they hold after Run returns, so a path that does not
        /// set a field reports its default value.
        /// </summary>
        private BrataDex.Status.OutcomeUnknownReason operatorOutcomeUnknown;
        private int operatorHttpStatus;

        private bool operatorIsLocalCapture;
        private string operatorStatus = string.Empty;
        private string operatorStatusMessage = string.Empty;
        private string operatorSummary = string.Empty;

        /// <summary>
        /// Replaced by PollUntilConfirmed with the primary saved path followed by any additional
        /// saved paths, and only on the received path. Otherwise it stays an empty list.
        /// </summary>
        private IList<string> operatorReceivedFiles = new List<string>();

        public SendWithConfirmationCommand(
            TorvozaClient client,
            string configuredInputFilePath,
            string configuredOutputPath,
            Logger logger,
            bool isLocalCaptureMode)
        {
            this.client = client;
            this.configuredInputFilePath = configuredInputFilePath;
            this.configuredOutputPath = configuredOutputPath;
            this.logger = logger;
            this.isLocalCaptureMode = isLocalCaptureMode;
        }

        /// <summary>
        /// Returns the exit code from Run together with the delete-decision paths that Run hands
        /// back through out parameters. Delete-decision paths are null unless a rejected send
        /// offers an input delete decision.
        /// </summary>
        public SendOutcome Execute(
            string requestFilePath,
            string confirmationOutputPath,
            int maxWaitSeconds,
            int pollIntervalSeconds,
            string stateFilePath,
            bool debugSaveRequestCopy,
            bool printReceivedFiles,
            bool archiveAndDelete,
            bool offerDeleteOnRejection)
        {
            string deletableInputPath;
            string deleteArchiveDirectory;
            string archivedInputPath;
            int result = Run(
                requestFilePath,
                confirmationOutputPath,
                maxWaitSeconds,
                pollIntervalSeconds,
                stateFilePath,
                debugSaveRequestCopy,
                printReceivedFiles,
                archiveAndDelete,
                offerDeleteOnRejection,
                out deletableInputPath,
                out deleteArchiveDirectory,
                out archivedInputPath);

            // The operator fields are read here, after Run has returned, because Run and
            // PollUntilConfirmed set them as side effects rather than returning them.
            return new SendOutcome(
                result,
                operatorStatus,
                operatorStatusMessage,
                deletableInputPath,
                deleteArchiveDirectory,
                archivedInputPath,
                operatorOutcomeUnknown,
                operatorIsLocalCapture)
            {
                OperatorSummary = operatorSummary,
                ReceivedFilePaths = operatorReceivedFiles,
                HttpStatus = operatorHttpStatus
            };
        }

        /// <summary>
        /// Works in a fixed order: validate, read and hash the input, resolve paths, load the
        /// consumed-reply set, archive the input, send, archive the answer, record waiting-reply,
        /// handle delete options, and then choose the local-capture, non-pollable,
        /// missing-correlation or polling path. Validation failures throw before anything is sent.
        /// </summary>
        private int Run(
            string requestFilePath,
            string confirmationOutputPath,
            int maxWaitSeconds,
            int pollIntervalSeconds,
            string stateFilePath,
            bool debugSaveRequestCopy,
            bool printReceivedFiles,
            bool archiveAndDelete,
            bool offerDeleteOnRejection,
            out string deletableInputPath,
            out string deleteArchiveDirectory,
            out string archivedInputPath)
        {
            // archivedInputPath starts as an empty string rather than null, which is also what
            // ArchiveInput returns when archiving fails.
            deletableInputPath = null;
            deleteArchiveDirectory = null;
            archivedInputPath = string.Empty;

            // An explicit requestFilePath wins over the configured one, and both null and empty
            // count as not given.
            string selectedRequestFilePath = string.IsNullOrEmpty(requestFilePath)
                ? configuredInputFilePath
                : requestFilePath;
            string correlationId = Guid.NewGuid().ToString("N");
            // This timestamp is taken before the file is read and sent, so every elapsed time and
            // the polling deadline include the send itself.
            DateTime submittedAtUtc = DateTime.UtcNow;

            if (string.IsNullOrEmpty(selectedRequestFilePath))
            {
                throw new OperatorDataException(
                    FailureAdvice.ForMissingInputConfiguration(),
                    "No input file was provided. Configure InputFilePath or use --input-path <request.xml> with the send-with-confirmation command.");
            }

            if (!File.Exists(selectedRequestFilePath))
            {
                throw new OperatorDataException(
                    FailureAdvice.ForMissingInputFile(selectedRequestFilePath),
                    "Request file not found: " + selectedRequestFilePath);
            }

            // Both timing arguments must be at least 1. Zero or negative values throw
            // ArgumentException, unlike the missing-file cases, which throw OperatorDataException
            // with advice.
            if (maxWaitSeconds <= 0)
            {
                throw new ArgumentException("--max-wait-seconds must be a positive integer.");
            }

            if (pollIntervalSeconds <= 0)
            {
                throw new ArgumentException("--poll-interval-seconds must be a positive integer.");
            }

            // The bytes are read once. The same array is hashed, optionally copied for debugging,
            // archived and sent, so all of them see identical content.
            byte[] requestPayload = File.ReadAllBytes(selectedRequestFilePath);
            string requestFileName = Path.GetFileName(selectedRequestFilePath);
            string requestFileHashSha256 = HashHelper.ComputeSha256Hex(requestPayload);
            // The state file defaults to "send-confirmation-state.jsonl" resolved against the
            // confirmation output path, and that output path is also where the archive, the debug
            // copy and saved replies go.
            string confirmationPath = WorkflowPathResolver.ResolveOutputPath(confirmationOutputPath, configuredOutputPath);
            string stateFile = WorkflowPathResolver.ResolveStateFilePath(
                stateFilePath,
                confirmationPath,
                "send-confirmation-state.jsonl");

            if (debugSaveRequestCopy)
            {
                SaveRequestCopyForDebugging(selectedRequestFilePath, requestPayload, confirmationPath);
            }

            ConfirmationWorkflowStateStore workflowStateStore = new ConfirmationWorkflowStateStore(
                stateFile,
                logger);

            bool consumedSetIsComplete;
            // Replies already consumed by earlier runs are loaded so the matcher and the
            // additional download skip them. The same set object is added to later in this run as
            // replies are saved.
            ISet<string> consumedReplyProtocols = workflowStateStore.LoadConsumedReplyProtocols(
                WorkflowStateFiles.ResolveReadPaths(stateFile, confirmationPath),
                out consumedSetIsComplete);

            // An incomplete set is only logged as an error and the run continues. Replies that
            // were consumed earlier could then be matched again.
            if (!consumedSetIsComplete)
            {
                logger.Error(
                    "event=send-confirmation-consumed-set-incomplete correlationId=" + correlationId +
                    " file=" + stateFile + ".",
                    null);
            }

            // The input is archived before sending, so an archive exists even when the send is
            // later rejected. A failed archive yields an empty path and does not stop the send.
            archivedInputPath = ArchiveInput(selectedRequestFilePath, requestPayload, confirmationPath);

            ServiceResult result = client.SendMessage(
                new OperationRequest(requestPayload, requestFileName, "application/octet-stream"));
            // The answer is archived for every send result before any status is inspected, and its
            // failures are swallowed inside ArchiveAnswer.
            ArchiveAnswer("send-with-confirmation", selectedRequestFilePath, archivedInputPath, confirmationPath, result);
            string duplicateOfProtocol = ExtractDuplicateOfProtocol(result.Status, result.Message);
            if (string.Equals(result.Status, SendStatusDuplicate, StringComparison.Ordinal)
                && duplicateOfProtocol.Length == 0)
            {
                logger.Info(
                    "event=send-confirmation-duplicate-protocol-not-extracted correlationId=" + correlationId +
                    " message=" + (string.IsNullOrEmpty(result.Message) ? "(empty)" : result.Message) + ".");
            }

            // For a duplicate send the reply to wait for belongs to the earlier protocol named in
            // the message. For example, status 405 with "duplikatVon: 4711" correlates on "4711",
            // and any other status correlates on the returned protocol number.
            string correlationProtocol = string.Equals(result.Status, SendStatusDuplicate, StringComparison.Ordinal)
                ? duplicateOfProtocol
                : result.ProtocolNumber;

            // The recorder keeps both the returned protocol number and the duplicate-of protocol,
            // so the state file shows both even when the correlation uses only one of them.
            ConfirmationStateRecorder stateRecorder = ConfirmationStateRecorder.ForSend(
                workflowStateStore,
                correlationId,
                submittedAtUtc,
                requestFileName,
                requestFileHashSha256,
                result.ProtocolNumber,
                result.Status,
                duplicateOfProtocol);

            // Waiting-reply is recorded for every send result before branching, and the branches
            // below then record the final state on top of it.
            stateRecorder.RecordWaitingReply();

            // Delete handling only runs when one of the two options is set. An accepted result
            // deletes the source only with archiveAndDelete, and a rejected one offers the
            // decision only when its status info allows it.
            if (archiveAndDelete || offerDeleteOnRejection)
            {
                if (result.IsAcceptedForProcessing)
                {
                    if (archiveAndDelete)
                    {
                        DeleteArchivedInput(selectedRequestFilePath, archivedInputPath);
                    }
                }
                else if (result.StatusInfo.OffersInputDeleteDecision)
                {
                    // The file is not deleted here. The paths go back to the caller through the
                    // out parameters so the caller can ask before deleting.
                    deletableInputPath = selectedRequestFilePath;
                    deleteArchiveDirectory = confirmationPath;
                }

                // Prints "true" only when the decision was offered above. An accepted send that
                // was deleted prints "false".
                Console.WriteLine("send.deleteDecisionOffered=" + (deletableInputPath == null ? "false" : "true"));
            }

            // A duplicate status is surfaced to the operator even when polling later succeeds,
            // because the operator fields are not reset.
            if (string.Equals(result.Status, SendStatusDuplicate, StringComparison.Ordinal))
            {
                operatorStatus = result.Status;
                operatorStatusMessage = result.Message;
            }

            // LocalCapture answered without sending, so no confirmation can ever arrive.
            if (isLocalCaptureMode && result.IsLocalCapture)
            {
                int elapsedSeconds = WorkflowTiming.GetElapsedSeconds(submittedAtUtc);
                string lastError = "TransportMode LocalCapture: nothing was sent to TORVOZA and no confirmation will arrive.";

                stateRecorder.RecordFailed(lastError);

                SendConfirmationOutputWriter.Write(new SendConfirmationOutput
                {
                    WorkflowStatus = "skipped-localcapture",
                    SendResult = result,
                    ElapsedSeconds = elapsedSeconds,
                    MaxWaitSeconds = maxWaitSeconds,
                    CorrelationId = correlationId,
                    StateFilePath = stateFile,
                    LastError = lastError
                });

                // The local-capture path exits with Success even though the state recorder marks
                // it failed.
                operatorIsLocalCapture = true;

                return ExitCodes.Success;
            }

            // A result whose status info does not allow polling ends the run without contacting
            // the reply list. It ends as pending with the HTTP status kept when an outcome-unknown
            // reason is present, and as failed otherwise.
            if (!result.StatusInfo.IsEligibleForConfirmationPolling)
            {
                int elapsedSeconds = WorkflowTiming.GetElapsedSeconds(submittedAtUtc);
                string statusText = string.IsNullOrEmpty(result.Status) ? "(empty)" : result.Status;
                string lastError = "Send returned non-retriable status " + statusText + ".";
                // Only a reason other than None counts as an unsettled outcome, so None
                // still falls through to failed.
                bool settlesOutcomeUnknown = result.OutcomeUnknown != OutcomeUnknownReason.None;
                string workflowStatus = settlesOutcomeUnknown ? "pending" : "failed";
                operatorStatus = result.Status;
                operatorStatusMessage = result.Message;
                if (settlesOutcomeUnknown)
                {
                    operatorOutcomeUnknown = result.OutcomeUnknown;
                    operatorHttpStatus = result.HttpStatus;
                    stateRecorder.RecordOutcomeUnknown(lastError);
                }
                else
                {
                    stateRecorder.RecordFailed(lastError);
                }

                SendConfirmationOutputWriter.Write(new SendConfirmationOutput
                {
                    WorkflowStatus = workflowStatus,
                    SendResult = result,
                    ElapsedSeconds = elapsedSeconds,
                    MaxWaitSeconds = maxWaitSeconds,
                    CorrelationId = correlationId,
                    StateFilePath = stateFile,
                    LastError = lastError
                });

                // Exit code and the recorded state match: Pending with RecordOutcomeUnknown, and
                // Failure with RecordFailed.
                return settlesOutcomeUnknown ? ExitCodes.Pending : ExitCodes.Failure;
            }

            // A pollable send without a correlation protocol, such as a duplicate whose message
            // had no "duplikatVon" number, cannot be matched to any reply. It is left pending with
            // an empty reply protocol instead of polling.
            if (string.IsNullOrEmpty(correlationProtocol))
            {
                int elapsedSeconds = WorkflowTiming.GetElapsedSeconds(submittedAtUtc);
                string lastError = "No correlation protocol number was available from send response.";
                logger.Error(
                    "event=send-confirmation-correlation-missing correlationId=" + correlationId +
                    " sendStatus=" + result.Status +
                    " sendProtocol=" + result.ProtocolNumber +
                    " message=" + result.Message + ".",
                    null);

                stateRecorder.RecordReplyOutstanding(string.Empty, lastError);

                SendConfirmationOutputWriter.Write(new SendConfirmationOutput
                {
                    WorkflowStatus = "pending",
                    SendResult = result,
                    ElapsedSeconds = elapsedSeconds,
                    MaxWaitSeconds = maxWaitSeconds,
                    CorrelationId = correlationId,
                    StateFilePath = stateFile,
                    LastError = lastError
                });

                return ExitCodes.Pending;
            }

            // Only this path reaches the reply service, and from here on the exit code depends on
            // what polling finds.
            return PollUntilConfirmed(
                result,
                duplicateOfProtocol,
                correlationProtocol,
                submittedAtUtc,
                requestFileName,
                requestFileHashSha256,
                maxWaitSeconds,
                pollIntervalSeconds,
                correlationId,
                confirmationPath,
                stateFile,
                consumedReplyProtocols,
                stateRecorder,
                printReceivedFiles);
        }

        /// <summary>
        /// Polls until deadlineUtc and exits early in three cases: Success when a matched reply is
        /// saved, or Pending when a matched receive returns success without a file or returns the
        /// unauthorized status. List or receive exceptions, non-success list statuses and other
        /// receive statuses only set lastPollError and keep polling.
        /// </summary>
        private int PollUntilConfirmed(
            ServiceResult sendResult,
            string duplicateOfProtocol,
            string correlationProtocol,
            DateTime submittedAtUtc,
            string requestFileName,
            string requestFileHashSha256,
            int maxWaitSeconds,
            int pollIntervalSeconds,
            string correlationId,
            string confirmationOutputPath,
            string stateFilePath,
            ISet<string> consumedReplyProtocols,
            ConfirmationStateRecorder recorder,
            bool printReceivedFiles)
        {
            // The deadline counts from the submit time, not from the first poll. With
            // maxWaitSeconds 60 and a send that took 5 seconds, polling has about 55 seconds left.
            DateTime deadlineUtc = submittedAtUtc.AddSeconds(maxWaitSeconds);
            // These values persist across iterations, so the timeout result reports the last reply
            // protocol that was tried and the most recent poll error.
            string matchedReplyProtocol = string.Empty;
            string savedFilePath = string.Empty;
            string lastPollError = string.Empty;

            // At least one poll runs whenever the send finished before the deadline. The break
            // below stops the loop without sleeping past the deadline.
            while (DateTime.UtcNow <= deadlineUtc)
            {
                ServiceResult listResult = null;

                try
                {
                    listResult = client.ListReplies();
                }
                catch (Exception exception)
                {
                    lastPollError = "List request failed: " + exception.Message;
                    logger.Info(
                        "event=send-confirmation-list-exception correlationId=" + correlationId +
                        " message=" + exception.Message + ".");
                }

                if (listResult != null)
                {
                    // Only a success list status is searched. Any other status is logged and
                    // retried on the next iteration.
                    if (string.Equals(listResult.Status, ReceiveStatusSuccess, StringComparison.Ordinal))
                    {
                        // The first search passes false. A reply found here is taken at once, and
                        // the search passing true is used only when this one finds nothing.
                        RuecksendungInfo matched = ReplyMatcher.FindMatchingReply(
                            listResult.Ruecksendungen,
                            correlationProtocol,
                            consumedReplyProtocols,
                            false);

                        if (matched == null)
                        {
                            // Prioritize confirmations (mdb/mbd) over non-priority replies until the final poll iteration.
                            if (DateTime.UtcNow.AddSeconds(pollIntervalSeconds) >= deadlineUtc)
                            {
                                // In the final interval the search passing true is accepted. With
                                // a 10-second interval and 60-second window, this applies once
                                // less than 10 seconds remain before the deadline.
                                matched = ReplyMatcher.FindMatchingReply(
                                    listResult.Ruecksendungen,
                                    correlationProtocol,
                                    consumedReplyProtocols,
                                    true);
                                if (matched != null)
                                {
                                    logger.Info(
                                        "event=send-confirmation-priority-fallback correlationId=" + correlationId +
                                        " replyProtocol=" + matched.ProtocolNumber +
                                        " fileName=" + matched.FileName + ".");
                                }
                            }
                            else
                            {
                                // Before the final interval a reply found only by this search is
                                // logged and deferred, so a later iteration can still pick a reply
                                // that the first search finds.
                                RuecksendungInfo deferredReply = ReplyMatcher.FindMatchingReply(
                                    listResult.Ruecksendungen,
                                    correlationProtocol,
                                    consumedReplyProtocols,
                                    true);
                                if (deferredReply != null)
                                {
                                    // This text becomes the timeout message if nothing else
                                    // happens before the deadline.
                                    lastPollError = "Waiting for prioritized mdb/mbd confirmation file; correlated non-priority reply is deferred.";
                                    logger.Info(
                                        "event=send-confirmation-priority-wait correlationId=" + correlationId +
                                        " deferredReplyProtocol=" + deferredReply.ProtocolNumber +
                                        " fileName=" + deferredReply.FileName + ".");
                                }
                            }
                        }

                        if (matched != null)
                        {
                            ServiceResult receiveResult = null;
                            // Set before the receive call, so a failed receive still leaves this
                            // protocol as the one reported on timeout.
                            matchedReplyProtocol = matched.ProtocolNumber;

                            try
                            {
                                receiveResult = client.ReceiveReply(matched.ProtocolNumber);
                            }
                            catch (Exception exception)
                            {
                                lastPollError = "Receive request failed for protocol " +
                                                matched.ProtocolNumber + ": " + exception.Message;
                                logger.Info(
                                    "event=send-confirmation-receive-exception correlationId=" + correlationId +
                                    " replyProtocol=" + matched.ProtocolNumber + " message=" + exception.Message + ".");
                            }

                            if (receiveResult != null)
                            {
                                if (string.Equals(receiveResult.Status, ReceiveStatusSuccess, StringComparison.Ordinal))
                                {
                                    // A success status without an attachment ends polling as
                                    // pending at once instead of retrying this reply.
                                    if (!receiveResult.HasReceivedFile)
                                    {
                                        int pendingElapsedSeconds = WorkflowTiming.GetElapsedSeconds(submittedAtUtc);
                                        string lastError = "Receive returned status 000 but no attachment payload was present.";

                                        recorder.RecordReplyOutstanding(matchedReplyProtocol, lastError);

                                        SendConfirmationOutputWriter.Write(new SendConfirmationOutput
                                        {
                                            WorkflowStatus = "pending",
                                            SendResult = sendResult,
                                            ReceiveResult = receiveResult,
                                            MatchedReplyProtocol = matchedReplyProtocol,
                                            ElapsedSeconds = pendingElapsedSeconds,
                                            MaxWaitSeconds = maxWaitSeconds,
                                            CorrelationId = correlationId,
                                            StateFilePath = stateFilePath,
                                            LastError = lastError
                                        });

                                        return ExitCodes.Pending;
                                    }

                                    // The reply is saved before its protocol is added to the
                                    // consumed set and before state is recorded, so a save that
                                    // throws leaves the reply unconsumed.
                                    ReceivedFileSaveResult savedFile = ReceivedFileStorage.Save(
                                        receiveResult.ReceivedFile.Name,
                                        matchedReplyProtocol,
                                        confirmationOutputPath,
                                        receiveResult.ReceivedFile.Payload,
                                        receiveResult.ReceivedFile.Md5,
                                        logger);
                                    savedFilePath = savedFile.SavedFilePath;

                                    consumedReplyProtocols.Add(matchedReplyProtocol); // mark before retrieving additional replies

                                    // Runs only after the primary reply succeeds. It makes one
                                    // list call and tries every other unconsumed reply, whether or
                                    // not it correlates with this send.
                                    DownloadAllRepliesResult additionalReplies = DownloadAllAvailableReplies(
                                        consumedReplyProtocols,
                                        confirmationOutputPath,
                                        correlationId);

                                    PrintReceivedFilesResult printSummary = null;
                                    int elapsedSeconds = WorkflowTiming.GetElapsedSeconds(submittedAtUtc);
                                    // The primary reply is recorded before the additional ones, in
                                    // the order they were downloaded.
                                    recorder.RecordReceived(matchedReplyProtocol, savedFilePath);

                                    for (int i = 0; i < additionalReplies.DownloadedReplies.Count; i++)
                                    {
                                        ReceivedReplyDownload downloadedReply = additionalReplies.DownloadedReplies[i];
                                        recorder.RecordReceivedAdditional(downloadedReply.ProtocolNumber, downloadedReply.SavedFilePath);
                                    }

                                    logger.Info(
                                        "event=send-confirmation-received correlationId=" + correlationId +
                                        " replyProtocol=" + matchedReplyProtocol +
                                        " savedFile=" + savedFilePath + ".");

                                    // Builds the list the print service and Execute use, with the
                                    // primary file first.
                                    operatorReceivedFiles = BuildSavedFilePathList(savedFilePath,
                                        additionalReplies.DownloadedReplies);
                                    if (printReceivedFiles)
                                    {
                                        printSummary = ReceivedFilePrintService.PrintWithPrinterSelection(
                                            operatorReceivedFiles,
                                            logger); // honour --print-received-files
                                    }

                                    SendConfirmationOutputWriter.Write(new SendConfirmationOutput
                                    {
                                        WorkflowStatus = "received",
                                        SendResult = sendResult,
                                        ReceiveResult = receiveResult,
                                        MatchedReplyProtocol = matchedReplyProtocol,
                                        SavedFilePath = savedFilePath,
                                        Md5State = savedFile.Md5State,
                                        StoredOutsideOutputFolder = savedFile.StoredOutsideOutputFolder,
                                        ElapsedSeconds = elapsedSeconds,
                                        MaxWaitSeconds = maxWaitSeconds,
                                        CorrelationId = correlationId,
                                        StateFilePath = stateFilePath,
                                        AdditionalReceivedReplies = additionalReplies.DownloadedReplies,
                                        AdditionalWarning = additionalReplies.WarningMessage,
                                        PrintResult = printSummary
                                    });

                                    // The printed wording is chosen only when the print service
                                    // reports at least one printed file. Printing turned off or
                                    // zero printed files gives the plain wording.
                                    operatorSummary = printSummary != null && printSummary.PrintedFileCount > 0
                                        ? "Die Meldung wurde an TORVOZA übermittelt und die Rückmeldung wurde abgeholt und gedruckt."
                                        : "Die Meldung wurde an TORVOZA übermittelt und die Rückmeldung wurde abgeholt.";

                                    return ExitCodes.Success;
                                }

                                // An unauthorized receive ends polling as pending at once rather
                                // than retrying, and is logged as an error.
                                if (string.Equals(receiveResult.Status, ReceiveStatusUnauthorized, StringComparison.Ordinal))
                                {
                                    int elapsedSeconds = WorkflowTiming.GetElapsedSeconds(submittedAtUtc);
                                    string lastError = "Receive returned status 407 (authorization mismatch) for reply protocol " +
                                                       matchedReplyProtocol + ".";

                                    logger.Error(
                                        "event=send-confirmation-receive-unauthorized correlationId=" + correlationId +
                                        " replyProtocol=" + matchedReplyProtocol +
                                        " message=" + receiveResult.Message + ".",
                                        null);

                                    recorder.RecordReplyOutstanding(matchedReplyProtocol, lastError);

                                    SendConfirmationOutputWriter.Write(new SendConfirmationOutput
                                    {
                                        WorkflowStatus = "pending",
                                        SendResult = sendResult,
                                        ReceiveResult = receiveResult,
                                        MatchedReplyProtocol = matchedReplyProtocol,
                                        ElapsedSeconds = elapsedSeconds,
                                        MaxWaitSeconds = maxWaitSeconds,
                                        CorrelationId = correlationId,
                                        StateFilePath = stateFilePath,
                                        LastError = lastError
                                    });

                                    return ExitCodes.Pending;
                                }

                                // Not-found and any other receive status fall through to sleep and
                                // poll again. Only the stored error text differs.
                                if (string.Equals(receiveResult.Status, ReceiveStatusNotFound, StringComparison.Ordinal))
                                {
                                    lastPollError = "Receive returned 406 for reply protocol " + matchedReplyProtocol + "; continue polling.";
                                }
                                else
                                {
                                    lastPollError = "Receive returned status " +
                                                    (string.IsNullOrEmpty(receiveResult.Status) ? "(empty)" : receiveResult.Status) +
                                                    " for reply protocol " + matchedReplyProtocol + ".";
                                }

                                logger.Info(
                                    "event=send-confirmation-receive-retry correlationId=" + correlationId +
                                    " replyProtocol=" + matchedReplyProtocol +
                                    " status=" + receiveResult.Status + ".");
                            }
                        }
                    }
                    else
                    {
                        lastPollError = "List returned status " +
                                        (string.IsNullOrEmpty(listResult.Status) ? "(empty)" : listResult.Status) +
                                        "; continue polling.";

                        logger.Info(
                            "event=send-confirmation-list-retry correlationId=" + correlationId +
                            " status=" + listResult.Status + ".");
                    }
                }

                // Checked before sleeping so the loop does not wait a full interval after the
                // deadline has passed.
                if (DateTime.UtcNow >= deadlineUtc)
                {
                    break;
                }

                // The interval is converted to milliseconds. For example, 10 seconds sleeps for
                // 10000 ms.
                Thread.Sleep(pollIntervalSeconds * 1000);
            }

            int finalElapsedSeconds = WorkflowTiming.GetElapsedSeconds(submittedAtUtc);
            // The last poll error, when there is one, is used in place of the generic timeout
            // text, so the state and output explain why nothing was received.
            string timeoutMessage = string.IsNullOrEmpty(lastPollError)
                ? "Confirmation was not received within max wait window."
                : lastPollError;

            // Timeout always ends as pending and is never treated as failure, because a reply may
            // still arrive later.
            recorder.RecordTimedOut(matchedReplyProtocol, timeoutMessage);

            SendConfirmationOutputWriter.Write(new SendConfirmationOutput
            {
                WorkflowStatus = "pending",
                SendResult = sendResult,
                MatchedReplyProtocol = matchedReplyProtocol,
                ElapsedSeconds = finalElapsedSeconds,
                MaxWaitSeconds = maxWaitSeconds,
                CorrelationId = correlationId,
                StateFilePath = stateFilePath,
                LastError = timeoutMessage
            });

            return ExitCodes.Pending;
        }

        /// <summary>
        /// Every exception is caught and only logged and warned about, so an archive failure never
        /// changes the send workflow or its exit code.
        /// </summary>
        private void ArchiveAnswer(string commandName, string requestFilePath, string archivedPath,
            string outputDirectory, ServiceResult result)
        {
            try
            {
                // An empty exit code is passed because the answer is written before the workflow's
                // exit code is known.
                string written = SentAnswerArchive.Write(commandName, requestFilePath, archivedPath,
                    outputDirectory, string.Empty, result, logger);
                if (!string.IsNullOrEmpty(written))
                {
                    Console.WriteLine("answerFile=" + written);
                }
            }
            catch (Exception exception)
            {
                logger.Error("event=torvoza-answer-archive-failed command=" + commandName +
                    " message=" + exception.Message + ".", exception);
                Console.Error.WriteLine(
                    "warning: TORVOZA's answer could not be written to a file; it is on stdout and in the log.");
            }
        }

        /// <summary>
        /// Returns the archived path, or an empty string after any exception. The empty string
        /// sends the answer archive to its fallback location and is what DeleteArchivedInput then
        /// receives.
        /// </summary>
        private string ArchiveInput(string requestFilePath, byte[] payload, string outputDirectory)
        {
            try
            {
                string archived = SentFileArchive.Archive(requestFilePath, outputDirectory, payload, logger);
                Console.WriteLine("archived=" + archived);
                return archived;
            }
            catch (Exception exception)
            {
                logger.Error("event=sent-file-archive-failed source=" + requestFilePath +
                    " message=" + exception.Message + ".", exception);
                Console.Error.WriteLine(
                    "warning: could not archive sent file to sent-files; input left in place: " + requestFilePath);
                return string.Empty;
            }
        }

        /// <summary>
        /// Exceptions are logged and warned about, and the input stays in place. The run still
        /// continues normally.
        /// </summary>
        private void DeleteArchivedInput(string requestFilePath, string archivedPath)
        {
            try
            {
                SentFileArchive.DeleteArchivedSource(requestFilePath, archivedPath, logger);
            }
            catch (Exception exception)
            {
                logger.Error("event=sent-file-delete-failed source=" + requestFilePath +
                    " message=" + exception.Message + ".", exception);
                Console.Error.WriteLine(
                    "warning: the input file could not be deleted and remains in place: " + requestFilePath);
            }
        }

        /// <summary>
        /// Failures are logged only at info level and print nothing to the error stream.
        /// </summary>
        private void SaveRequestCopyForDebugging(string requestFilePath, byte[] payload, string outputDirectory)
        {
            try
            {
                string debugCopyPath = RequestFileDebugStorage.Save(requestFilePath, outputDirectory, payload);
                logger.Info("debug request copy stored at " + debugCopyPath + ".");
                Console.WriteLine("debug.requestCopy=" + debugCopyPath);
            }
            catch (Exception exception)
            {
                logger.Info("debug request copy could not be stored: " + exception.Message + ".");
            }
        }

        /// <summary>
        /// Returns a protocol only for the duplicate send status and a non-empty message. A missing
        /// "duplikatVon" pattern, another status or a null message all give an empty string.
        /// </summary>
        private static string ExtractDuplicateOfProtocol(string sendStatus, string message)
        {
            if (!string.Equals(sendStatus, SendStatusDuplicate, StringComparison.Ordinal) || string.IsNullOrEmpty(message))
            {
                return string.Empty;
            }

            System.Text.RegularExpressions.Match match = DuplicateProtocolRegex.Match(message);
            if (match.Success && match.Groups.Count >= 2)
            {
                return match.Groups[1].Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Errors never throw out of this method. Each failed list or receive adds a warning and
        /// the loop moves on to the next reply, so the caller's received outcome stays intact.
        /// </summary>
        private DownloadAllRepliesResult DownloadAllAvailableReplies(
            ISet<string> consumedReplyProtocols,
            string confirmationOutputPath,
            string correlationId)
        {
            DownloadAllRepliesResult batchResult = new DownloadAllRepliesResult();
            ServiceResult additionalListResult = null;

            try
            {
                // A second list call is made after the primary receive, so the primary reply,
                // already in the consumed set, is skipped below.
                additionalListResult = client.ListReplies();
            }
            catch (Exception exception)
            {
                batchResult.AddWarning("Additional list request failed: " + exception.Message);
                logger.Info(
                    "event=send-confirmation-additional-list-exception correlationId=" + correlationId +
                    " message=" + exception.Message + ".");
                return batchResult;
            }

            if (additionalListResult == null)
            {
                batchResult.AddWarning("Additional list request returned no response.");
                return batchResult;
            }

            if (!string.Equals(additionalListResult.Status, ReceiveStatusSuccess, StringComparison.Ordinal))
            {
                batchResult.AddWarning(
                    "Additional list request returned status " +
                    (string.IsNullOrEmpty(additionalListResult.Status) ? "(empty)" : additionalListResult.Status) + ".");
                logger.Info(
                    "event=send-confirmation-additional-list-status correlationId=" + correlationId +
                    " status=" + additionalListResult.Status + ".");
                return batchResult;
            }

            // A null or empty reply list is a normal case and returns an empty result without any
            // warning.
            if (additionalListResult.Ruecksendungen == null || additionalListResult.Ruecksendungen.Count == 0)
            {
                return batchResult;
            }

            for (int i = 0; i < additionalListResult.Ruecksendungen.Count; i++)
            {
                RuecksendungInfo reply = additionalListResult.Ruecksendungen[i];
                ServiceResult receiveResult = null;

                if (reply == null || string.IsNullOrEmpty(reply.ProtocolNumber))
                {
                    continue;
                }

                // A null consumed set disables the skip, and every reply with a protocol number is
                // then tried.
                if (consumedReplyProtocols != null && consumedReplyProtocols.Contains(reply.ProtocolNumber))
                {
                    continue;
                }

                try
                {
                    receiveResult = client.ReceiveReply(reply.ProtocolNumber);
                }
                catch (Exception exception)
                {
                    batchResult.AddWarning(
                        "Additional receive failed for reply protocol " + reply.ProtocolNumber + ": " + exception.Message);
                    logger.Info(
                        "event=send-confirmation-additional-receive-exception correlationId=" + correlationId +
                        " replyProtocol=" + reply.ProtocolNumber + " message=" + exception.Message + ".");
                    continue;
                }

                if (receiveResult == null)
                {
                    batchResult.AddWarning(
                        "Additional receive returned no response for reply protocol " + reply.ProtocolNumber + ".");
                    continue;
                }

                if (string.Equals(receiveResult.Status, ReceiveStatusSuccess, StringComparison.Ordinal))
                {
                    if (!receiveResult.HasReceivedFile)
                    {
                        batchResult.AddWarning(
                            "Additional receive returned status 000 but no attachment payload was present for reply protocol " +
                            reply.ProtocolNumber + ".");
                        continue;
                    }

                    // Each saved reply is added to the consumed set, so a later entry with the
                    // same protocol number in this list is skipped.
                    ReceivedFileSaveResult additionalSavedFile = ReceivedFileStorage.Save(
                        receiveResult.ReceivedFile.Name,
                        reply.ProtocolNumber,
                        confirmationOutputPath,
                        receiveResult.ReceivedFile.Payload,
                        receiveResult.ReceivedFile.Md5,
                        logger);
                    string additionalSavedFilePath = additionalSavedFile.SavedFilePath;

                    if (consumedReplyProtocols != null)
                    {
                        consumedReplyProtocols.Add(reply.ProtocolNumber);
                    }

                    // Saving outside the output folder is still counted as a download, but it also
                    // adds a warning.
                    if (additionalSavedFile.StoredOutsideOutputFolder)
                    {
                        batchResult.AddWarning(
                            "Reply protocol " + reply.ProtocolNumber +
                            " was stored outside the configured output folder: " + additionalSavedFilePath);
                    }

                    batchResult.DownloadedReplies.Add(
                        new ReceivedReplyDownload(
                            reply.ProtocolNumber,
                            additionalSavedFilePath,
                            additionalSavedFile.Md5State,
                            additionalSavedFile.OriginalFileName,
                            additionalSavedFile.StoredOutsideOutputFolder));
                    logger.Info(
                        "event=send-confirmation-additional-received correlationId=" + correlationId +
                        " replyProtocol=" + reply.ProtocolNumber +
                        " savedFile=" + additionalSavedFilePath + ".");
                    continue;
                }

                // Not-found is logged without a warning, unlike unauthorized and other statuses,
                // which also add to the warning text.
                if (string.Equals(receiveResult.Status, ReceiveStatusNotFound, StringComparison.Ordinal))
                {
                    logger.Info(
                        "event=send-confirmation-additional-receive-retry correlationId=" + correlationId +
                        " replyProtocol=" + reply.ProtocolNumber + " status=" + receiveResult.Status + ".");
                    continue;
                }

                if (string.Equals(receiveResult.Status, ReceiveStatusUnauthorized, StringComparison.Ordinal))
                {
                    batchResult.AddWarning(
                        "Additional receive returned status 407 for reply protocol " + reply.ProtocolNumber + ".");
                    logger.Info(
                        "event=send-confirmation-additional-receive-unauthorized correlationId=" + correlationId +
                        " replyProtocol=" + reply.ProtocolNumber + ".");
                    continue;
                }

                batchResult.AddWarning(
                    "Additional receive returned status " +
                    (string.IsNullOrEmpty(receiveResult.Status) ? "(empty)" : receiveResult.Status) +
                    " for reply protocol " + reply.ProtocolNumber + ".");
                logger.Info(
                    "event=send-confirmation-additional-receive-status correlationId=" + correlationId +
                    " replyProtocol=" + reply.ProtocolNumber +
                    " status=" + receiveResult.Status + ".");
            }

            return batchResult;
        }

        /// <summary>
        /// Collects the saved additional replies and one combined warning string. The string starts
        /// empty and grows through WarningAccumulator.Append.
        /// </summary>
        private sealed class DownloadAllRepliesResult
        {
            public DownloadAllRepliesResult()
            {
                DownloadedReplies = new List<ReceivedReplyDownload>();
                WarningMessage = string.Empty;
            }

            public IList<ReceivedReplyDownload> DownloadedReplies { get; private set; }

            public string WarningMessage { get; private set; }

            public void AddWarning(string message)
            {
                WarningMessage = WarningAccumulator.Append(WarningMessage, message);
            }
        }

        /// <summary>
        /// Builds the ordered list of saved paths and skips empty paths and null entries. For
        /// example, primary "a.xml" and additional entries with "b.xml", an empty path and null
        /// give ["a.xml", "b.xml"].
        /// </summary>
        private static IList<string> BuildSavedFilePathList(string primarySavedFilePath,
            IList<ReceivedReplyDownload> additionalReceivedReplies)
        {
            List<string> savedFilePaths = new List<string>();

            if (!string.IsNullOrEmpty(primarySavedFilePath))
            {
                savedFilePaths.Add(primarySavedFilePath);
            }

            if (additionalReceivedReplies != null)
            {
                for (int i = 0; i < additionalReceivedReplies.Count; i++)
                {
                    ReceivedReplyDownload additionalReply = additionalReceivedReplies[i];
                    if (additionalReply == null || string.IsNullOrEmpty(additionalReply.SavedFilePath))
                    {
                        continue;
                    }

                    savedFilePaths.Add(additionalReply.SavedFilePath);
                }
            }

            return savedFilePaths;
        }
    }
}
