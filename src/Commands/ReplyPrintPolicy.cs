/*
 * Decides whether a reply file is printed: any non-empty name is printable unless its file-name
 * part starts with mitteilung_, compared case-insensitively. If Path.GetFileName throws
 * ArgumentException for the path, the whole input is treated as the name instead.
 */
using System.IO;

namespace BrataDex.Commands
{
    internal static class ReplyPrintPolicy
    {
        private const string NoticeFileNamePrefix = "mitteilung_";

        public static bool IsPrintableReplyFile(string fileNameOrPath)
        {
            if (string.IsNullOrEmpty(fileNameOrPath))
            {
                return false;
            }

            string fileName;
            try
            {
                fileName = Path.GetFileName(fileNameOrPath);
            }
            catch (System.ArgumentException)
            {
                fileName = fileNameOrPath;
            }

            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            return !fileName.StartsWith(NoticeFileNamePrefix, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
