/*
 * Detects whether a payload is text, picks its encoding from a byte-order mark, and rewrites
 * printer page-break marker lines into form feeds. NormalizePayload chains these steps. It leaves
 * binary, empty or unchanged payloads as they are and re-encodes only when a marker was actually
 * replaced. PrintReadyPdfFormatter uses the same detection and NormalizeText, so the PDF and the
 * normalized bytes break pages alike.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace BrataDex.Commands
{
    internal static class PrinterPageBreakFormatter
    {
        /// <summary>
        /// Matches a line whose first non-blank characters are three asterisks, together with its
        /// line break if there is one. [^\S\r\n] is horizontal whitespace only, so a match never
        /// starts on a previous line.
        /// </summary>
        private static readonly Regex PrinterPageBreakMarkerRegex = new Regex(
            @"(?m)^[^\S\r\n]*\*\*\*[^\r\n]*(\r?\n)?",
            RegexOptions.CultureInvariant);

        public static byte[] NormalizePayload(byte[] payload)
        {
            bool transformed;
            bool isLikelyText;
            return NormalizePayload(payload, out transformed, out isLikelyText);
        }

        public static byte[] NormalizePayload(byte[] payload, out bool transformed, out bool isLikelyText)
        {
            transformed = false;
            isLikelyText = false;
            // Null gives an empty array with both flags false, while an empty array counts as
            // text.
            if (payload == null)
            {
                return new byte[0];
            }
            if (payload.Length == 0)
            {
                isLikelyText = true;
                return payload;
            }
            if (!IsLikelyTextPayload(payload))
            {
                return payload;
            }

            isLikelyText = true;
            int preambleLength;
            Encoding encoding = DetectEncoding(payload, out preambleLength);
            if (payload.Length <= preambleLength)
            {
                return payload;
            }

            string input = encoding.GetString(payload, preambleLength, payload.Length - preambleLength);
            string normalized = NormalizeText(input);
            // When nothing changed, the original array comes back and transformed stays false.
            if (string.Equals(input, normalized, StringComparison.Ordinal))
            {
                return payload;
            }

            transformed = true;
            byte[] normalizedBody = encoding.GetBytes(normalized);
            if (preambleLength <= 0)
            {
                return normalizedBody;
            }

            // GetBytes never writes a preamble, so the original byte-order mark is copied back in
            // front of the re-encoded body.
            byte[] merged = new byte[preambleLength + normalizedBody.Length];
            Buffer.BlockCopy(payload, 0, merged, 0, preambleLength);
            Buffer.BlockCopy(normalizedBody, 0, merged, preambleLength, normalizedBody.Length);
            return merged;
        }

        public static string NormalizeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            return PrinterPageBreakMarkerRegex.Replace(text, delegate(Match match)
            {
                // A marker on the very first line is removed outright, so no empty page precedes
                // the text. Every later marker becomes one form feed, and its line break goes with
                // it.
                return match != null && match.Index == 0 ? string.Empty : "\f";
            });
        }

        public static bool IsLikelyTextPayload(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return true;
            }

            // UTF-16 text has a zero byte beside every ASCII character, so its byte-order mark
            // alone marks it as text.
            int preambleLength;
            // Encoding.BigEndianUnicode is also a UnicodeEncoding, so both UTF-16 marks qualify.
            if (DetectEncoding(payload, out preambleLength) is UnicodeEncoding)
            {
                return true;
            }

            // Only the first 4096 bytes are sampled. Any zero byte means binary, and control bytes
            // other than tab, LF, form feed and CR may make up at most a twentieth of the sample,
            // e.g. 204 of 4096.
            int sampleLength = payload.Length > 4096 ? 4096 : payload.Length;
            int suspicious = 0;
            for (int i = 0; i < sampleLength; i++)
            {
                byte b = payload[i];
                if (b == 0)
                {
                    return false;
                }
                if (b < 32 && b != 9 && b != 10 && b != 12 && b != 13)
                {
                    suspicious++;
                }
            }

            return suspicious <= sampleLength / 20;
        }

        public static Encoding DetectEncoding(byte[] payload, out int preambleLength)
        {
            // The UTF-8 mark is checked first. Without any mark, the platform default encoding is
            // used and preambleLength is 0.
            if (payload != null && payload.Length >= 3 &&
                payload[0] == 0xEF && payload[1] == 0xBB && payload[2] == 0xBF)
            {
                preambleLength = 3;
                return new UTF8Encoding(true);
            }
            if (payload != null && payload.Length >= 2 &&
                payload[0] == 0xFF && payload[1] == 0xFE)
            {
                preambleLength = 2;
                return Encoding.Unicode;
            }
            if (payload != null && payload.Length >= 2 &&
                payload[0] == 0xFE && payload[1] == 0xFF)
            {
                preambleLength = 2;
                return Encoding.BigEndianUnicode;
            }

            preambleLength = 0;
            return Encoding.Default;
        }
    }
}
