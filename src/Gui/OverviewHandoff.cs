using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrataDex.Gui
{
    /// <summary>
    /// What the overview window process is handed: the reply folder, the caller's log and
    /// correlation id, how it was opened, and the replies to highlight. It travels as a temp file of
    /// key=Base64(UTF-8 value) lines, so paths with any characters survive.
    /// </summary>
    internal sealed class OverviewHandoff
    {
        private const string ButtonMode = "button";

        public OverviewHandoff()
        {
            ReplyFolder = string.Empty;
            LogPath = string.Empty;
            CorrelationId = string.Empty;
            Mode = "auto";
            HighlightFiles = new List<string>();
        }

        public string ReplyFolder { get; set; }

        public string LogPath { get; set; }

        public string CorrelationId { get; set; }

        /// <summary>"auto" after a receive run, "button" when the operator asked for the window.</summary>
        public string Mode { get; set; }

        /// <summary>Full paths of source replies, compared case-insensitively.</summary>
        public List<string> HighlightFiles { get; private set; }

        public bool IsButtonMode
        {
            get { return string.Equals(Mode, ButtonMode, StringComparison.OrdinalIgnoreCase); }
        }

        public string WriteToTempFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "bratadex-overview-" + Guid.NewGuid().ToString("N") + ".txt");
            WriteTo(path);
            return path;
        }

        internal void WriteTo(string path)
        {
            StringBuilder text = new StringBuilder();
            AppendLine(text, "mode", Mode);
            AppendLine(text, "replyFolder", ReplyFolder);
            AppendLine(text, "logPath", LogPath);
            AppendLine(text, "correlationId", CorrelationId);
            for (int i = 0; i < HighlightFiles.Count; i++)
            {
                AppendLine(text, "highlight", HighlightFiles[i]);
            }

            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Throws on a file that is not a handoff, so the window never opens on a guess.</summary>
        public static OverviewHandoff Read(string path)
        {
            OverviewHandoff handoff = new OverviewHandoff();
            bool hasFolder = false;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Length == 0)
                {
                    continue;
                }

                int separator = lines[i].IndexOf('=');
                if (separator <= 0)
                {
                    throw new InvalidDataException("Malformed overview handoff line " + (i + 1) + ".");
                }

                string key = lines[i].Substring(0, separator);
                string value = Encoding.UTF8.GetString(Convert.FromBase64String(lines[i].Substring(separator + 1)));
                switch (key)
                {
                    case "mode":
                        handoff.Mode = value;
                        break;
                    case "replyFolder":
                        handoff.ReplyFolder = value;
                        hasFolder = value.Length > 0;
                        break;
                    case "logPath":
                        handoff.LogPath = value;
                        break;
                    case "correlationId":
                        handoff.CorrelationId = value;
                        break;
                    case "highlight":
                        handoff.HighlightFiles.Add(value);
                        break;
                    default:
                        throw new InvalidDataException("Unknown overview handoff key: " + key);
                }
            }

            if (!hasFolder)
            {
                throw new InvalidDataException("The overview handoff names no reply folder.");
            }

            return handoff;
        }

        private static void AppendLine(StringBuilder text, string key, string value)
        {
            text.Append(key).Append('=').Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty))).Append('\n');
        }
    }
}
