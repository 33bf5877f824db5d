using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BrataDex.Logging;

namespace BrataDex.Commands
{
    /// <summary>
    /// The workflow state file of send-with-confirmation and receive-all: JSON Lines, one flat
    /// record of string fields a line, only ever appended (several processes may write at once).
    /// The latest record of a reply protocol is its current state; a reply whose latest state
    /// starts with "Received" has been stored and counts as consumed.
    /// </summary>
    internal sealed class ConfirmationWorkflowStateStore
    {
        internal const string TimestampField = "timestampUtc";
        internal const string StateField = "state";
        internal const string ReplyProtocolField = "replyProtocol";

        private readonly string stateFilePath;
        private readonly Logger logger;
        private readonly bool flushToDisk;

        /// <summary>
        /// Send-with-confirmation: every record is flushed to disk, because a lost record of a
        /// send that reached the service cannot be rebuilt.
        /// </summary>
        public ConfirmationWorkflowStateStore(string stateFilePath, Logger logger)
            : this(stateFilePath, logger, true)
        {
        }

        /// <summary>
        /// <paramref name="flushToDisk"/> is handed to <see cref="AppendOnlyFile.AppendLine"/>.
        /// A failed write never throws here: it is logged and reported through
        /// <see cref="ConfirmationStateRecorder.AnyWriteFailed"/>, so a stored reply or a
        /// delivered send is not turned into a failure by its bookkeeping.
        /// </summary>
        public ConfirmationWorkflowStateStore(string stateFilePath, Logger logger, bool flushToDisk)
        {
            this.stateFilePath = stateFilePath ?? string.Empty;
            this.logger = logger;
            this.flushToDisk = flushToDisk;
        }

        public string StateFilePath
        {
            get { return stateFilePath; }
        }

        internal Logger Logger
        {
            get { return logger; }
        }

        /// <summary>
        /// Reads every state file in <paramref name="readPaths"/> and returns the reply protocols
        /// already stored. A missing file is normal (first run). <paramref name="isComplete"/> is
        /// false when an existing file cannot be read, or when a line that cannot be parsed
        /// mentions a Received state, because a consumed reply may then be missing from the set.
        /// Other malformed lines are skipped and logged.
        /// </summary>
        public ISet<string> LoadConsumedReplyProtocols(IList<string> readPaths, out bool isComplete)
        {
            isComplete = true;
            // Per reply protocol: the timestamp and state of its latest record.
            Dictionary<string, string[]> latest = new Dictionary<string, string[]>(StringComparer.Ordinal);
            if (readPaths != null)
            {
                for (int i = 0; i < readPaths.Count; i++)
                {
                    if (!ReadStateFile(readPaths[i], latest))
                    {
                        isComplete = false;
                    }
                }
            }

            HashSet<string> consumed = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string[]> entry in latest)
            {
                if (entry.Value[1].StartsWith(WorkflowFinalStates.ReceivedPrefix, StringComparison.Ordinal))
                {
                    consumed.Add(entry.Key);
                }
            }

            return consumed;
        }

        private bool ReadStateFile(string path, Dictionary<string, string[]> latest)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return true;
            }

            List<string> lines = new List<string>();
            try
            {
                // Other processes may be appending right now, so the file is opened for shared
                // writing.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("event=workflow-state-read-failed file=" + path + ".", ex);
                return false;
            }

            bool complete = true;
            for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
            {
                string line = lines[lineIndex];
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                Dictionary<string, string> record = ParseRecord(line);
                string state = record == null ? null : GetField(record, StateField);
                if (string.IsNullOrEmpty(state))
                {
                    bool mayHideConsumedReply = line.IndexOf(WorkflowFinalStates.ReceivedPrefix, StringComparison.Ordinal) >= 0;
                    Log("event=workflow-state-line-skipped file=" + path + " line=" + (lineIndex + 1).ToString(CultureInfo.InvariantCulture)
                        + " mentionsReceived=" + (mayHideConsumedReply ? "true" : "false") + ".", null);
                    if (mayHideConsumedReply)
                    {
                        complete = false;
                    }
                    continue;
                }

                string replyProtocol = GetField(record, ReplyProtocolField);
                if (string.IsNullOrEmpty(replyProtocol))
                {
                    continue;
                }

                string timestamp = GetField(record, TimestampField);
                string[] known;
                // Timestamps are written in the round-trip UTC format, which sorts as text; on a
                // tie the record read later wins, as within one append-only file.
                if (!latest.TryGetValue(replyProtocol, out known) || string.CompareOrdinal(timestamp, known[0]) >= 0)
                {
                    latest[replyProtocol] = new string[] { timestamp, state };
                }
            }

            return complete;
        }

        /// <summary>
        /// Appends one record to the state file, creating its folder first. Returns false, after
        /// logging, when the write failed.
        /// </summary>
        internal bool AppendRecord(IList<KeyValuePair<string, string>> fields)
        {
            string line = FormatRecord(fields);
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(stateFilePath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                AppendOnlyFile.AppendLine(stateFilePath, line, flushToDisk);
                return true;
            }
            catch (Exception ex)
            {
                Log("event=workflow-state-write-failed file=" + stateFilePath + ".", ex);
                Console.Error.WriteLine("warning: the workflow state file could not be written (" + stateFilePath + "): " + ex.Message);
                return false;
            }
        }

        private void Log(string message, Exception exception)
        {
            if (logger == null)
            {
                return;
            }

            if (exception == null)
            {
                logger.Info(message);
            }
            else
            {
                logger.Error(message, exception);
            }
        }

        private static string GetField(Dictionary<string, string> record, string name)
        {
            string value;
            return record.TryGetValue(name, out value) ? value : string.Empty;
        }

        internal static string FormatRecord(IList<KeyValuePair<string, string>> fields)
        {
            StringBuilder builder = new StringBuilder("{");
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(',');
                }

                AppendJsonString(builder, fields[i].Key);
                builder.Append(':');
                AppendJsonString(builder, fields[i].Value ?? string.Empty);
            }

            return builder.Append('}').ToString();
        }

        private static void AppendJsonString(StringBuilder builder, string value)
        {
            builder.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            builder.Append('"');
        }

        /// <summary>
        /// Parses one flat object of string fields as this class writes them; anything else
        /// (a torn line, a foreign value type) gives null.
        /// </summary>
        internal static Dictionary<string, string> ParseRecord(string line)
        {
            Dictionary<string, string> record = new Dictionary<string, string>(StringComparer.Ordinal);
            int position = SkipWhiteSpace(line, 0);
            if (position >= line.Length || line[position] != '{')
            {
                return null;
            }

            position = SkipWhiteSpace(line, position + 1);
            if (position < line.Length && line[position] == '}')
            {
                return SkipWhiteSpace(line, position + 1) == line.Length ? record : null;
            }

            while (true)
            {
                string key;
                string value;
                if (!TryReadString(line, ref position, out key))
                {
                    return null;
                }

                position = SkipWhiteSpace(line, position);
                if (position >= line.Length || line[position] != ':')
                {
                    return null;
                }

                position = SkipWhiteSpace(line, position + 1);
                if (!TryReadString(line, ref position, out value))
                {
                    return null;
                }

                record[key] = value;
                position = SkipWhiteSpace(line, position);
                if (position < line.Length && line[position] == ',')
                {
                    position = SkipWhiteSpace(line, position + 1);
                    continue;
                }

                if (position < line.Length && line[position] == '}')
                {
                    return SkipWhiteSpace(line, position + 1) == line.Length ? record : null;
                }

                return null;
            }
        }

        private static int SkipWhiteSpace(string text, int position)
        {
            while (position < text.Length && char.IsWhiteSpace(text[position]))
            {
                position++;
            }

            return position;
        }

        private static bool TryReadString(string text, ref int position, out string value)
        {
            value = null;
            if (position >= text.Length || text[position] != '"')
            {
                return false;
            }

            StringBuilder builder = new StringBuilder();
            for (int i = position + 1; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    position = i + 1;
                    value = builder.ToString();
                    return true;
                }

                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }

                if (++i >= text.Length)
                {
                    return false;
                }

                switch (text[i])
                {
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    case '/': builder.Append('/'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 >= text.Length
                            || !int.TryParse(text.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            return false;
                        }

                        builder.Append((char)code);
                        i += 4;
                        break;
                    default:
                        return false;
                }
            }

            return false;
        }
    }
}
