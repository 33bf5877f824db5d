/*
 * Writes a plain-text record of a service answer for a command, as key=value lines followed by a
 * message section. It sits beside the archived request file when there is one, or otherwise in a
 * "sent-files" folder under the output directory with a timestamped name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BrataDex.Logging;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Commands
{
    /// <summary>
    /// Write is the only public member. It picks the target directory and file name, and then hands
    /// the content to UniqueFileWriter.
    /// </summary>
    internal static class SentAnswerArchive
    {
        private const string SentFilesDirectoryName = "sent-files";
        private const string AnswerSuffix = ".answer.txt";
        private const string MessageMarker = "--- message ---";

        /// <summary>
        /// Writes the answer document next to the archived file it answers and returns the path,
        /// or an empty string when there is no result or no target directory.
        /// </summary>
        public static string Write(
            string commandName,
            string requestFilePath,
            string archivedFilePath,
            string outputDirectory,
            string exitCode,
            ServiceResult result,
            Logger logger)
        {
            if (result == null)
            {
                return string.Empty;
            }

            string directory;
            string targetName;
            // Uses the archived file's directory and name. For example,
            // "out/sent-files/order-1.xml" gives "order-1.answer.txt" in "out/sent-files".
            if (!string.IsNullOrEmpty(archivedFilePath))
            {
                directory = Path.GetDirectoryName(archivedFilePath);
                targetName = Path.GetFileNameWithoutExtension(archivedFilePath) + AnswerSuffix;
            }
            else
            {
                // Without an archived file the answer goes to "sent-files" under the output
                // directory, or under the current directory when the output directory is empty.
                directory = Path.Combine(
                    string.IsNullOrEmpty(outputDirectory) ? Environment.CurrentDirectory : outputDirectory,
                    SentFilesDirectoryName);
                targetName = BuildFallbackName(requestFilePath);
            }

            // A bare archived file name with no directory part gives an empty directory here, and
            // nothing is written.
            if (string.IsNullOrEmpty(directory))
            {
                return string.Empty;
            }

            // The directory is created before writing, and CreateDirectory does nothing when it
            // already exists.
            Directory.CreateDirectory(directory);
            byte[] utf8NoBom = new UTF8Encoding(true).GetBytes(BuildContent(commandName, requestFilePath,
                archivedFilePath, exitCode, result));
            // The content goes to the chosen directory and name, and whatever path
            // UniqueFileWriter returns becomes the result.
            string written = UniqueFileWriter.Write(directory, targetName, utf8NoBom);

            if (logger != null)
            {
                logger.Info("event=torvoza-answer-archived command=" + commandName + " file=" + written + ".");
            }

            return written;
        }

        /// <summary>
        /// Produces fixed key=value lines with null values written as empty, then a blank line, the
        /// message marker and the raw message. The message comes last so that multi-line text
        /// cannot be confused with the keys.
        /// </summary>
        private static string BuildContent(string commandName, string requestFilePath, string archivedFilePath,
            string exitCode, ServiceResult result)
        {
            StringBuilder builder = new StringBuilder();
            // The timestamp uses the UTC clock and the invariant culture, so it does not depend on
            // the machine's locale.
            builder.Append("timestampUtc=")
                   .Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                   .Append(Environment.NewLine);
            builder.Append("command=").Append(commandName ?? string.Empty).Append(Environment.NewLine);
            builder.Append("requestFile=").Append(requestFilePath ?? string.Empty).Append(Environment.NewLine);
            builder.Append("archivedFile=").Append(archivedFilePath ?? string.Empty).Append(Environment.NewLine);
            builder.Append("status=").Append(result.Status ?? string.Empty).Append(Environment.NewLine);
            builder.Append("statusCategory=")
                .Append(FailureCategories.ToToken(result.StatusInfo.Category)).Append(Environment.NewLine);
            builder.Append("localOutcome=").Append(result.LocalOutcomeToken ?? string.Empty)
                .Append(Environment.NewLine);
            builder.Append("protokollnummer=").Append(result.ProtocolNumber ?? string.Empty).Append(Environment.NewLine);
            builder.Append("exitCode=").Append(exitCode ?? string.Empty).Append(Environment.NewLine);
            builder.Append("specDescription=").Append(result.StatusInfo.SpecDescription ?? string.Empty)
                .Append(Environment.NewLine);
            builder.Append(Environment.NewLine);
            builder.Append(MessageMarker).Append(Environment.NewLine);
            builder.Append(result.Message ?? string.Empty).Append(Environment.NewLine);
            return builder.ToString();
        }

        /// <summary>
        /// Uses the request file name without its extension, or "request" when there is none, then
        /// appends the local clock as yyyyMMdd-HHmmss and the answer suffix. For example,
        /// "order.xml" becomes "order-&lt;date&gt;-&lt;time&gt;.answer.txt".
        /// </summary>
        private static string BuildFallbackName(string requestFilePath)
        {
            string baseName = string.IsNullOrEmpty(requestFilePath)
                ? "request"
                : Path.GetFileNameWithoutExtension(requestFilePath);
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = "request";
            }

            return baseName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + AnswerSuffix;
        }
    }
}
