using System;
using System.Collections.Generic;

namespace BrataDex.Rendering
{
    /// <summary>
    /// The one place that turns an already-received reply into its readable PDF part(s) — the content-type
    /// classifier decides <i>whether</i>, this class decides <i>how</i>. Never throws: any failure (an unreadable
    /// payload, a classification fault, a layout fault) reports a null part list plus a reason code, so the
    /// caller can fall back to the original file without a try/finally of its own.
    /// </summary>
    internal static class ReadableReplyRenderer
    {
        /// <summary>
        /// Layout-complexity cap, not a file-size cap: guards against an unexpectedly pathological payload
        /// spending unbounded time in decoding and layout.
        /// </summary>
        public const int MaxPayloadBytes = 32 * 1024 * 1024;

        public const string ReasonTooLarge = "too-large";
        public const string ReasonRenderError = "render-error";

        /// <summary>
        /// Parses a received payload and lays out its readable document(s): one per employer group (see
        /// <see cref="EmployerPartition"/> / <see cref="ReadablePart"/>), the unassigned cases in a part of their
        /// own. Returns null when the type has no readable layout; returns null plus a reason when the file is
        /// over the safety cap, parsing fails, or layout itself throws — each a clean fallback rather than a crash.
        /// </summary>
        public static IList<ReadablePart> TryLayoutParts(string sourceFileName, byte[] payload, out ReplyContentKind kind, out string fallbackReason)
        {
            // Both outs are set before the try, so every return, including one from the catch,
            // leaves defined values. `kind` stays Other if classification throws.
            kind = ReplyContentKind.Other;
            fallbackReason = string.Empty;
            try
            {
                kind = ReceivedReplyClassifier.Classify(sourceFileName, payload);
                if (!ReceivedReplyClassifier.HasReadableLayout(kind))
                {
                    // Null with an empty reason means "no readable layout for this type" rather
                    // than a failure.
                    return null;
                }

                // The size cap applies only after classification, so a type without a layout never
                // reports too-large.
                if (payload.Length > MaxPayloadBytes)
                {
                    fallbackReason = ReasonTooLarge;
                    return null;
                }

                if (kind == ReplyContentKind.SickLeaveCertificate)
                {
                    // The parser sets its own fallback reason when it returns null.
                    KbFile kbFile = KbFileParser.TryParse(payload, out fallbackReason);
                    return kbFile == null ? null : LayOutKb(kbFile, sourceFileName);
                }

                ClearingFile clearingFile = ClearingFileParser.TryParse(payload, out fallbackReason);
                return clearingFile == null ? null : LayOutClearing(clearingFile, sourceFileName);
            }
            catch (Exception)
            {
                // Also catches the InvalidOperationException from PageComposer when a document
                // would exceed MaxPages.
                fallbackReason = ReasonRenderError;
                return null;
            }
        }

        /// <summary>
        /// Lays out and serializes every readable part's PDF in one go.
        /// </summary>
        public static IList<ReadablePart> TryBuildPdfParts(string sourceFileName, byte[] payload, out ReplyContentKind kind, out string fallbackReason)
        {
            // `kind` and the reason pass straight through. Layout failures are already reported
            // there.
            IList<ReadablePart> parts = TryLayoutParts(sourceFileName, payload, out kind, out fallbackReason);
            if (parts == null)
            {
                return null;
            }

            try
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    // A failure on any part discards them all. A list with only some PDFs set is
                    // never returned.
                    parts[i].Pdf = PdfDocumentWriter.Write(parts[i].Document);
                }

                return parts;
            }
            catch (Exception)
            {
                fallbackReason = ReasonRenderError;
                return null;
            }
        }

        private static IList<ReadablePart> LayOutKb(KbFile file, string sourceFileName)
        {
            IList<EmployerGroup<KbCase>> groups = EmployerPartition.Split(file);
            List<ReadablePart> parts = new List<ReadablePart>();
            for (int i = 0; i < groups.Count; i++)
            {
                EmployerGroup<KbCase> group = groups[i];
                // The same label becomes the document footer's employer line and
                // ReadablePart.Label.
                string label = EmployerLabel(group.IsUnassigned, group.CarrierCode, group.Bknr);
                LayoutDocument document = KbDocumentBuilder.Build(group.Cases, sourceFileName, label, group.IsUnassigned);
                parts.Add(new ReadablePart(group.Key, group.Cases.Count, label, document));
            }

            return parts;
        }

        private static IList<ReadablePart> LayOutClearing(ClearingFile file, string sourceFileName)
        {
            IList<EmployerGroup<ClearingCase>> groups = EmployerPartition.Split(file);
            List<ReadablePart> parts = new List<ReadablePart>();
            for (int i = 0; i < groups.Count; i++)
            {
                EmployerGroup<ClearingCase> group = groups[i];
                string label = EmployerLabel(group.IsUnassigned, group.CarrierCode, group.Bknr);
                LayoutDocument document = ClearingDocumentBuilder.Build(group.Cases, sourceFileName, label, group.IsUnassigned);
                parts.Add(new ReadablePart(group.Key, group.Cases.Count, label, document));
            }

            return parts;
        }

        /// <summary>Document label: "Beitragskonto &lt;BKNr&gt; · &lt;carrier name&gt; (&lt;carrier code&gt;)".</summary>
        private static string EmployerLabel(bool isUnassigned, string carrierCode, string bknr)
        {
            if (isUnassigned)
            {
                return ReadablePart.UnassignedLabel;
            }

            // For example, "Beitragskonto 1234567 · <carrier name> (11)", using
            // GermanFormat.WithCode for the carrier part.
            return "Beitragskonto " + bknr + " · " + GermanFormat.WithCode(SocialInsuranceCodes.CarrierName(carrierCode), carrierCode);
        }
    }
}
