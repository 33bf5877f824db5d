using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrataDex.Logging;

namespace BrataDex.Diagnostics
{
    // The result file's sidecar: the list of fetched files, one path per line, written as UTF-8 with a byte order
    // mark so that paths with umlauts survive.
    internal static class ReceivedFileListFile
    {
        private const string Suffix = ".drucken";

        public static string PathFor(string resultFilePath)
        {
            return string.IsNullOrEmpty(resultFilePath) ? string.Empty : resultFilePath + Suffix;
        }

        public static void Write(string resultFilePath, IList<string> filePaths, Logger logger)
        {
            // No result path means no list file is written at all.
            if (string.IsNullOrEmpty(resultFilePath))
            {
                return;
            }

            string listPath = PathFor(resultFilePath);

            try
            {
                StringBuilder content = new StringBuilder();
                int index;

                for (index = 0; filePaths != null && index < filePaths.Count; index++)
                {
                    if (!string.IsNullOrEmpty(filePaths[index]))
                    {
                        content.Append(filePaths[index]);
                        content.Append("\r\n");
                    }
                }

                // Nothing to list, or every entry was null or empty: no empty list file is created,
                // and a list from an earlier run is removed so it is not read as this run's.
                if (content.Length == 0)
                {
                    if (File.Exists(listPath))
                    {
                        File.Delete(listPath);
                    }
                    return;
                }

                string directory = Path.GetDirectoryName(listPath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                UTF8Encoding encoding = new UTF8Encoding(true);
                byte[] bytes = encoding.GetBytes(content.ToString());
                // GetBytes leaves the byte order mark out, so it is written first.
                byte[] preamble = encoding.GetPreamble();

                using (FileStream stream = new FileStream(listPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(preamble, 0, preamble.Length);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }

                if (logger != null)
                {
                    // fileCount is the count passed in, including any empty entries that were
                    // skipped.
                    logger.Info("event=print-list-written file=" + listPath + " fileCount=" + filePaths.Count.ToString() + ".");
                }
            }
            catch (Exception failure)
            {
                if (logger != null)
                {
                    logger.Error("event=print-list-failed file=" + listPath + ".", failure);
                }
            }
        }

        /// <summary>
        /// An absent list gives an empty list and a missing count of 0. Lines are trimmed and blank
        /// ones skipped, so surrounding whitespace in a path is lost.
        /// </summary>
        public static IList<string> Read(string resultFilePath, out int missingFileCount)
        {
            List<string> filePaths = new List<string>();
            missingFileCount = 0;
            string listPath = PathFor(resultFilePath);

            if (string.IsNullOrEmpty(listPath) || !File.Exists(listPath))
            {
                return filePaths;
            }

            foreach (string rawLine in File.ReadAllLines(listPath, Encoding.UTF8))
            {
                string line = rawLine.Trim();

                if (line.Length == 0)
                {
                    continue;
                }

                // A listed file that no longer exists is counted, not returned.
                if (File.Exists(line))
                {
                    filePaths.Add(line);
                }
                else
                {
                    missingFileCount++;
                }
            }

            return filePaths;
        }
    }
}
