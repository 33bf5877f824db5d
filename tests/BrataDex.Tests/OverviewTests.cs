/*
 * Tests the print-ready overview. The catalog builder sorts the PDF copies in print-ready into
 * account, confirmation, review and internal groups, and marks each copy against the source files
 * next to the folder. Done and exported states come from folding the JSON-lines journal on each
 * rebuild, and a copy whose content changes after marking is flagged as changed. The overview
 * handoff must survive a write and read-back. Each test works in its own folder, created with a
 * print-ready subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrataDex.Gui;
using Xunit;

namespace BrataDex.Tests
{
    public sealed class OverviewTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bratadex-overview-test-" + Guid.NewGuid().ToString("N"));

        public OverviewTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "print-ready"));
        }

        public void Dispose()
        {
            // Cleanup errors are swallowed, so a locked file cannot turn a passed test into a
            // failure.
            try { Directory.Delete(folder, true); } catch (Exception) { }
        }

        [Fact]
        public void BuilderGroupsCopiesByAccountAndSendsTheRestToReviewInternalOrConfirmation()
        {
            Source("R1.xml", "<?xml version=\"1.0\"?><dialogfallListe></dialogfallListe>");
            Source("mdb_0001.txt", "Meldebestaetigung 0001");
            Copy("R1_11-1234567.pdf");
            Copy("R1_INTERN.pdf");
            Copy("R1.pdf");
            Copy("R1_11-01234567.pdf");
            Copy("mdb_0001.pdf");
            Copy("orphan_11-7654321.pdf");
            Copy("~R1_11-1234567.pdf");
            // A non-PDF file in print-ready is part of the input the builder has to handle.
            File.WriteAllText(Path.Combine(folder, "print-ready", "notes.txt"), "x");

            PrintReadyCatalog catalog = new PrintReadyCatalogBuilder().Build(folder);

            // Eight files go into print-ready but only six entries come out, so the builder leaves
            // two of them out.
            Assert.Equal(6, catalog.Entries.Count);
            // Groups must come back in this order, with the account group keyed by the account
            // number taken from the file name.
            Assert.Equal(new[] { "confirmation", "11-1234567", "review", "internal" }, Keys(catalog));
            CatalogEntry account = Entry(catalog, "R1_11-1234567.pdf");
            Assert.Equal(CatalogGroupKind.Account, account.Group);
            Assert.Equal("cm", account.KindToken);
            Assert.Equal("_11-1234567", account.PartTail);
            Assert.True(account.CanExport && account.IsOpen);
            // The tail after the source name is kept as written, here "_INTERN" for the internal
            // copy.
            Assert.Equal("_INTERN", Entry(catalog, "R1_INTERN.pdf").PartTail);
            Assert.False(Entry(catalog, "R1_INTERN.pdf").CanMark);
            // A copy named only after its source, with no tail, is sent to review as a legacy
            // combined file.
            Assert.Equal(CatalogReviewReasons.LegacyCombined, Entry(catalog, "R1.pdf").ReviewReason);
            // This key has an extra leading zero compared with "11-1234567", and the builder flags
            // it as non-canonical.
            Assert.Equal(CatalogReviewReasons.NonCanonicalKey, Entry(catalog, "R1_11-01234567.pdf").ReviewReason);
            // No source file exists for "orphan", so the copy is sent to review and cannot be
            // printed.
            Assert.Equal(CatalogReviewReasons.SourceMissing, Entry(catalog, "orphan_11-7654321.pdf").ReviewReason);
            Assert.False(Entry(catalog, "orphan_11-7654321.pdf").CanPrint);
            Assert.Equal(CatalogGroupKind.Confirmation, Entry(catalog, "mdb_0001.pdf").Group);
        }

        [Fact]
        public void MarkingAndExportAreFoldedFromTheJournalAndAChangedCopyIsNoticed()
        {
            Source("R1.xml", "<dialogfallListe/>");
            Copy("R1_11-1234567.pdf");
            PrintReadyCatalog catalog = new PrintReadyCatalogBuilder().Build(folder);
            // Only one copy exists, so the first group is its account group.
            List<CatalogEntry> account = catalog.Groups[0].Entries;

            int marked;
            string detail;
            Assert.True(DoneMarking.TryMark(catalog, account, true, out marked, out detail));
            Assert.Equal(1, marked);
            Assert.Equal(string.Empty, detail);
            string error;
            Assert.True(new PrintReadyJournal(folder).TryAppend(account, "exported", out error));
            // Two lines are appended: a JSON record that is cut off, and a record for x.pdf, which
            // is not in the catalog, with the action "archived".
            File.AppendAllText(Path.Combine(folder, "print-ready-journal.jsonl"), "{\"action\":\"done\",\n{\"file\":\"x.pdf\",\"action\":\"archived\"}\n");

            // Done and exported states are only visible after a rebuild reads the journal again.
            catalog = new PrintReadyCatalogBuilder().Build(folder);
            CatalogEntry done = Entry(catalog, "R1_11-1234567.pdf");
            Assert.True(done.IsDone && done.IsExported && !done.IsOpen);
            Assert.Equal(Environment.UserName, done.Journal.DoneBy);
            Assert.False(done.ChangedSinceDone);
            // Both appended lines are counted as skipped, yet the journal still counts as
            // readable.
            Assert.Equal(2, catalog.JournalSkippedLines);
            Assert.True(catalog.JournalReadable);

            // Passing false unmarks the entries, and after a rebuild the entry is no longer done.
            Assert.True(DoneMarking.TryMark(catalog, catalog.Groups[0].Entries, false, out marked, out detail));
            Assert.Equal(1, marked);
            catalog = new PrintReadyCatalogBuilder().Build(folder);
            Assert.False(Entry(catalog, "R1_11-1234567.pdf").IsDone);

            Assert.True(DoneMarking.TryMark(catalog, catalog.Groups[0].Entries, true, out marked, out detail));
            // The copy is rewritten after it was marked again, so the next build must report it as
            // changed since done.
            File.WriteAllText(Path.Combine(folder, "print-ready", "R1_11-1234567.pdf"), "%PDF-1.4 rebuilt");
            Assert.True(Entry(new PrintReadyCatalogBuilder().Build(folder), "R1_11-1234567.pdf").ChangedSinceDone);

            catalog.JournalReadable = false;
            // Once the journal is flagged as unreadable, marking is refused.
            Assert.False(DoneMarking.TryMark(catalog, catalog.Groups[0].Entries, false, out marked, out detail));
        }

        [Fact]
        public void HandoffIsWrittenAndReadBack()
        {
            OverviewHandoff handoff = new OverviewHandoff();
            handoff.ReplyFolder = folder;
            handoff.LogPath = Path.Combine(folder, "a b.log");
            handoff.CorrelationId = "c-1";
            // The mode "auto" must read back as not button mode.
            handoff.Mode = "auto";
            handoff.HighlightFiles.Add(Path.Combine(folder, "R1.xml"));
            // The space and the umlaut in these paths must survive the round trip unchanged.
            handoff.HighlightFiles.Add(Path.Combine(folder, "Müller 2.txt"));

            string path = handoff.WriteToTempFile();
            OverviewHandoff read;
            try { read = OverviewHandoff.Read(path); }
            finally { File.Delete(path); }

            Assert.Equal(folder, read.ReplyFolder);
            Assert.Equal(handoff.LogPath, read.LogPath);
            Assert.Equal("c-1", read.CorrelationId);
            Assert.False(read.IsButtonMode);
            Assert.Equal(handoff.HighlightFiles, read.HighlightFiles);
        }

        private void Source(string name, string content)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            // A source younger than two minutes counts as still arriving.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-10));
        }

        private void Copy(string name)
        {
            // Each copy's content includes its own name, so no two copies have the same bytes.
            File.WriteAllText(Path.Combine(folder, "print-ready", name), "%PDF-1.4 " + name);
        }

        private static CatalogEntry Entry(PrintReadyCatalog catalog, string fileName)
        {
            // Find returns null when no entry has that file name.
            return catalog.Entries.Find(e => e.FileName == fileName);
        }

        private static string[] Keys(PrintReadyCatalog catalog)
        {
            return catalog.Groups.ConvertAll(g => g.Key).ToArray();
        }
    }
}
