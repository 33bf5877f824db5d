using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
            // One flat JSON object a line, in the same format as the workflow state files.
            Dictionary<string, string> record = Commands.ConfirmationWorkflowStateStore.ParseRecord(line);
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
                text.Append(Commands.ConfirmationWorkflowStateStore.FormatRecord(new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("at", at),
                    new KeyValuePair<string, string>("action", action),
                    new KeyValuePair<string, string>("file", entries[i].FileName),
                    new KeyValuePair<string, string>("sha256", HashOf(entries[i].PdfPath)),
                    new KeyValuePair<string, string>("by", Environment.UserName),
                }));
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
                return Security.HashHelper.ComputeSha256Hex(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return string.Empty;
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
