/*
 * Writes timestamped, level-tagged lines to one log file per instance, masking the contents of a
 * fixed list of XML elements in every message, SOAP payloads included. The constructor expands the
 * path's placeholders and makes it absolute once, so all writes of an instance go to the same
 * file. Each write takes the instance lock and appends through AppendOnlyFile without forcing a
 * flush to disk. A failed write is dropped, and only the first failure is printed to standard
 * error.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrataDex.Logging
{
    /// <summary>
    /// Schreibzugriff auf das Vorgangsprotokoll. Es wird direkt an die
    /// Ziel-Datei angehängt; Geheimnisse in XML-Tags werden maskiert.
    /// </summary>
    internal sealed class Logger
    {
        private readonly string logFilePath;

        /// <summary>
        /// Serialises writes only within this instance; other Logger instances or processes writing
        /// the same file are not held back by it.
        /// </summary>
        private readonly object syncRoot;
        /// <summary>
        /// Read and set only inside the lock in Write.
        /// </summary>
        private bool logFailureReported;

        /// <summary>
        /// Protokoll unter dem angegebenen Pfad. Die Platzhalter
        /// <c>{timestamp}</c>, <c>{pid}</c> und <c>{guid}</c> werden ersetzt.
        /// </summary>
        public Logger(string logFilePath)
        {
            syncRoot = new object();
            // Placeholders are expanded before the path is made absolute, so a relative path
            // resolves against the current directory at construction.
            this.logFilePath = Path.GetFullPath(ExpandLogFilePath(logFilePath));

            string directory = Path.GetDirectoryName(this.logFilePath);

            if (!string.IsNullOrEmpty(directory))
            {
                try
                {
                    // Nur das Verzeichnis anlegen, die Ziel-Datei selbst nicht.
                    Directory.CreateDirectory(directory);
                }
                catch (Exception)
                {
                    // Scheitert das Anlegen, schlagen die späteren
                    // Schreibversuche fehl und werden dort gemeldet.
                }
            }
        }

        /// <summary>Vollständiger Pfad der Protokolldatei dieses Laufs.</summary>
        public string LogFilePath
        {
            get { return logFilePath; }
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        /// <summary>
        /// SOAP-Protokollierung: Richtung, Endpunkt und auf Wunsch die
        /// maskierte Payload.
        /// </summary>
        public void Soap(string direction, string endpoint, string payload, bool includePayload)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(direction);
            builder.Append(" endpoint=");
            builder.Append(endpoint);

            if (includePayload)
            {
                builder.AppendLine();
                builder.Append(MaskSensitive(payload));
            }

            Write("SOAP", builder.ToString(), null);
        }

        /// <summary>
        /// Maskiert ausschließlich Geheimnisse — keine übrigen Nutzdaten werden
        /// geändert.
        /// </summary>
        public static string MaskSensitiveData(string value)
        {
            return MaskSensitive(value);
        }

        /// <summary>
        /// Each record starts with a UTC timestamp to the second, then [LEVEL] and the masked
        /// message. Only the message is masked; the exception's type, message and stack trace are
        /// appended as they are.
        /// </summary>
        private void Write(string level, string message, Exception exception)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            builder.Append(' ');
            builder.Append('[');
            builder.Append(level);
            builder.Append("] ");
            builder.Append(MaskSensitive(message));

            if (exception != null)
            {
                builder.AppendLine();
                builder.Append(exception.GetType().FullName);
                builder.Append(": ");
                builder.Append(exception.Message);
                builder.AppendLine();
                builder.Append(exception.StackTrace);
            }

            lock (syncRoot)
            {
                try
                {
                    AppendOnlyFile.AppendLine(logFilePath, builder.ToString(), false);
                }
                catch (Exception caught)
                {
                    ReportLogFailureOnce(caught);
                }
            }
        }

        /// <summary>
        /// Later failures of the same instance stay silent.
        /// </summary>
        private void ReportLogFailureOnce(Exception exception)
        {
            if (logFailureReported)
            {
                return;
            }

            logFailureReported = true;

            try
            {
                Console.Error.WriteLine(
                    "warning: the log file could not be written (" + logFilePath + "): "
                    + (exception == null ? "unknown reason" : exception.Message));
            }
            catch (Exception)
            {
            }
        }

        private static string MaskSensitive(string value)
        {
            // Null and empty values come back unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Tags are matched ignoring case, so ApiKey is masked just like apiKey.
            string[] sensitiveTags = new string[]
            {
                "kundenpasswort",
                "apiKey",
                "seriennummer"
            };

            for (int i = 0; i < sensitiveTags.Length; i++)
            {
                value = MaskXmlTag(value, sensitiveTags[i]);
            }

            return value;
        }

        private static string ExpandLogFilePath(string value)
        {
            // A null or empty setting falls back to bratadex.log. The timestamp is UTC to the
            // millisecond, and the guid is 32 hex digits without hyphens.
            string path = string.IsNullOrEmpty(value) ? "bratadex.log" : value;
            return path
                .Replace("{timestamp}", DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff"))
                .Replace("{pid}", Process.GetCurrentProcess().Id.ToString())
                .Replace("{guid}", Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Only an opening tag written exactly as &lt;name&gt; is found. For example,
        /// "&lt;apiKey&gt;abc&lt;/apiKey&gt;" becomes "&lt;apiKey&gt;***&lt;/apiKey&gt;". An
        /// opening tag without a later closing tag ends the scan.
        /// </summary>
        private static string MaskXmlTag(string input, string tagName)
        {
            string openTag = "<" + tagName + ">";
            string closeTag = "</" + tagName + ">";
            int searchStart = 0;

            while (true)
            {
                int openTagIndex = input.IndexOf(openTag, searchStart, StringComparison.OrdinalIgnoreCase);
                if (openTagIndex < 0)
                {
                    break;
                }

                int contentStart = openTagIndex + openTag.Length;
                int closeTagIndex = input.IndexOf(closeTag, contentStart, StringComparison.OrdinalIgnoreCase);
                if (closeTagIndex < 0)
                {
                    break;
                }

                input = input.Substring(0, contentStart) + "***" + input.Substring(closeTagIndex);
                // Scanning continues after the inserted *** and the closing tag, so the next
                // element of the same name is masked too.
                searchStart = contentStart + 3 + closeTag.Length;
            }

            return input;
        }
    }
}
