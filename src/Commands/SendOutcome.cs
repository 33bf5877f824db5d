/*
 * Carries the result of one send back to the caller: exit code, service status and message,
 * archive and delete paths, and flags for an unknown outcome and for local capture. The shorter
 * constructors chain to the full one with OutcomeUnknownReason.None and isLocalCapture false. Null
 * strings become empty strings, so an empty DeletableInputPath means no delete decision was
 * offered. HttpStatus, OperatorSummary and ReceivedFilePaths can still be set after construction.
 */
using BrataDex.Status;
using System.Collections.Generic;

namespace BrataDex.Commands
{
    internal sealed class SendOutcome
    {
        public SendOutcome(int exitCode, string torvozaStatus, string torvozaMessage, string deletableInputPath, string deleteArchiveDirectory, string archivedInputPath)
            : this(exitCode, torvozaStatus, torvozaMessage, deletableInputPath, deleteArchiveDirectory, archivedInputPath, OutcomeUnknownReason.None)
        {
        }

        public SendOutcome(int exitCode, string torvozaStatus, string torvozaMessage, string deletableInputPath, string deleteArchiveDirectory, string archivedInputPath, OutcomeUnknownReason outcomeUnknown)
            : this(exitCode, torvozaStatus, torvozaMessage, deletableInputPath, deleteArchiveDirectory, archivedInputPath, outcomeUnknown, false)
        {
        }

        public SendOutcome(int exitCode, string torvozaStatus, string torvozaMessage, string deletableInputPath, string deleteArchiveDirectory, string archivedInputPath, OutcomeUnknownReason outcomeUnknown, bool isLocalCapture)
        {
            this.ExitCode = exitCode;
            this.IsLocalCapture = isLocalCapture;
            this.OutcomeUnknown = outcomeUnknown;
            this.TorvozaStatus = torvozaStatus ?? string.Empty;
            this.TorvozaMessage = torvozaMessage ?? string.Empty;
            this.DeletableInputPath = deletableInputPath ?? string.Empty;
            this.DeleteArchiveDirectory = deleteArchiveDirectory ?? string.Empty;
            this.ArchivedInputPath = archivedInputPath ?? string.Empty;
            this.OperatorSummary = string.Empty;
            // Starts as an empty list rather than null, so callers can add paths without a null
            // check.
            this.ReceivedFilePaths = new List<string>();
        }

        public int ExitCode { get; private set; }

        public string TorvozaStatus { get; private set; }
        public string TorvozaMessage { get; private set; }
        public OutcomeUnknownReason OutcomeUnknown { get; private set; }

        public int HttpStatus { get; set; }
        public bool IsLocalCapture { get; private set; }

        public string DeletableInputPath { get; private set; }
        public string DeleteArchiveDirectory { get; private set; }
        public string OperatorSummary { get; set; }

        public string ArchivedInputPath { get; private set; }
        public IList<string> ReceivedFilePaths { get; set; }
    }
}
