using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BrataDex.Commands;
using BrataDex.Logging;

namespace BrataDex.Gui
{
    /// <summary>What the journal says about one print-ready PDF after all its lines are folded.</summary>
    internal sealed class JournalState
    {
        public JournalState()
        {
            DoneSha256 = string.Empty;
            DoneBy = string.Empty;
            DoneAt = DateTime.MinValue;
            ExportedAt = DateTime.MinValue;
        }

        public bool IsDone { get; set; }
        public string DoneSha256 { get; set; }
        /// <summary>MinValue when unknown.</summary>
        public DateTime DoneAt { get; set; }
        public string DoneBy { get; set; }
        /// <summary>MinValue when never exported.</summary>
        public DateTime ExportedAt { get; set; }
    }

    /// <summary>
    /// The reply folder's print-ready-journal.jsonl: append-only, one JSON object a line,
    /// {"at":…,"action":"done|undone|exported","file":…,"sha256":…,"by":…}. Several windows and
    /// processes may append; nothing is ever rewritten.
    /// </summary>
    internal sealed class PrintReadyJournal
    {
        private const int Attempts = 5;
        private readonly string path;

        public PrintReadyJournal(string replyFolder)
        {
            path = Path.Combine(replyFolder, WorkflowStateFiles.PrintReadyJournalFileName);
        }

        /// <summary>
        /// Folds every line in file order, keyed by bare PDF file name. A missing journal is
        /// readable and empty; false only when the file is there but cannot be read, and the
        /// states are then empty but never null.
        /// </summary>
        public bool TryLoad(out Dictionary<string, JournalState> states, out int skippedLines)
        {
            states = new Dictionary<string, JournalState>(StringComparer.OrdinalIgnoreCase);
            skippedLines = 0;
            if (!File.Exists(path))
            {
                return true;
            }
            string[] lines = null;
            for (int attempt = 1; lines == null; attempt++)
            {
                try
                {
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
                    {
                        lines = reader.ReadToEnd().Split('\n');
                    }
                }
                catch (FileNotFoundException) { return true; }
                catch (IOException) { if (attempt >= Attempts) { return false; } Thread.Sleep(100); }
                catch (UnauthorizedAccessException) { return false; }
            }
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) { continue; }
                if (!Fold(states, line)) { skippedLines++; }
            }
            return true;
        }

        private static bool Fold(Dictionary<string, JournalState> states, string line)
        {
            Dictionary<string, string> record = FlatJson.Parse(line);
            string file;
            string action;
            if (record == null || !record.TryGetValue("file", out file) || file.Length == 0
                || !record.TryGetValue("action", out action))
            {
                return false;
            }
            string at;
            DateTimeOffset parsed;
            DateTime when = record.TryGetValue("at", out at)
                && DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                ? parsed.LocalDateTime : DateTime.MinValue;
            JournalState state;
            if (!states.TryGetValue(file, out state)) { state = new JournalState(); }
            string value;
            switch (action)
            {
                case "done":
                    state.IsDone = true;
                    state.DoneSha256 = record.TryGetValue("sha256", out value) ? value : string.Empty;
                    state.DoneBy = record.TryGetValue("by", out value) ? value : string.Empty;
                    state.DoneAt = when;
                    break;
                case "undone":
                    state.IsDone = false;
                    state.DoneSha256 = string.Empty;
                    state.DoneBy = string.Empty;
                    state.DoneAt = DateTime.MinValue;
                    break;
                case "exported":
                    state.ExportedAt = when;
                    break;
                default:
                    return false;
            }
            states[file] = state;
            return true;
        }

        /// <summary>
        /// Appends one line per entry with the PDF's SHA-256, all in one write. The error is empty
        /// on success; a journal that stays locked or unreachable after a few tries fails.
        /// </summary>
        public bool TryAppend(IList<CatalogEntry> entries, string action, out string error)
        {
            error = string.Empty;
            if (entries.Count == 0)
            {
                return true;
            }
            string at = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0) { text.Append('\n'); }
                text.Append("{\"at\":").Append(FlatJson.Quote(at))
                    .Append(",\"action\":").Append(FlatJson.Quote(action))
                    .Append(",\"file\":").Append(FlatJson.Quote(entries[i].FileName))
                    .Append(",\"sha256\":").Append(FlatJson.Quote(HashOf(entries[i].PdfPath)))
                    .Append(",\"by\":").Append(FlatJson.Quote(Environment.UserName))
                    .Append('}');
            }
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    AppendOnlyFile.AppendLine(path, text.ToString(), true);
                    return true;
                }
                catch (Exception failure)
                {
                    if (!(failure is IOException) || attempt >= Attempts)
                    {
                        error = failure.Message;
                        return false;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Lower-case hex SHA-256 of a file; empty when it cannot be read.</summary>
        public static string HashOf(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder hex = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++) { hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture)); }
                    return hex.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>The journal's line format: one flat JSON object of string values.</summary>
        private static class FlatJson
        {
            public static string Quote(string value)
            {
                StringBuilder quoted = new StringBuilder("\"");
                foreach (char c in value ?? string.Empty)
                {
                    if (c == '"' || c == '\\') { quoted.Append('\\').Append(c); }
                    else if (c < ' ') { quoted.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
                    else { quoted.Append(c); }
                }
                return quoted.Append('"').ToString();
            }

            /// <summary>Null for anything that is not a flat object of string values.</summary>
            public static Dictionary<string, string> Parse(string line)
            {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
                int i = 0;
                if (!Expect(line, ref i, '{')) { return null; }
                if (Expect(line, ref i, '}')) { return End(line, i) ? values : null; }
                while (true)
                {
                    string key;
                    string value;
                    if (!ReadString(line, ref i, out key) || !Expect(line, ref i, ':') || !ReadString(line, ref i, out value))
                    {
                        return null;
                    }
                    values[key] = value;
                    if (Expect(line, ref i, ',')) { continue; }
                    return Expect(line, ref i, '}') && End(line, i) ? values : null;
                }
            }

            private static bool End(string line, int i)
            {
                return line.Substring(i).Trim().Length == 0;
            }

            private static bool Expect(string line, ref int i, char wanted)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) { i++; }
                if (i < line.Length && line[i] == wanted) { i++; return true; }
                return false;
            }

            private static bool ReadString(string line, ref int i, out string value)
            {
                value = null;
                if (!Expect(line, ref i, '"')) { return false; }
                StringBuilder text = new StringBuilder();
                while (i < line.Length)
                {
                    char c = line[i++];
                    if (c == '"') { value = text.ToString(); return true; }
                    if (c != '\\') { text.Append(c); continue; }
                    if (i >= line.Length) { return false; }
                    char escape = line[i++];
                    switch (escape)
                    {
                        case 'n': text.Append('\n'); break;
                        case 'r': text.Append('\r'); break;
                        case 't': text.Append('\t'); break;
                        case 'b': text.Append('\b'); break;
                        case 'f': text.Append('\f'); break;
                        case 'u':
                            int code;
                            if (i + 4 > line.Length || !int.TryParse(line.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) { return false; }
                            text.Append((char)code);
                            i += 4;
                            break;
                        default: text.Append(escape); break;
                    }
                }
                return false;
            }
        }
    }

    /// <summary>Marks copies done, or takes the mark away again, through the journal.</summary>
    internal static class DoneMarking
    {
        /// <summary>
        /// done=true writes "done" for markable copies not done yet; done=false writes "undone"
        /// for done ones. Refused while the journal is unreadable, so no mark is added to a
        /// history that could not be read. Detail is empty on success.
        /// </summary>
        public static bool TryMark(PrintReadyCatalog catalog, IList<CatalogEntry> entries, bool done, out int marked, out string detail)
        {
            marked = 0;
            if (!catalog.JournalReadable)
            {
                detail = "The print-ready journal could not be read.";
                return false;
            }
            List<CatalogEntry> chosen = new List<CatalogEntry>();
            for (int i = 0; i < entries.Count; i++)
            {
                if (done ? entries[i].CanMark && !entries[i].IsDone : entries[i].IsDone)
                {
                    chosen.Add(entries[i]);
                }
            }
            if (!new PrintReadyJournal(catalog.ReplyFolder).TryAppend(chosen, done ? "done" : "undone", out detail))
            {
                return false;
            }
            marked = chosen.Count;
            return true;
        }
    }
}
