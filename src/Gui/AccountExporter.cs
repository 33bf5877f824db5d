using System;
using System.Collections.Generic;
using System.IO;

namespace BrataDex.Gui
{
    /// <summary>
    /// Ergebnis einer Übergabe, nach Ausgang der einzelnen Sendungen geordnet.
    /// </summary>
    internal sealed class ExportResult
    {
        public ExportResult()
        {
            TargetFolder = string.Empty;
            Copied = new List<CatalogEntry>();
            AlreadyThere = new List<CatalogEntry>();
            NotOverwritten = new List<CatalogEntry>();
            Failed = new List<CatalogEntry>();
            Refused = new List<CatalogEntry>();
        }

        /// <summary>Der Unterordner, in den übertragen wurde.</summary>
        public string TargetFolder { get; set; }

        /// <summary>Die neu hinzugekommenen Sendungen.</summary>
        public List<CatalogEntry> Copied { get; private set; }

        /// <summary>Inhaltsgleich schon im Unterordner — nichts zu tun.</summary>
        public List<CatalogEntry> AlreadyThere { get; private set; }

        /// <summary>Unter diesem Namen schon vorhanden und anders: bleibt.</summary>
        public List<CatalogEntry> NotOverwritten { get; private set; }

        /// <summary>Übertragung fehlgeschlagen oder danach nicht lesbar.</summary>
        public List<CatalogEntry> Failed { get; private set; }

        /// <summary>Nicht übergabefähig oder zu einem anderen Konto gehörig.</summary>
        public List<CatalogEntry> Refused { get; private set; }

        /// <summary>Was im Zielordner liegt, nachdem die Übergabe durch ist.</summary>
        public List<CatalogEntry> Delivered
        {
            get
            {
                List<CatalogEntry> result = new List<CatalogEntry>(Copied);
                result.AddRange(AlreadyThere);
                return result;
            }
        }
    }

    /// <summary>
    /// Übergabe der Sendungen eines Kontos in dessen Unterordner.
    /// Überschrieben wird nichts; liegt unter dem Namen schon etwas, wird
    /// geprüft, ob es inhaltsgleich ist.
    /// </summary>
    internal static class AccountExporter
    {
        public static ExportResult Export(
            IList<CatalogEntry> entries,
            string accountKey,
            string targetRoot)
        {
            ExportResult result = new ExportResult();
            result.TargetFolder = Path.Combine(targetRoot, accountKey);

            for (int i = 0; i < entries.Count; i++)
            {
                CatalogEntry entry = entries[i];

                // The key is compared case-sensitively, matching the subfolder name built from
                // accountKey.
                if (!entry.CanExport || !string.Equals(entry.Key, accountKey, StringComparison.Ordinal))
                {
                    result.Refused.Add(entry);
                    continue;
                }

                ExportOne(entry, result);
            }

            return result;
        }

        /// <summary>
        /// Übergabe samt Journaleintrag. Verbucht wird nur, was am Ziel liegt:
        /// die neu hinzugekommenen und die bereits vorhandenen Sendungen.
        /// Auf Wunsch werden diese danach als erledigt markiert.
        /// </summary>
        public static ExportResult ExportAndRecord(
            PrintReadyCatalog catalog,
            IList<CatalogEntry> entries,
            string accountKey,
            string targetRoot,
            bool markDone,
            out string journalError)
        {
            ExportResult result = Export(entries, accountKey, targetRoot);

            List<CatalogEntry> delivered = result.Delivered;
            journalError = string.Empty;

            // Nothing at the target means no journal entry and no marking; journalError stays
            // empty.
            if (delivered.Count == 0)
            {
                return result;
            }

            // Without a readable journal nothing is appended, so the catalogue's history is not
            // extended from an unknown state.
            if (!catalog.JournalReadable)
            {
                journalError = "The print-ready journal could not be read.";
                return result;
            }

            if (!new PrintReadyJournal(catalog.ReplyFolder).TryAppend(delivered, "exported", out journalError))
            {
                return result;
            }

            if (markDone)
            {
                // Erst nach dem Journaleintrag markieren.
                int marked;
                DoneMarking.TryMark(catalog, delivered, true, out marked, out journalError);
            }

            return result;
        }

        private static void ExportOne(CatalogEntry entry, ExportResult result)
        {
            string target = Path.Combine(result.TargetFolder, entry.FileName);

            // The source hash is computed first; if it cannot be read, the entry fails before
            // anything is created at the target.
            string intended = PrintReadyJournal.HashOf(entry.PdfPath);
            if (intended.Length == 0)
            {
                result.Failed.Add(entry);
                return;
            }

            try
            {
                Directory.CreateDirectory(result.TargetFolder);

                if (File.Exists(target))
                {
                    // An existing file is never overwritten; an equal hash counts as delivered, a
                    // different one is left alone.
                    if (string.Equals(PrintReadyJournal.HashOf(target), intended, StringComparison.OrdinalIgnoreCase))
                    {
                        result.AlreadyThere.Add(entry);
                    }
                    else
                    {
                        result.NotOverwritten.Add(entry);
                    }

                    return;
                }

                // overwrite=false also makes the copy fail with an IOException if the file appears
                // between the Exists check and the copy, and that counts as Failed.
                File.Copy(entry.PdfPath, target, false);

                // Zugestellt ist, was am Ziel inhaltsgleich liegt.
                bool integrityProven = string.Equals(PrintReadyJournal.HashOf(target), intended, StringComparison.OrdinalIgnoreCase);

                if (!integrityProven)
                {
                    // A copy that differs is removed so that no unverified file stays in the
                    // account folder.
                    TryDelete(target);
                    result.Failed.Add(entry);
                    return;
                }

                result.Copied.Add(entry);
            }
            catch (IOException)
            {
                result.Failed.Add(entry);
            }
            catch (UnauthorizedAccessException)
            {
                result.Failed.Add(entry);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
