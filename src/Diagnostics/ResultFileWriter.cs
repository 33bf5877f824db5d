/*
 * Writes one run's verdict as a seven-line ASCII record of German key and value pairs, each line
 * ended by CRLF. Write derives the send stamp from the operation and report kind and always
 * replaces an existing file, while WriteFailure stamps Nein, uses the failure class and leaves
 * replacement to the caller. Both go through WriteRecord, which cleans every value with Sanitize,
 * takes a message built from the notification texts, and writes through a temp file that is then
 * moved into place. Refusals and errors are logged and warned on stderr; none of them escapes to
 * the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BrataDex.Logging;
using BrataDex.Notifications;
using BrataDex.Status;

namespace BrataDex.Diagnostics
{
    internal static class ResultFileWriter
    {
        // The longest message text written to the result file.
        private const int MessageLimit = 240;

        /// <summary>
        /// Each record holds these seven keys in this order, every one present even when its value
        /// is empty.
        /// </summary>
        private const string StampKey = "Sendestempel: ";
        private const string KindKey = "Klasse: ";
        private const string ExitKey = "Ausstiegscode: ";
        private const string ProtocolKey = "Protokollnummer: ";
        private const string RunKey = "Vorgangsnummer: ";
        private const string DialogKey = "Dialog: ";
        private const string MessageKey = "Meldungstext: ";

        public static void Write(
            string path,
            OperationKind operation,
            ReportKind kind,
            int exitCode,
            ErrorNotification notification,
            string protocolNumber,
            string correlationId,
            bool dialogShown,
            Logger logger)
        {
            // Passing true for replaceExisting means a verdict from Write overwrites any record
            // already at the path.
            WriteRecord(path, StampFor(operation, kind), SendStampDecision.KindToken(kind), exitCode, protocolNumber, correlationId, dialogShown, BuildMessage(notification), logger, true);
        }

        // The failure path has sent nothing, so the stamp is "Nein" and the class is that of a failure.
        public static void WriteFailure(string path, int exitCode, ErrorNotification notification, string correlationId, bool dialogShown, Logger logger, bool replaceExisting)
        {
            // The protocol number is left empty, because no send took place.
            WriteRecord(path, "Nein", SendStampDecision.KindToken(ReportKind.Failure), exitCode, string.Empty, correlationId, dialogShown, BuildMessage(notification), logger, replaceExisting);
        }

        private static string StampFor(OperationKind operation, ReportKind kind)
        {
            // Only a send can carry a stamp other than Nein; any other operation records Nein
            // whatever the report kind.
            if (operation != OperationKind.Send)
            {
                return "Nein";
            }

            return SendStampDecision.StampToken(kind);
        }

        private static void WriteRecord(
            string path,
            string stamp,
            string kindToken,
            int exitCode,
            string protocolNumber,
            string correlationId,
            bool dialogShown,
            string message,
            Logger logger,
            bool replaceExisting)
        {
            // An empty path means no result file: nothing is written and nothing is logged.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // The whole write is covered, so I/O failures end here as a log entry and a stderr
            // warning instead of an exception in the caller.
            try
            {
                StringBuilder builder = new StringBuilder();
                AppendLine(builder, StampKey, stamp);
                AppendLine(builder, KindKey, kindToken);
                AppendLine(builder, ExitKey, exitCode.ToString(CultureInfo.InvariantCulture));
                AppendLine(builder, ProtocolKey, protocolNumber);
                AppendLine(builder, RunKey, correlationId);
                AppendLine(builder, DialogKey, dialogShown ? "Ja" : "Nein");
                AppendLine(builder, MessageKey, message);

                // Occupation is decided at the moment of writing, not before it.
                if (!WriteAtomically(path, builder.ToString(), replaceExisting))
                {
                    if (logger != null)
                    {
                        logger.Error(
                            "event=result-file-occupied file=" + path
                            + " refusedStamp=" + stamp
                            + " refusedExitCode=" + exitCode.ToString(CultureInfo.InvariantCulture)
                            + " reason=another-run-owns-this-file.", null);
                    }

                    // The refusal is also shown on stderr, so it is visible without the log.
                    Console.Error.WriteLine("warning: the result file already exists and belongs to another run; this verdict was not written: " + path);
                    return;
                }

                if (logger != null)
                {
                    logger.Info(
                        "event=result-file-written file=" + path
                        + " sendestempel=" + stamp
                        + " klasse=" + kindToken
                        + " exitCode=" + exitCode.ToString(CultureInfo.InvariantCulture) + ".");
                }
            }
            catch (Exception exception)
            {
                if (logger != null)
                {
                    logger.Error("event=result-file-failed file=" + path + ".", exception);
                }

                // Writing to stderr can itself fail, and that must not turn a result-file failure
                // into an exception.
                try
                {
                    Console.Error.WriteLine("warning: the result file could not be written: " + exception.Message);
                }
                catch (Exception)
                {
                }
            }
        }

        // The write-to-temp + move keeps a reader from ever seeing a half-written file. False when the path is occupied
        // and the caller did not ask to replace it.
        private static bool WriteAtomically(string path, string content, bool replaceExisting)
        {
            // An existing file counts as occupied only when replacement was not asked for; a
            // verdict from Write is never refused.
            if (!replaceExisting && File.Exists(path))
            {
                return false;
            }

            string directory = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A temp file left by an earlier failed write is overwritten by FileMode.Create.
            string tempPath = path + ".tmp";
            // The values have been reduced to 7-bit text by Sanitize, so ASCII loses nothing.
            byte[] bytes = Encoding.ASCII.GetBytes(content);

            try
            {
                using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the move, so the moved file is
                    // complete.
                    stream.Flush(true);
                }

                // File.Move throws when the destination exists, so an old record is deleted first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(tempPath, path);
            }
            catch (Exception)
            {
                // The temp file is removed and the exception rethrown, so WriteRecord logs the
                // failure and warns.
                TryDelete(tempPath);
                throw;
            }

            return true;
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // An orphan temp file is harmless and is replaced on the next write.
            }
        }

        private static void AppendLine(StringBuilder builder, string key, string value)
        {
            builder.Append(key);
            // A limit of 0 leaves the value untruncated. The message arrives already sanitized and
            // bounded, and a second pass over such text changes nothing.
            builder.Append(Sanitize(value, 0));
            builder.Append("\r\n");
        }

        private static string BuildMessage(ErrorNotification notification)
        {
            if (notification == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();

            AppendPart(builder, notification.Title);
            AppendPart(builder, notification.Headline);
            AppendPart(builder, notification.Consequence);
            AppendPart(builder, notification.NextStep);

            // Example: Title "Fehler", an empty Headline and Consequence "Datei fehlt" join to
            // "Fehler Datei fehlt" before sanitizing; the whole joined text is then bounded to
            // MessageLimit.
            return Sanitize(builder.ToString(), MessageLimit);
        }

        private static void AppendPart(StringBuilder builder, string part)
        {
            if (string.IsNullOrEmpty(part))
            {
                return;
            }

            // A separator goes only between parts that have text, so skipped parts never leave
            // double spaces.
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(part);
        }

        // One line, plain ASCII, bounded. Truncation works back to the previous word boundary where one is near.
        private static string Sanitize(string value, int limit)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(value.Length);

            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];

                // Known non-ASCII letters and typographic marks get ASCII replacements. The
                // straight double quote also becomes an apostrophe and '~' becomes a hyphen, so
                // neither appears in the output.
                switch (current)
                {
                    case 'ä':
                        builder.Append("ae");
                        continue;
                    case 'ö':
                        builder.Append("oe");
                        continue;
                    case 'ü':
                        builder.Append("ue");
                        continue;
                    case 'Ä':
                        builder.Append("Ae");
                        continue;
                    case 'Ö':
                        builder.Append("Oe");
                        continue;
                    case 'Ü':
                        builder.Append("Ue");
                        continue;
                    case 'ß':
                        builder.Append("ss");
                        continue;
                    case '\u007E':
                        builder.Append('-');
                        continue;
                    case '"':
                    case '\u201C':
                    case '\u201D':
                    case '\u201E':
                        builder.Append('\'');
                        continue;
                    case '\u2018':
                    case '\u2019':
                    case '\u201A':
                        builder.Append('\'');
                        continue;
                    case '\u2013':
                    case '\u2014':
                        builder.Append('-');
                        continue;
                    case '\u2026':
                        builder.Append("...");
                        continue;
                    case '\u00A0':
                        builder.Append(' ');
                        continue;
                }

                // Line breaks and tabs become spaces so each value stays on its one line. Other
                // control characters below the space are dropped without replacement.
                if (current == '\r' || current == '\n' || current == '\t')
                {
                    builder.Append(' ');
                }
                else if (current >= ' ')
                {
                    // Any other character above '~' becomes a space. Example: "Café" becomes "Caf
                    // " and then "Caf" after collapsing and trimming.
                    if (current > '~')
                    {
                        builder.Append(' ');
                    }
                    else
                    {
                        builder.Append(current);
                    }
                }
            }

            // Spaces are collapsed before truncation, so the limit counts the text as it will be
            // written.
            string result = CollapseSpaces(builder.ToString());

            if (limit > 0 && result.Length > limit)
            {
                result = Truncate(result, limit);
            }

            return result;
        }

        private static string CollapseSpaces(string value)
        {
            StringBuilder builder = new StringBuilder(value.Length);
            bool previousWasSpace = false;

            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];

                if (current == ' ')
                {
                    // A space is kept only after a non-space, so leading spaces vanish and runs
                    // shrink to one; TrimEnd then removes a trailing one.
                    if (!previousWasSpace && builder.Length > 0)
                    {
                        builder.Append(' ');
                    }

                    previousWasSpace = true;
                    continue;
                }

                previousWasSpace = false;
                builder.Append(current);
            }

            return builder.ToString().TrimEnd();
        }

        private static string Truncate(string value, int limit)
        {
            string cut = value.Substring(0, limit);
            int lastSpace = cut.LastIndexOf(' ');

            // The last space must lie past the middle of the cut. With limit 240, a last space at
            // 200 cuts there, but one at 100 keeps the hard cut at 240, even mid-word.
            if (lastSpace > limit / 2)
            {
                cut = cut.Substring(0, lastSpace);
            }

            return cut.TrimEnd();
        }
    }
}
