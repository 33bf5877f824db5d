using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrataDex.Notifications
{
    /// <summary>
    /// The operator message of one run, handed to the "show-error" child process as a temp file.
    /// </summary>
    /// <remarks>
    /// File format: UTF-8, one "key=value" line per field, the value as Base64 of its UTF-8 bytes,
    /// so line breaks and umlauts in the texts come back unchanged.
    /// </remarks>
    internal sealed class ErrorNotification
    {
        private const string OfferDeleteInputKey = "offerDeleteInput";

        // Every text field lives here under its file key; a field never set reads as "".
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>"success", "info", "pending", "failure" or "usage".</summary>
        public string Kind { get { return Get("kind"); } set { Set("kind", value); } }

        public string Title { get { return Get("title"); } set { Set("title", value); } }

        public string Headline { get { return Get("headline"); } set { Set("headline", value); } }

        public string Consequence { get { return Get("consequence"); } set { Set("consequence", value); } }

        public string Detail { get { return Get("detail"); } set { Set("detail", value); } }

        public string NextStep { get { return Get("nextStep"); } set { Set("nextStep", value); } }

        public string SupportHint { get { return Get("supportHint"); } set { Set("supportHint", value); } }

        public string LogPath { get { return Get("logPath"); } set { Set("logPath", value); } }

        public string CorrelationId { get { return Get("correlationId"); } set { Set("correlationId", value); } }

        public string StatusCode { get { return Get("statusCode"); } set { Set("statusCode", value); } }

        public string DeleteHint { get { return Get("deleteHint"); } set { Set("deleteHint", value); } }

        /// <summary>The flattened text; it leaves out the log path and the delete hint.</summary>
        public string Message { get { return Get("message"); } set { Set("message", value); } }

        public string InputFilePath { get { return Get("inputFilePath"); } set { Set("inputFilePath", value); } }

        public string ArchiveDirectory { get { return Get("archiveDirectory"); } set { Set("archiveDirectory", value); } }

        public string ArchivedFilePath { get { return Get("archivedFilePath"); } set { Set("archivedFilePath", value); } }

        public bool OfferDeleteInput
        {
            get { return Get(OfferDeleteInputKey) == "true"; }
            set { Set(OfferDeleteInputKey, value ? "true" : "false"); }
        }

        /// <summary>
        /// Writes the notification to a new file in the temp folder and returns its path. The child
        /// that reads it deletes it.
        /// </summary>
        public string WriteToTempFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "bratadex-notification-" + Guid.NewGuid().ToString("N") + ".txt");
            StringBuilder builder = new StringBuilder();

            foreach (KeyValuePair<string, string> field in fields)
            {
                builder.Append(field.Key).Append('=')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(field.Value)))
                    .Append("\r\n");
            }

            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// Reads a file written by <see cref="WriteToTempFile"/>. A line that is not "key=Base64"
        /// throws, so a damaged file is never shown half read; unknown keys are ignored.
        /// </summary>
        public static ErrorNotification Read(string path)
        {
            ErrorNotification notification = new ErrorNotification();

            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Length == 0)
                {
                    continue;
                }

                int separator = line.IndexOf('=');

                if (separator <= 0)
                {
                    throw new InvalidDataException("Notification file line without key: " + path);
                }

                notification.fields[line.Substring(0, separator)] =
                    Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(separator + 1)));
            }

            return notification;
        }

        private string Get(string key)
        {
            string value;
            return fields.TryGetValue(key, out value) ? value : string.Empty;
        }

        private void Set(string key, string value)
        {
            fields[key] = value ?? string.Empty;
        }
    }
}
