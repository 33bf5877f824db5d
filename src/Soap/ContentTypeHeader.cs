/*
 * Parses parameters out of Content-Type style header values and decodes byte bodies into text
 * using a named charset. GetParameter walks the value segment by segment between semicolons that
 * lie outside double quotes, so quoted values such as a boundary may contain semicolons.
 * DecodeText falls back to UTF-8 and drops a leading byte order mark.
 */
using System;
using System.Text;

namespace BrataDex.Soap
{
    internal static class ContentTypeHeader
    {
        /// <summary>
        /// Searching starts after the first unquoted semicolon, so the media type itself is never
        /// matched. Example: for multipart/related; type="application/xop+xml"; boundary="uuid:ab"
        /// and the name boundary, the type segment is skipped and uuid:ab is returned without
        /// quotes. Names compare case-insensitively, the first match wins, and a missing parameter
        /// yields an empty string.
        /// </summary>
        public static string GetParameter(string headerValue, string name)
        {
            if (string.IsNullOrEmpty(headerValue) || string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            int start = IndexOfUnquoted(headerValue, ';', 0);
            while (start >= 0)
            {
                int end = IndexOfUnquoted(headerValue, ';', start + 1);
                string segment = end < 0 ? headerValue.Substring(start + 1) : headerValue.Substring(start + 1, end - start - 1);

                // A segment without '=', or one that starts with '=', is skipped rather than
                // treated as an error.
                int separator = segment.IndexOf('=');
                if (separator > 0 && string.Equals(segment.Substring(0, separator).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return Unquote(segment.Substring(separator + 1).Trim());
                }

                start = end;
            }

            return string.Empty;
        }

        /// <summary>
        /// An unknown charset name makes GetEncoding throw ArgumentException, which is absorbed by
        /// keeping UTF-8.
        /// </summary>
        public static string DecodeText(byte[] body, string charset)
        {
            Encoding encoding = Encoding.UTF8;
            if (body == null || body.Length == 0)
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(charset))
            {
                try
                {
                    encoding = Encoding.GetEncoding(charset);
                }
                catch (ArgumentException)
                {
                    encoding = Encoding.UTF8;
                }
            }

            string text = encoding.GetString(body);
            // A byte order mark decodes to U+FEFF at the start of the text; removing it leaves the
            // text starting at its first real character.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }

            return text;
        }

        /// <summary>
        /// Strips one pair of surrounding angle brackets after trimming, so &lt;rootpart&gt;
        /// becomes rootpart. Null gives an empty string, and a lone &lt; is left as it is.
        /// </summary>
        public static string TrimAngleBrackets(string value)
        {
            string result = value == null ? string.Empty : value.Trim();
            if (result.Length > 1 && result[0] == '<' && result[result.Length - 1] == '>')
            {
                return result.Substring(1, result.Length - 2);
            }

            return result;
        }

        /// <summary>
        /// Every double quote flips the quoted state, so a separator between an opening and a
        /// closing quote is ignored. The result is -1 when none is found from startIndex on.
        /// </summary>
        private static int IndexOfUnquoted(string value, char wanted, int startIndex)
        {
            bool inQuotes = false;
            for (int i = startIndex; i < value.Length; i++)
            {
                if (value[i] == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (!inQuotes && value[i] == wanted)
                {
                    return i;
                }
            }

            return -1;
        }

        private static string Unquote(string value)
        {
            if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"')
            {
                return value.Substring(1, value.Length - 2);
            }

            return value;
        }
    }
}
