using System;
using System.IO;
using System.Text;

namespace BrataDex.Logging
{
    /// <summary>
    /// Schreibzugriff auf Protokolle, die von mehreren Prozessen
    /// gleichzeitig geführt werden.
    /// </summary>
    internal static class AppendOnlyFile
    {
        /// <summary>
        /// Hängt eine Zeile hinten an. BOM-frei und als UTF-8.
        /// </summary>
        public static void AppendLine(string filePath, string line, bool flushToDisk)
        {
            // The line break is part of the same byte buffer, so each line goes out in a single
            // Write call.
            byte[] bytes = new UTF8Encoding(false).GetBytes((line ?? string.Empty) + Environment.NewLine);

            using (FileStream stream = new FileStream(
                filePath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite))
            {
                stream.Write(bytes, 0, bytes.Length);

                if (flushToDisk)
                {
                    // Flush(true) also pushes the operating system's buffers to disk, not only the
                    // stream's.
                    stream.Flush(true);
                }
            }
        }
    }
}
