using System.Collections.Generic;
using System.Text;

namespace BrataDex.Rendering
{
    /// <summary>
    /// Reading fixed-width record files (KB files): decoding, splitting into records and cutting fields by
    /// 1-based position. Positions are character positions, so the decoding must keep one byte one character.
    /// </summary>
    internal static class FixedWidthText
    {
        // ISO-8859-1: every byte is exactly one character, whatever the machine's default encoding is
        // (Encoding.Default is UTF-8 under Mono and would shift every later field after a non-ASCII byte).
        private const int Latin1CodePage = 28591;

        /// <summary>
        /// The payload's encoding: UTF-8 after a UTF-8 byte order mark (<paramref name="bomLength"/> 3),
        /// otherwise ISO-8859-1 so that byte positions stay character positions.
        /// </summary>
        public static Encoding ResolveEncoding(byte[] payload, out int bomLength)
        {
            if (payload != null && payload.Length >= 3 && payload[0] == 0xEF && payload[1] == 0xBB && payload[2] == 0xBF)
            {
                bomLength = 3;
                return new UTF8Encoding(false, false);
            }

            bomLength = 0;
            return Encoding.GetEncoding(Latin1CodePage);
        }

        /// <summary>
        /// Splits on CRLF, LF or CR and drops empty lines (including the one after the final line break)
        /// and a trailing end-of-file mark (0x1A), so that no record of type "" ever reaches the parser.
        /// </summary>
        public static IList<string> SplitRecords(string text)
        {
            List<string> records = new List<string>();
            string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index].TrimEnd('\x1A');
                if (line.Length > 0)
                {
                    records.Add(line);
                }
            }

            return records;
        }

        /// <summary>
        /// The field at 1-based <paramref name="position"/>, untrimmed. A record shorter than the field gives
        /// the part that exists, or the empty string; it never throws.
        /// </summary>
        public static string Field(string record, int position, int length)
        {
            if (record == null || position < 1 || length <= 0 || position > record.Length)
            {
                return string.Empty;
            }

            int start = position - 1;
            return record.Substring(start, System.Math.Min(length, record.Length - start));
        }

        public static string TrimmedField(string record, int position, int length)
        {
            return Field(record, position, length).Trim();
        }

        /// <summary>
        /// Whether the first record is a file header in front of the datasets: any non-empty record that is
        /// none of the dataset record types (lead "00", data "KB", closing "99"). Records of those types are
        /// never skipped, so a dataset can never lose its first record.
        /// </summary>
        public static bool IsFileHeader(string record)
        {
            string type = Field(record, 1, 2);
            if (type.Length == 0)
            {
                return false;
            }

            return type != "00" && type != "KB" && type != "99";
        }
    }
}
