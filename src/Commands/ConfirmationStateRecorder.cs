using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BrataDex.Commands
{
    /// <summary>
    /// Writes the state records of one workflow run: one method per
    /// <see cref="WorkflowFinalStates"/> word. Every record carries the run's fixed fields (for a
    /// send: the request file, its hash and the send's answer) and is also written to the log.
    /// </summary>
    internal sealed class ConfirmationStateRecorder
    {
        /// <summary>
        /// Written into every record as the "workflow" field, so the state file can tell the two
        /// kinds of run apart.
        /// </summary>
        private const string SendWorkflow = "send-with-confirmation";
        private const string ReceiveAllWorkflow = "receive-all";

        private readonly ConfirmationWorkflowStateStore store;
        private readonly string correlationId;
        private readonly List<KeyValuePair<string, string>> runFields;

        /// <summary>
        /// Private: a recorder is built only through ForSend or ForReceiveOnly, which fix the run
        /// fields once for all its records.
        /// </summary>
        private ConfirmationStateRecorder(ConfirmationWorkflowStateStore store, string correlationId, List<KeyValuePair<string, string>> runFields)
        {
            this.store = store;
            // Kept non-null so the log line always carries a correlationId token.
            this.correlationId = correlationId ?? string.Empty;
            this.runFields = runFields;
        }

        public static ConfirmationStateRecorder ForSend(
            ConfirmationWorkflowStateStore store,
            string correlationId,
            DateTime submittedAtUtc,
            string requestFileName,
            string requestFileSha256,
            string sendProtocolNumber,
            string sendStatus,
            string duplicateOfProtocol)
        {
            // This order is the order of the run fields in every record, between the timestamp and
            // the state.
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            fields.Add(Field("workflow", SendWorkflow));
            fields.Add(Field("correlationId", correlationId));
            fields.Add(Field("submittedAtUtc", FormatTimestamp(submittedAtUtc)));
            fields.Add(Field("requestFileName", requestFileName));
            fields.Add(Field("requestFileSha256", requestFileSha256));
            fields.Add(Field("sendProtocol", sendProtocolNumber));
            fields.Add(Field("sendStatus", sendStatus));
            fields.Add(Field("duplicateOfProtocol", duplicateOfProtocol));
            return new ConfirmationStateRecorder(store, correlationId, fields);
        }

        /// <summary>
        /// A receive-only run has no request file or send answer, and records startedAtUtc instead
        /// of submittedAtUtc.
        /// </summary>
        public static ConfirmationStateRecorder ForReceiveOnly(ConfirmationWorkflowStateStore store, string correlationId, DateTime startedAtUtc)
        {
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            fields.Add(Field("workflow", ReceiveAllWorkflow));
            fields.Add(Field("correlationId", correlationId));
            fields.Add(Field("startedAtUtc", FormatTimestamp(startedAtUtc)));
            return new ConfirmationStateRecorder(store, correlationId, fields);
        }

        /// <summary>True once any record of this run could not be written to the state file.</summary>
        public bool AnyWriteFailed { get; private set; }

        public void RecordWaitingReply()
        {
            Record(WorkflowFinalStates.WaitingReply, string.Empty, string.Empty, string.Empty);
        }

        public void RecordFailed(string lastError)
        {
            Record(WorkflowFinalStates.Failed, string.Empty, string.Empty, lastError);
        }

        public void RecordOutcomeUnknown(string lastError)
        {
            Record(WorkflowFinalStates.OutcomeUnknown, string.Empty, string.Empty, lastError);
        }

        public void RecordReplyOutstanding(string replyProtocol, string lastError)
        {
            Record(WorkflowFinalStates.ReplyOutstanding, replyProtocol, string.Empty, lastError);
        }

        public void RecordTimedOut(string replyProtocol, string lastError)
        {
            Record(WorkflowFinalStates.TimedOut, replyProtocol, string.Empty, lastError);
        }

        public void RecordReplyNotStored(string replyProtocol, string reason)
        {
            Record(WorkflowFinalStates.ReplyNotStored, replyProtocol, string.Empty, reason);
        }

        public void RecordReceived(string replyProtocol, string savedFilePath)
        {
            Record(WorkflowFinalStates.Received, replyProtocol, savedFilePath, string.Empty);
        }

        public void RecordReceivedAdditional(string replyProtocol, string savedFilePath)
        {
            Record(WorkflowFinalStates.ReceivedAdditional, replyProtocol, savedFilePath, string.Empty);
        }

        /// <summary>
        /// Every state writes the same keys in the same order: timestamp, run fields, state, reply
        /// protocol, savedFile, lastError. A field that does not apply is written empty, not left
        /// out.
        /// </summary>
        private void Record(string state, string replyProtocol, string savedFilePath, string lastError)
        {
            List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
            fields.Add(Field(ConfirmationWorkflowStateStore.TimestampField, FormatTimestamp(DateTime.UtcNow)));
            fields.AddRange(runFields);
            fields.Add(Field(ConfirmationWorkflowStateStore.StateField, state));
            fields.Add(Field(ConfirmationWorkflowStateStore.ReplyProtocolField, replyProtocol));
            fields.Add(Field("savedFile", savedFilePath));
            fields.Add(Field("lastError", lastError));

            // The log line is written before the append, so a record that fails to reach the state
            // file still appears in the log.
            if (store.Logger != null)
            {
                // One final state per reply in the log, e.g. "finalState=Received name=mdb_1_x.xml".
                string savedName = string.IsNullOrEmpty(savedFilePath) ? string.Empty : " name=" + Path.GetFileName(savedFilePath);
                store.Logger.Info("event=workflow-final-state correlationId=" + correlationId + " finalState=" + state + savedName
                    + " replyProtocol=" + (string.IsNullOrEmpty(replyProtocol) ? "(none)" : replyProtocol)
                    + (string.IsNullOrEmpty(lastError) ? string.Empty : " lastError=" + lastError) + ".");
            }

            // A failed append does not throw here. It only sets AnyWriteFailed, which nothing
            // resets for the rest of the run.
            if (!store.AppendRecord(fields))
            {
                AnyWriteFailed = true;
            }
        }

        private static KeyValuePair<string, string> Field(string name, string value)
        {
            // Null becomes empty so no record ever holds a null value.
            return new KeyValuePair<string, string>(name, value ?? string.Empty);
        }

        private static string FormatTimestamp(DateTime value)
        {
            // A Local or Unspecified value is taken as local time and converted; a Utc value stays
            // as it is. The invariant culture keeps the ':' separators and Latin digits fixed,
            // with seven fraction digits and a trailing Z.
            return value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }
    }
}
