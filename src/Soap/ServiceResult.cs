/*
 * Carries the outcome of one TORVOZA operation, whether sent over HTTP or captured locally, and
 * renders it for the console. Callers fill the settable properties. StatusInfo then derives the
 * status description from them, choosing local capture first, then an unknown outcome, then the
 * catalog entry for Status. IsSuccess, IsAcceptedForProcessing and the statusCategory line all
 * follow that choice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BrataDex.Status;

namespace BrataDex.Soap
{
    internal sealed class ServiceResult
    {
        /// <summary>
        /// Every string starts out empty rather than null, so ToConsoleString's emptiness checks
        /// hold from the start. ReceivedFile stays null and the flags stay false until set.
        /// </summary>
        public ServiceResult()
        {
            Status = string.Empty;
            Message = string.Empty;
            ProtocolNumber = string.Empty;
            DateiId = string.Empty;
            TorvozaTimestamp = string.Empty;
            RawResponse = string.Empty;
            ApiKeySlot = string.Empty;
            ApiKeyFallbackAttempted = false;
            OutcomeUnknown = OutcomeUnknownReason.None;
            HttpStatus = 0;
            Ruecksendungen = new List<RuecksendungInfo>();
        }

        public string Status { get; set; }

        /// <summary>
        /// Any value other than None makes StatusInfo ignore Status.
        /// </summary>
        public OutcomeUnknownReason OutcomeUnknown { get; set; }

        /// <summary>
        /// Zero means no HTTP status was recorded, and it is left out of the console text.
        /// </summary>
        public int HttpStatus { get; set; }

        public bool IsLocalCapture { get; set; }

        public string Message { get; set; }

        public string ProtocolNumber { get; set; }

        public string DateiId { get; set; }

        public string TorvozaTimestamp { get; set; }

        public string RawResponse { get; set; }

        public string ApiKeySlot { get; set; }

        public bool ApiKeyFallbackAttempted { get; set; }

        public IList<RuecksendungInfo> Ruecksendungen { get; set; }

        public ReceivedFileInfo ReceivedFile { get; set; }

        /// <summary>
        /// Local capture takes precedence over an unknown outcome, and either one overrides the
        /// TORVOZA status code.
        /// </summary>
        public TorvozaStatusInfo StatusInfo
        {
            // Re-evaluated on each read, so later changes to the flags or to Status show up at
            // once.
            get
            {
                if (IsLocalCapture)
                {
                    return TorvozaStatusCatalog.ForLocalCapture();
                }

                if (OutcomeUnknown != OutcomeUnknownReason.None)
                {
                    return TorvozaStatusCatalog.ForUnknownOutcome(OutcomeUnknown, HttpStatus);
                }

                return TorvozaStatusCatalog.Lookup(Status);
            }
        }

        /// <summary>
        /// Gives the local-capture token for a local capture; otherwise whatever the catalog
        /// returns for OutcomeUnknown. ToConsoleString prints it only when it is non-empty.
        /// </summary>
        public string LocalOutcomeToken
        {
            get
            {
                if (!IsLocalCapture)
                {
                    return TorvozaStatusCatalog.UnknownOutcomeToken(OutcomeUnknown);
                }

                return TorvozaStatusCatalog.LocalCaptureToken();
            }
        }

        /// <summary>
        /// Both flags come from StatusInfo, so a local capture or an unknown outcome is judged by
        /// the catalog's entries for those cases, not by Status.
        /// </summary>
        public bool IsSuccess
        {
            get { return StatusInfo.IsSuccess; }
        }

        public bool IsAcceptedForProcessing
        {
            get { return StatusInfo.IsAcceptedForProcessing; }
        }

        /// <summary>
        /// A received file with metadata but a null or zero-length payload counts as no file.
        /// </summary>
        public bool HasReceivedFile
        {
            get { return ReceivedFile != null && ReceivedFile.Payload != null && ReceivedFile.Payload.Length > 0; }
        }

        /// <summary>
        /// Set by the caller; unlike HasReceivedFile, it is not derived from other properties.
        /// </summary>
        public bool HasStoredFile { get; set; }

        /// <summary>
        /// Builds key=value lines separated by newlines, with no trailing newline. status and
        /// statusCategory are always written, even when Status is empty; each later line appears
        /// only when its value is set. Example: HttpStatus 503 adds "httpStatus=503" in invariant
        /// culture, while 0 adds nothing.
        /// </summary>
        public string ToConsoleString()
        {
            var builder = new StringBuilder();
            builder.Append("status=");
            builder.Append(Status);
            builder.Append(Environment.NewLine);
            builder.Append("statusCategory=");
            builder.Append(FailureCategories.ToToken(StatusInfo.Category));

            if (!string.IsNullOrEmpty(LocalOutcomeToken))
            {
                builder.Append(Environment.NewLine);
                builder.Append("localOutcome=");
                builder.Append(LocalOutcomeToken);
            }

            if (HttpStatus != 0)
            {
                builder.Append(Environment.NewLine);
                builder.Append("httpStatus=");
                builder.Append(HttpStatus.ToString(CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrEmpty(ProtocolNumber))
            {
                builder.Append(Environment.NewLine);
                builder.Append("protokollnummer=");
                builder.Append(ProtocolNumber);
            }

            if (!string.IsNullOrEmpty(DateiId))
            {
                builder.Append(Environment.NewLine);
                builder.Append("dateiId=");
                builder.Append(DateiId);
            }

            if (!string.IsNullOrEmpty(TorvozaTimestamp))
            {
                builder.Append(Environment.NewLine);
                builder.Append("torvozaZeitstempel=");
                builder.Append(TorvozaTimestamp);
            }

            if (!string.IsNullOrEmpty(Message))
            {
                builder.Append(Environment.NewLine);
                builder.Append("message=");
                builder.Append(Message);
            }

            // Each entry becomes one line joining its protocol number and file name with a pipe,
            // such as "ruecksendung=P1|a.xml".
            if (Ruecksendungen.Count > 0)
            {
                for (var i = 0; i < Ruecksendungen.Count; i++)
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("ruecksendung=");
                    builder.Append(Ruecksendungen[i].ProtocolNumber);
                    builder.Append("|");
                    builder.Append(Ruecksendungen[i].FileName);
                }
            }

            // The datei.* lines show the received file's metadata only; its payload bytes are
            // never printed.
            if (ReceivedFile != null)
            {
                if (!string.IsNullOrEmpty(ReceivedFile.Name))
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("datei.name=");
                    builder.Append(ReceivedFile.Name);
                }

                if (!string.IsNullOrEmpty(ReceivedFile.FileType))
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("datei.dateiTyp=");
                    builder.Append(ReceivedFile.FileType);
                }

                if (!string.IsNullOrEmpty(ReceivedFile.Id))
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("datei.id=");
                    builder.Append(ReceivedFile.Id);
                }

                if (!string.IsNullOrEmpty(ReceivedFile.Md5))
                {
                    builder.Append(Environment.NewLine);
                    builder.Append("datei.md5=");
                    builder.Append(ReceivedFile.Md5);
                }
            }

            return builder.ToString();
        }
    }

    internal sealed class RuecksendungInfo
    {
        public string ProtocolNumber { get; set; }

        public string FileName { get; set; }
    }

    internal sealed class ReceivedFileInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string FileType { get; set; }

        public string Md5 { get; set; }

        public byte[] Payload { get; set; }
    }
}
