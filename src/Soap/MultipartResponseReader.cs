/*
 * Turns the raw bytes and Content-Type of an HTTP response into a RawSoapResponse: a SOAP envelope
 * string plus the remaining MIME parts as attachments. TryPopulate reads the boundary from the
 * Content-Type. Without a boundary, the whole body is decoded as the envelope. With one,
 * SplitMimeParts walks from delimiter to delimiter, cutting out header text and body bytes and
 * undoing base64 transfer encoding. FindRootPartIndex then picks the envelope part, and every
 * other part becomes an attachment. Framing and decoding problems found during the split come back
 * through ParseError and a false return.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BrataDex.Soap
{
    /// <summary>
    /// Parses an TORVOZA MTOM (multipart/related) response into the SOAP envelope part and its
    /// attachment parts using real mime-part boundaries.
    /// </summary>
    internal static class MultipartResponseReader
    {
        /// <summary>
        /// Returns true once EnvelopeXml is set. The split error is checked before the empty-list
        /// case, so a split that fails after reading some parts still returns false, and in that
        /// case no attachments are added.
        /// </summary>
        public static bool TryPopulate(RawSoapResponse response, byte[] data, string contentType)
        {
            var boundary = ContentTypeHeader.GetParameter(contentType, "boundary");
            if (string.IsNullOrEmpty(boundary))
            {
                // Not a multipart/related payload: treat the whole body as the SOAP envelope.
                response.EnvelopeXml = ContentTypeHeader.DecodeText(data, ContentTypeHeader.GetParameter(contentType, "charset"));
                return true;
            }

            string parseError;
            var parts = SplitMimeParts(data, boundary, out parseError);
            if (!string.IsNullOrEmpty(parseError))
            {
                response.ParseError = parseError;
                return false;
            }

            if (parts.Count == 0)
            {
                response.ParseError = "The multipart response contained no MIME part.";
                return false;
            }

            // parts is non-empty here, so the fallback index 0 from FindRootPartIndex always
            // points at a real part.
            var rootIndex = FindRootPartIndex(parts, ContentTypeHeader.GetParameter(contentType, "start"));
            var root = parts[rootIndex];
            // The envelope charset comes from the root part's own Content-Type header, not from
            // the outer one.
            response.EnvelopeXml = ContentTypeHeader.DecodeText(root.Body, ContentTypeHeader.GetParameter(GetHeader(root, "content-type"), "charset"));

            for (var i = 0; i < parts.Count; i++)
            {
                if (i == rootIndex)
                {
                    continue;
                }

                response.Attachments.Add(parts[i]);
            }

            return true;
        }

        /// <summary>
        /// Chooses the envelope part in three steps. First, a part whose Content-ID equals the
        /// start parameter, compared case-sensitively after stripping angle brackets on both sides,
        /// so "&lt;root&gt;" matches "root". Otherwise, the first part whose Content-Type contains
        /// "xml" in any case, such as application/xop+xml. Otherwise, the first part.
        /// </summary>
        private static int FindRootPartIndex(IList<MimePart> parts, string startParameter)
        {
            var startId = ContentTypeHeader.TrimAngleBrackets(startParameter);
            if (!string.IsNullOrEmpty(startId))
            {
                for (var i = 0; i < parts.Count; i++)
                {
                    if (string.Equals(ContentTypeHeader.TrimAngleBrackets(GetHeader(parts[i], "content-id")), startId, StringComparison.Ordinal))
                    {
                        return i;
                    }
                }
            }

            for (var i = 0; i < parts.Count; i++)
            {
                if (GetHeader(parts[i], "content-type").IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// PopulateHeaders stores header names in lowercase, so callers pass lowercase names. A
        /// null part, a missing header or a null value all give an empty string, which lets callers
        /// use IndexOf on the result directly.
        /// </summary>
        private static string GetHeader(MimePart part, string name)
        {
            string value;
            return part != null && part.Headers.TryGetValue(name, out value) ? value ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Returns the parts read before any error; error stays empty on success. Example: for
        /// "--b\r\nContent-Type: x\r\n\r\nABC\r\n--b--", the first delimiter is at 0 and the cursor
        /// skips the CRLF to 5. The next delimiter is at 29, and the blank line is found at 20 with
        /// length 4. The header text is therefore "Content-Type: x", and the body starts at 24 and
        /// runs 29 - 24 - 2 = 3 bytes, "ABC". The next pass sees "--" after the delimiter at 29 and
        /// stops.
        /// </summary>
        private static IList<MimePart> SplitMimeParts(byte[] data, string boundary, out string error)
        {
            var parts = new List<MimePart>();
            // ISO-8859-1 is a 1:1 byte mapping, so all text positions below are also
            // valid byte indices into the payload.
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(data);
            var delimiter = "--" + boundary;
            var position = 0;
            error = string.Empty;

            while (true)
            {
                // The search restarts at the delimiter that ended the previous part, so each
                // delimiter both closes one part and opens the next.
                var delimiterIndex = IndexOfDelimiter(text, delimiter, position);
                if (delimiterIndex < 0)
                {
                    // Running out of delimiters after parts were read is not an error here; with
                    // none read, no usable delimiter was present.
                    if (parts.Count == 0)
                    {
                        error = "The multipart response contained no boundary delimiter.";
                    }

                    break;
                }

                var cursor = delimiterIndex + delimiter.Length;
                if (StartsWithAt(text, cursor, "--"))
                {
                    break; // closing boundary reached
                }

                if (StartsWithAt(text, cursor, "\r\n"))
                {
                    cursor += 2;
                }
                else if (StartsWithAt(text, cursor, "\n"))
                {
                    cursor += 1;
                }

                // A part is accepted only once the following delimiter is found; a section cut off
                // before it yields an error and is dropped.
                var nextBoundaryIndex = IndexOfDelimiter(text, delimiter, cursor);
                if (nextBoundaryIndex < 0)
                {
                    error = "The multipart response ended without a closing boundary; the last part is incomplete.";
                    break;
                }

                int headerSeparatorLength;
                var headerEnd = FindHeaderEnd(text, cursor, nextBoundaryIndex, out headerSeparatorLength);
                if (headerEnd < 0)
                {
                    error = "A multipart section had no header terminator.";
                    break;
                }

                var headerText = text.Substring(cursor, headerEnd - cursor);
                var bodyStart = headerEnd + headerSeparatorLength;
                var bodyLength = nextBoundaryIndex - bodyStart;

                // The CRLF preceding the boundary belongs to the delimiter, not to the body.
                if (bodyLength >= 2 && text[nextBoundaryIndex - 1] == '\n' && text[nextBoundaryIndex - 2] == '\r')
                {
                    bodyLength -= 2;
                }
                else if (bodyLength >= 1 && text[nextBoundaryIndex - 1] == '\n')
                {
                    bodyLength -= 1;
                }

                if (bodyLength < 0)
                {
                    bodyLength = 0;
                }

                var part = new MimePart();
                PopulateHeaders(part, headerText);
                part.Body = new byte[bodyLength];
                if (bodyLength > 0)
                {
                    // Copying from data rather than from the decoded text keeps binary bodies
                    // byte-exact.
                    Buffer.BlockCopy(data, bodyStart, part.Body, 0, bodyLength);
                }

                string transferError;
                // An unsupported or malformed transfer encoding stops the whole split, and the
                // failing part is not added.
                if (!TryDecodeTransferEncoding(part, out transferError))
                {
                    error = transferError;
                    break;
                }

                parts.Add(part);
                position = nextBoundaryIndex;
            }

            return parts;
        }

        /// <summary>
        /// Counts a match only at the very start or directly after a line feed, so the boundary
        /// string appearing inside a body line is skipped and the search resumes after it. Returns
        /// -1 when no line-start match remains.
        /// </summary>
        private static int IndexOfDelimiter(string text, string delimiter, int searchStart)
        {
            var start = searchStart < 0 ? 0 : searchStart;
            while (start < text.Length)
            {
                var index = text.IndexOf(delimiter, start, StringComparison.Ordinal);
                if (index < 0)
                {
                    return -1;
                }

                if (index == 0 || text[index - 1] == '\n')
                {
                    return index;
                }

                start = index + delimiter.Length;
            }

            return -1;
        }

        /// <summary>
        /// Returns where the header block ends and, in separatorLength, how long the blank line is.
        /// The result is 2 or 1 when the part opens with an empty line and has no headers.
        /// Otherwise it is 4 for CRLF CRLF or 2 for LF LF found before limit. The checks against
        /// limit keep the search inside the current part. -1 means no terminator was found.
        /// </summary>
        private static int FindHeaderEnd(string text, int start, int limit, out int separatorLength)
        {
            if (StartsWithAt(text, start, "\r\n"))
            {
                separatorLength = 2;
                return start;
            }

            if (StartsWithAt(text, start, "\n"))
            {
                separatorLength = 1;
                return start;
            }

            for (var i = start; i < limit; i++)
            {
                if (i + 4 <= limit && text[i] == '\r' && text[i + 1] == '\n' && text[i + 2] == '\r' && text[i + 3] == '\n')
                {
                    separatorLength = 4;
                    return i;
                }

                if (i + 2 <= limit && text[i] == '\n' && text[i + 1] == '\n')
                {
                    separatorLength = 2;
                    return i;
                }
            }

            separatorLength = 0;
            return -1;
        }

        /// <summary>
        /// Out-of-range indexes return false instead of throwing, so callers can probe near the end
        /// of the text.
        /// </summary>
        private static bool StartsWithAt(string text, int index, string value)
        {
            if (index < 0 || index + value.Length > text.Length)
            {
                return false;
            }

            return string.CompareOrdinal(text, index, value, 0, value.Length) == 0;
        }

        /// <summary>
        /// A missing or empty header, or the identity encodings 7bit, 8bit and binary, leave the
        /// body unchanged. base64 replaces the body with the decoded bytes. Anything else, such as
        /// quoted-printable, is an error.
        /// </summary>
        private static bool TryDecodeTransferEncoding(MimePart part, out string error)
        {
            error = string.Empty;

            string encoding;
            if (!part.Headers.TryGetValue("content-transfer-encoding", out encoding) || string.IsNullOrEmpty(encoding))
            {
                return true;
            }

            encoding = encoding.Trim();
            if (string.Equals(encoding, "7bit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(encoding, "8bit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(encoding, "binary", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(encoding, "base64", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // MIME base64 bodies are ASCII and may include line breaks, which
                    // Convert.FromBase64String tolerates.
                    part.Body = Convert.FromBase64String(Encoding.GetEncoding("ISO-8859-1").GetString(part.Body));
                    return true;
                }
                catch (FormatException)
                {
                    error = "A multipart section declared base64 but its content is not valid base64.";
                    return false;
                }
            }

            error = "A multipart section used an unsupported Content-Transfer-Encoding (" + encoding + ").";
            return false;
        }

        /// <summary>
        /// Splits on CRLF or LF and keeps lines of the form name: value, ignoring lines with no
        /// colon or a colon in the first column. Names are trimmed and lowercased, values are
        /// trimmed, and a repeated header keeps its last value.
        /// </summary>
        private static void PopulateHeaders(MimePart part, string headerText)
        {
            var lines = headerText.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < lines.Length; i++)
            {
                var separator = lines[i].IndexOf(':');
                if (separator <= 0)
                {
                    continue;
                }

                var name = lines[i].Substring(0, separator).Trim().ToLowerInvariant();
                var value = lines[i].Substring(separator + 1).Trim();
                part.Headers[name] = value;
            }
        }
    }
}
