/*
 * Checks ReadableReplyRenderer, KbFileParser and StandardFontMetrics on the shared samples, plus
 * the rebuild-print-ready command run over a temp folder. Render turns a sample into readable
 * parts and fails with the renderer's reason when there are none. TextOf flattens a part's layout
 * into lines, so assertions can look for content without parsing the PDF. SamplesDirectory is also
 * used by the printing and program tests to find the samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BrataDex.Commands;
using BrataDex.Rendering;
using Xunit;

namespace BrataDex.Tests
{
    /// <summary>Readable KB and clearing documents, through the renderer the receive, print and rebuild jobs
    /// call, over the hand-made samples in shared/samples.</summary>
    public class RenderingTests
    {
        [Fact]
        public void KbReply_GivesOneDocumentPerEmployer_WithNameVsnrAndIncapacityDates()
        {
            IList<ReadablePart> parts = Render("KB_TWO_CASES.txt", Sample("KB_TWO_CASES.txt"));

            // There are two parts, keyed by account in this order.
            Assert.Equal(new[] { "11-1234567", "11-7654321" }, new[] { parts[0].Key, parts[1].Key });
            string first = TextOf(parts[0]);
            Assert.Contains("Muster Max", first);
            Assert.Contains("1234010180", first);
            Assert.Contains("15.06.2026", first);
            Assert.Contains("26.06.2026", first);
            Assert.Contains("Krankheit (K)", first);
            // This is a value that the first employer's document must not carry.
            Assert.DoesNotContain("2345150585", first);
            Assert.Contains("26 Wochen (34)", TextOf(parts[1]));
            // Rendering is deterministic: a second run over the same bytes gives a byte-identical
            // PDF.
            Assert.Equal(parts[0].Pdf, Render("KB_TWO_CASES.txt", Sample("KB_TWO_CASES.txt"))[0].Pdf);
        }

        [Fact]
        public void KbReply_CountMismatchReachesEveryDocumentAsNotice()
        {
            IList<ReadablePart> parts = Render("KB_COUNT_MISMATCH.txt", Sample("KB_COUNT_MISMATCH.txt"));

            Assert.Equal(2, parts.Count);
            for (int index = 0; index < parts.Count; index++)
            {
                // The end-record count notice is repeated in every part, not only in the first.
                Assert.Contains("Die Satzanzahl im Schlusssatz stimmt nicht", TextOf(parts[index]));
            }
        }

        [Fact]
        public void KbReply_FieldPositionsHoldForLatin1AndUtf8WithBom()
        {
            // The family name is replaced by one of the same length, six characters plus four
            // spaces, so every fixed-width field stays at the same character position.
            string text = Encoding.ASCII.GetString(Sample("KB_TWO_CASES.txt")).Replace("Muster    ", "Müßter    ");
            // In Latin-1 each umlaut and ß takes one byte, in UTF-8 two, so UTF-8 shifts later
            // byte offsets by two. Field positions therefore have to hold on decoded characters.
            byte[] latin1 = Encoding.GetEncoding(28591).GetBytes(text);
            // The UTF-8 payload starts with the three-byte preamble, which must not shift the
            // fields.
            byte[] utf8 = new UTF8Encoding(true).GetPreamble();
            utf8 = Concat(utf8, new UTF8Encoding(false).GetBytes(text));

            foreach (byte[] payload in new[] { latin1, utf8 })
            {
                string reason;
                KbFile file = KbFileParser.TryParse(payload, out reason);
                Assert.True(file != null, reason);
                KbCase kbCase = file.Datasets[0].Cases[0];
                Assert.Equal("Müßter", kbCase.FamilyName);
                Assert.Equal("Max", kbCase.GivenName);
                Assert.Equal("Wien", kbCase.Town);
                Assert.Equal("20260615", kbCase.IncapacityFrom);
                // The rendered name shows the family name first, then the given name.
                Assert.Contains("Müßter Max", TextOf(Render("KB.txt", payload)[0]));
            }
        }

        [Fact]
        public void ClearingReply_ShowsAllThreeContentViews_AndAMismatchedAccountGoesUnassignedUnderTheBanner()
        {
            IList<ReadablePart> parts = Render("CM_TWO_CASES.xml", Sample("CM_TWO_CASES.xml"));
            // The unchanged clearing reply yields exactly one part.
            Assert.Equal("11-1234567", Assert.Single(parts).Key);
            string text = TextOf(parts[0]);
            Assert.Contains("CL-0815", text);
            Assert.Contains("01.06.2026", text);
            Assert.Contains("Freier Hinweis", text);
            Assert.Contains("Erinnerung – Clearingfall urgiert", text);

            // One case is moved to another account, and the ANDERE_VERSION message gets unreadable
            // content. The search text must match the sample's newline and six-space indent
            // exactly, or Replace changes nothing.
            string xml = Encoding.UTF8.GetString(Sample("CM_TWO_CASES.xml"))
                .Replace("<wert>1234567</wert>", "<wert>7654321</wert>")
                .Replace("<meldung>\n      <version>ANDERE_VERSION</version>", "<meldung>\n      <version>ANDERE_VERSION</version><inhalt>%%%</inhalt>");
            parts = Render("CM.xml", Encoding.UTF8.GetBytes(xml));
            // The moved case ends up in a second part with an empty key, which is the unassigned
            // part.
            Assert.Equal(new[] { "11-1234567", string.Empty }, new[] { parts[0].Key, parts[1].Key });
            // The bad content is reported in the first part.
            Assert.Contains("ungültige Kodierung", TextOf(parts[0]));
            // The banner is the second draw op on the unassigned part's first page.
            Assert.StartsWith("NICHT ZUGEORDNET", parts[1].Document.Pages[0].Ops[1].Text);
            Assert.Contains("Muster Max", TextOf(parts[1]));
        }

        [Fact]
        public void RebuildPrintReady_WritesOnePdfPerEmployerAndInternFallbacks_SecondRunReportsThemUnchanged()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bratadex-rebuild-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (string name in new[] { "KB_TWO_CASES.txt", "KB_MALFORMED.txt", "CM_TWO_CASES.xml", "CM_MALFORMED.xml", "OTHER.txt", "mitteilung_0001.xml" })
                {
                    string target = Path.Combine(folder, name);
                    File.WriteAllBytes(target, Sample(name));
                    // Replies written in the last two minutes are skipped as possibly still being received.
                    File.SetLastWriteTimeUtc(target, DateTime.UtcNow.AddMinutes(-10));
                }

                // The first run writes the five PDFs. OTHER.txt and the notice produce none, and
                // the two malformed replies count as fallbacks.
                string first = RebuildThroughTheCommand(folder);
                List<string> written = new List<string>();
                foreach (string path in Directory.GetFiles(Path.Combine(folder, "print-ready")))
                {
                    written.Add(Path.GetFileName(path));
                }

                written.Sort(StringComparer.Ordinal);
                Assert.Equal(new[] { "CM_MALFORMED_INTERN.pdf", "CM_TWO_CASES_11-1234567.pdf", "KB_MALFORMED_INTERN.pdf", "KB_TWO_CASES_11-1234567.pdf", "KB_TWO_CASES_11-7654321.pdf" }, written);
                Assert.Contains("rebuild.status=completed-with-fallbacks", first);
                Assert.Contains("rebuild.fallbackFileCount=2", first);

                // A second run over unchanged replies rebuilds nothing and reports all five as
                // unchanged.
                string second = RebuildThroughTheCommand(folder);
                Assert.Contains("rebuild.unchangedFileCount=5", second);
                Assert.Contains("rebuild.rebuiltFileCount=0", second);
            }
            finally
            {
                // The recursive delete removes the test folder; the log file sits outside it.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Measure_GivesThePublishedHelveticaWidths()
        {
            // AFM widths: H 722, e 556, l 222, o 556, Ä 667 (Helvetica); H 722, e 556, l 278, o 611, Ä 722 (Bold).
            Assert.Equal(29.45f, StandardFontMetrics.Measure(LayoutFont.Regular, 10f, "HelloÄ"), 3);
            // Regular: 722+556+222+222+556+667 = 2945 units, times 10 pt / 1000 = 29.45. Bold:
            // 722+556+278+278+611+722 = 3167 units, so 31.67. Both are compared to three decimals.
            Assert.Equal(31.67f, StandardFontMetrics.Measure(LayoutFont.Bold, 10f, "HelloÄ"), 3);
            // Null text measures zero.
            Assert.Equal(0f, StandardFontMetrics.Measure(LayoutFont.Bold, 10f, null));
        }

        private static IList<ReadablePart> Render(string fileName, byte[] payload)
        {
            ReplyContentKind kind;
            string reason;
            // The content kind is not checked; a null result fails the test with the renderer's
            // reason.
            IList<ReadablePart> parts = ReadableReplyRenderer.TryBuildPdfParts(fileName, payload, out kind, out reason);
            Assert.True(parts != null, "no readable parts: " + reason);
            return parts;
        }

        private static string TextOf(ReadablePart part)
        {
            StringBuilder text = new StringBuilder();
            foreach (LayoutPage page in part.Document.Pages)
            {
                foreach (DrawOp op in page.Ops)
                {
                    // This gives one line per draw op across all pages, so a phrase split over two
                    // ops would not be found by Contains.
                    text.Append(op.Text).Append('\n');
                }
            }

            return text.ToString();
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] all = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, all, 0, first.Length);
            Buffer.BlockCopy(second, 0, all, first.Length, second.Length);
            return all;
        }

        private static byte[] Sample(string name)
        {
            return File.ReadAllBytes(Path.Combine(SamplesDirectory(), name));
        }

        /// <summary>shared/samples, found upward from the test assembly (CI puts shared/ beside the clone).</summary>
        internal static string SamplesDirectory()
        {
            // The walk goes from the test binaries' folder up to the root, and the nearest
            // shared/samples wins.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(Path.Combine(dir.FullName, "shared"), "samples");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Reaching the root without a match fails every test that needs the samples.
            throw new DirectoryNotFoundException("shared/samples not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>Job 14 as the program starts it: the registry's command, bound and executed.</summary>
        private static string RebuildThroughTheCommand(string folder)
        {
            // Console.Out is captured because the command reports its counts there as key=value
            // lines.
            BrataDex.Cli.ICommand command = new BrataDex.Cli.CommandRegistry().Resolve("rebuild-print-ready");
            command.Bind(BrataDex.Cli.RawArguments.Parse(new[] { "rebuild-print-ready", "--input-path", folder }));
            System.IO.StringWriter output = new System.IO.StringWriter();
            System.IO.TextWriter original = Console.Out;
            Console.SetOut(output);
            try
            {
                // The exit code must be 0. The log is placed beside the folder and named after it,
                // not inside it.
                Assert.Equal(0, command.Execute(new BrataDex.Cli.CommandContext(null, null, new BrataDex.Logging.Logger(Path.Combine(folder, "..", Path.GetFileName(folder) + ".log")), "t")));
            }
            finally
            {
                Console.SetOut(original);
            }

            return output.ToString();
        }
}
}
