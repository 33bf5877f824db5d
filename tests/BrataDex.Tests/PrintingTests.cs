/*
 * Checks the print-files command and ReceivedFilePrintService against copies of the shared
 * samples. Each test builds a fresh reply folder through ReplyFolder. DryRun runs the registered
 * command with --dry-run into a sibling preview folder. The planning tests compare the PlanFile
 * and PlanCopies decisions with what that dry run wrote, counting PDF pages through PageCount. One
 * test clears DISPLAY to drive the command's non-interactive branch and puts the old value back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrataDex.Cli;
using BrataDex.Cli.Commands;
using BrataDex.Commands;
using BrataDex.Diagnostics;
using BrataDex.Logging;
using BrataDex.Rendering;
using Xunit;

namespace BrataDex.Tests
{
    /// <summary>print-files (jobs 12 and 13) and the print service's decisions, over the hand-made
    /// samples in shared/samples; no printer and no dialog is needed.</summary>
    public class PrintingTests
    {
        /// <summary>
        /// The samples copied into every fresh reply folder. The dry-run test expects output for
        /// each of them except mitteilung_0001.xml.
        /// </summary>
        private static readonly string[] SampleNames =
        {
            "CM_MALFORMED.xml", "CM_TWO_CASES.xml", "KB_MALFORMED.txt", "KB_TWO_CASES.txt", "OTHER.txt", "mitteilung_0001.xml",
        };

        [Fact]
        public void DryRunOverTheSamples_WritesWhatWouldBePrinted_AndSkipsTheNotice()
        {
            // Each call returns a new replies folder under its own GUID-named temp root, so the
            // preview folder, result file and run log made beside it belong to this test alone.
            string replies = ReplyFolder();
            // The preview is a sibling of the replies folder under the same temp root, not a
            // folder inside it.
            string preview = Path.Combine(Path.GetDirectoryName(replies), "preview");
            // UTF-16 text has a zero byte beside each ASCII character; its byte-order mark makes it text.
            File.WriteAllBytes(Path.Combine(replies, "UTF16.txt"), Encoding.Unicode.GetBytes("\uFEFFSeite 1\r\n*** Wechsel\r\nSeite 2\r\n"));

            // The dry run writes its output into the preview folder, and the return value is the
            // command's own exit code.
            int exitCode = DryRun(replies, preview);

            Assert.Equal(0, exitCode);
            List<string> written = new List<string>();
            foreach (string path in Directory.GetFiles(preview))
            {
                written.Add(Path.GetFileName(path));
            }
            // An ordinal sort makes the comparison independent of the order in which
            // Directory.GetFiles returns names.
            written.Sort(StringComparer.Ordinal);
            // KB_TWO_CASES yields one PDF per account key and CM_TWO_CASES yields one. Each
            // malformed reply yields one _INTERN fallback, the two text files keep their names,
            // and the notice yields nothing, so seven inputs give seven outputs.
            Assert.Equal(new string[]
            {
                "CM_MALFORMED_INTERN.pdf", "CM_TWO_CASES_11-1234567.pdf", "KB_MALFORMED_INTERN.pdf",
                "KB_TWO_CASES_11-1234567.pdf", "KB_TWO_CASES_11-7654321.pdf", "OTHER.txt", "UTF16.txt",
            }, written.ToArray());
            // The text copy has its "***" marker turned into a page break.
            string text = File.ReadAllText(Path.Combine(preview, "OTHER.txt"));
            Assert.Contains("\f", text);
            Assert.DoesNotContain("***", text);
            // The whole marker line, text and line break, becomes a single form feed, and the copy
            // stays UTF-16 with its byte-order mark.
            Assert.Equal("\uFEFFSeite 1\r\n\fSeite 2\r\n", Encoding.Unicode.GetString(File.ReadAllBytes(Path.Combine(preview, "UTF16.txt"))));
        }

        [Fact]
        public void PrintingTheFilesOfAResultFileNeedsAnOperatorAtTheScreen()
        {
            string replies = ReplyFolder();
            // The result file sits beside the replies folder and lists one real reply and one path
            // that does not exist.
            string resultFile = Path.Combine(Path.GetDirectoryName(replies), "r.txt");
            ReceivedFileListFile.Write(resultFile, new List<string> { Path.Combine(replies, "KB_TWO_CASES.txt"), Path.Combine(replies, "gone.txt") }, null);
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            // With DISPLAY unset the command sees no screen. The previous value is put back in
            // finally so that later tests, which run one at a time, see the original environment.
            Environment.SetEnvironmentVariable("DISPLAY", null);
            ICommand command = new CommandRegistry().Resolve("print-files");
            // print-files has to reach its decision here with null settings, credentials and
            // logger.
            CommandContext context = new CommandContext(null, null, null, "t");
            try
            {
                command.Bind(RawArguments.Parse(new string[] { "print-files", "--from-result-file", resultFile }));
                // Exit code 1 is expected even though one listed file exists, because the
                // non-interactive check comes out as a Failure report.
                Assert.Equal(1, command.Execute(context));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DISPLAY", display);
            }

            Assert.Equal(BrataDex.Status.ReportKind.Failure, context.Report.Kind);
            Assert.Equal("print.status=skipped-non-interactive", context.Report.Advice.ConsoleMessage);
        }

        [Fact]
        public void PrintService_DecidesEachFileAsTheDryRunWritesIt()
        {
            string replies = ReplyFolder();
            // This file has no byte-order mark and a zero byte in second position, so unlike
            // UTF16.txt in the dry-run test it is planned as non-text.
            File.WriteAllBytes(Path.Combine(replies, "scan.bin"), new byte[] { 0x25, 0x00, 0x01, 0x02 });
            string preview = Path.Combine(Path.GetDirectoryName(replies), "preview");
            // The dry run writes the preview that the plans below are measured against, page for
            // page.
            DryRun(replies, preview);

            PlannedPrintJob kb = ReceivedFilePrintService.PlanFile(Path.Combine(replies, "KB_TWO_CASES.txt"));
            Assert.Equal(PlannedPrintJob.Readable, kb.Decision);
            // The readable plan holds the layout pages of both per-account documents together, so
            // its count equals the pages of the two dry-run PDFs added up.
            Assert.Equal(PageCount(preview, "KB_TWO_CASES_11-1234567.pdf") + PageCount(preview, "KB_TWO_CASES_11-7654321.pdf"),
                kb.LayoutPages.Count);

            PlannedPrintJob malformed = ReceivedFilePrintService.PlanFile(Path.Combine(replies, "KB_MALFORMED.txt"));
            Assert.Equal(PlannedPrintJob.RawCopy, malformed.Decision);
            // The raw copy is split into text sheets, one per page of the _INTERN PDF, and the
            // first line of the first sheet is the unassigned-listing header.
            Assert.Equal(PageCount(preview, "KB_MALFORMED_INTERN.pdf"), malformed.TextSheets.Count);
            Assert.Equal(ReadablePart.UnassignedListingHeader, malformed.TextSheets[0][0]);

            PlannedPrintJob text = ReceivedFilePrintService.PlanFile(Path.Combine(replies, "OTHER.txt"));
            // Splitting on form feeds gives one more piece than there are form feeds: a copy with
            // two form feeds yields three sheets.
            Assert.Equal(PlannedPrintJob.Text, text.Decision);
            // One sheet per page of the dry run's text copy.
            Assert.Equal(File.ReadAllText(Path.Combine(preview, "OTHER.txt")).Split('\f').Length, text.TextSheets.Count);

            PlannedPrintJob binary = ReceivedFilePrintService.PlanFile(Path.Combine(replies, "scan.bin"));
            Assert.Equal(PlannedPrintJob.SkippedNonText, binary.Decision);
            // A skipped file reports IsPrintable as false, so the service does not send it to the
            // printer.
            Assert.False(binary.IsPrintable);
            // receive-all hands unfiltered lists over: the service skips the notice itself.
            Assert.Equal(PlannedPrintJob.SkippedNotice, ReceivedFilePrintService.PlanFile(Path.Combine(replies, "mitteilung_0001.xml")).Decision);
        }

        [Fact]
        public void PlanCopies_PrintsOnlyCopiesThatStillMatchTheirReply()
        {
            string replies = ReplyFolder();
            string kbPath = Path.Combine(replies, "KB_TWO_CASES.txt");
            string malformedPath = Path.Combine(replies, "KB_MALFORMED.txt");
            // The copies live in a print-ready subfolder of the replies, and each request below
            // pairs a copy with the reply it was made from.
            string printReady = Directory.CreateDirectory(Path.Combine(replies, "print-ready")).FullName;
            ReplyContentKind kind;
            string reason;
            // The KB reply is rendered fresh here; parts[0] is written unchanged and serves as the
            // intact copy.
            IList<ReadablePart> parts = ReadableReplyRenderer.TryBuildPdfParts("KB_TWO_CASES.txt", File.ReadAllBytes(kbPath), out kind, out reason);
            string intact = Path.Combine(printReady, "KB_TWO_CASES_11-1234567.pdf");
            File.WriteAllBytes(intact, parts[0].Pdf);
            // Changed after rendering: one byte of the second part differs.
            string changed = Path.Combine(printReady, "KB_TWO_CASES_11-7654321.pdf");
            // Clone leaves parts[1].Pdf untouched while one bit of the middle byte is flipped in
            // the copy written to disk.
            byte[] altered = (byte[])parts[1].Pdf.Clone();
            altered[altered.Length / 2] ^= 0x20;
            File.WriteAllBytes(changed, altered);
            bool isText;
            string raw = Path.Combine(printReady, "KB_MALFORMED_INTERN.pdf");
            // The raw fallback copy is built from the malformed reply's bytes under the
            // unassigned-listing header; isText is not checked.
            File.WriteAllBytes(raw, PrintReadyPdfFormatter.Build(File.ReadAllBytes(malformedPath), ReadablePart.UnassignedListingHeader, out isText));

            // The fourth request names a copy that was never written.
            IList<PlannedPrintJob> jobs = ReceivedFilePrintService.PlanCopies(new List<PrintCopyRequest>
            {
                new PrintCopyRequest(intact, kbPath),
                new PrintCopyRequest(changed, kbPath),
                new PrintCopyRequest(raw, malformedPath),
                new PrintCopyRequest(Path.Combine(printReady, "gone.pdf"), kbPath),
            });

            // Only the byte-identical copy and the raw copy pass. The altered copy and the missing
            // one are refused.
            Assert.Equal(new bool[] { true, false, true, false },
                new bool[] { jobs[0].IsPrintable, jobs[1].IsPrintable, jobs[2].IsPrintable, jobs[3].IsPrintable });
            // A refused copy still reports its file name.
            Assert.Equal("KB_TWO_CASES_11-7654321.pdf", jobs[1].CopyName);
            Assert.Equal(parts[0].Document.Pages.Count, jobs[0].LayoutPages.Count);
            Assert.Equal(PlannedPrintJob.RawCopy, jobs[2].Decision);
            // A copy that cannot be read is planned as Unreadable rather than skipped.
            Assert.Equal(PlannedPrintJob.Unreadable, jobs[3].Decision);
        }

        /// <summary>
        /// Shared by both dry-run tests: it binds print-files with the input folder, --dry-run and
        /// the output path, logs to run.log beside the replies folder, and returns the exit code.
        /// </summary>
        private static int DryRun(string replies, string preview)
        {
            ICommand command = new CommandRegistry().Resolve("print-files");
            command.Bind(RawArguments.Parse(new string[] { "print-files", "--input-path", replies, "--dry-run", "--output-path", preview }));
            CommandContext context = new CommandContext(null, null, new Logger(Path.Combine(Path.GetDirectoryName(replies), "run.log")), "t");
            return command.Execute(context);
        }

        /// <summary>Pages of a PDF written by PdfDocumentWriter or PrintReadyPdfFormatter.</summary>
        private static int PageCount(string folder, string name)
        {
            // Code page 28591 (ISO-8859-1) maps each byte to exactly one character, so binary PDF
            // content survives as a string that can be searched for markers.
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Path.Combine(folder, name)));
            // The trailing " /" in the marker leaves out "/Type /Pages". Splitting a text that has
            // two page objects gives three pieces, so the count is 2.
            return pdf.Split(new string[] { "/Type /Page /" }, StringSplitOptions.None).Length - 1;
        }

        /// <summary>A fresh folder holding the samples this area uses.</summary>
        private static string ReplyFolder()
        {
            // GUID format N gives 32 hex digits without hyphens, so each call gets a root that no
            // other call shares.
            string replies = Path.Combine(Path.Combine(Path.GetTempPath(), "bratadex-printing-" + Guid.NewGuid().ToString("N")), "replies");
            Directory.CreateDirectory(replies);
            string samples = RenderingTests.SamplesDirectory();
            foreach (string name in SampleNames)
            {
                // File.Copy without overwrite is enough here because the folder was just created
                // and is empty.
                File.Copy(Path.Combine(samples, name), Path.Combine(replies, name));
            }
            return replies;
        }
    }
}
