/*
 * Picks, from a list of reply entries, the one whose file name carries the correlation protocol
 * number, and prefers files whose name starts with mdb_ or mbd_. Matching compares digits only:
 * the protocol's digits must equal one whole digit run in the file name. A protocol with no digits
 * falls back to a case-insensitive substring search. Entries whose protocol number is in the
 * consumed set are skipped, so the same reply is not matched again.
 */
using BrataDex.Soap;
using System.Collections.Generic;
using System.IO;

namespace BrataDex.Commands
{
    internal static class ReplyMatcher
    {
        /// <summary>
        /// Returns the first priority match in list order at once; otherwise it returns the first
        /// other match if allowNonPriorityFallback is true, else null. A null consumed set skips
        /// nothing. Example: entries b_123.xml then mdb_123.pdf for protocol 123 give mdb_123.pdf;
        /// with only b_123.xml and the fallback off, the result is null.
        /// </summary>
        public static RuecksendungInfo FindMatchingReply(IList<RuecksendungInfo> entries, string correlationProtocol, ISet<string> consumedReplyProtocols, bool allowNonPriorityFallback)
        {
            if (entries == null || string.IsNullOrEmpty(correlationProtocol))
            {
                return null;
            }

            RuecksendungInfo fallback = null;
            for (int i = 0; i < entries.Count; i++)
            {
                RuecksendungInfo candidate = entries[i];
                if (candidate == null
                    || string.IsNullOrEmpty(candidate.ProtocolNumber)
                    || string.IsNullOrEmpty(candidate.FileName)
                    || (consumedReplyProtocols != null && consumedReplyProtocols.Contains(candidate.ProtocolNumber))
                    || !ContainsProtocolToken(candidate.FileName, correlationProtocol))
                {
                    continue;
                }

                if (IsMeldebestaetigungPriorityFile(candidate.FileName))
                {
                    return candidate;
                }

                // Only the first non-priority match is kept, but the loop goes on because a
                // priority file may still follow.
                if (allowNonPriorityFallback && fallback == null)
                {
                    fallback = candidate;
                }
            }

            return fallback;
        }

        public static bool IsMeldebestaetigungPriorityFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            // Strips any directory part so the prefix is tested on the bare name; for example
            // out/mdb_1.xml matches.
            string name = Path.GetFileName(fileName);
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.StartsWith("mdb_", System.StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("mbd_", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: protocol AB-0123 gives the digits 0123, so r_0123_x.xml matches but r_10123.xml
        /// does not, because its digit run 10123 is five long; leading zeros must match too.
        /// </summary>
        public static bool ContainsProtocolToken(string fileName, string protocol)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(protocol))
            {
                return false;
            }

            string digits = ExtractDigits(protocol);
            if (!string.IsNullOrEmpty(digits))
            {
                int index = 0;
                while (index < fileName.Length)
                {
                    if (!char.IsDigit(fileName[index]))
                    {
                        index++;
                        continue;
                    }

                    int start = index;
                    while (index < fileName.Length && char.IsDigit(fileName[index]))
                    {
                        index++;
                    }

                    // Requiring equal length stops a protocol from being found inside a longer
                    // number.
                    if (index - start == digits.Length
                        && string.CompareOrdinal(fileName, start, digits, 0, digits.Length) == 0)
                    {
                        return true;
                    }
                }

                return false;
            }

            // Reached only when the protocol contains no digit at all.
            return fileName.IndexOf(protocol, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keeps every character that char.IsDigit accepts, in order, which includes non-ASCII
        /// decimal digits; null or empty input gives an empty string.
        /// </summary>
        public static string ExtractDigits(string value)
        {
            System.Text.StringBuilder digits = new System.Text.StringBuilder();
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsDigit(value[i]))
                {
                    digits.Append(value[i]);
                }
            }

            return digits.ToString();
        }
    }
}
