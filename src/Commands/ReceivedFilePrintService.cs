using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Windows.Forms;
using BrataDex.Logging;
using BrataDex.Notifications;
using BrataDex.Rendering;

namespace BrataDex.Commands
{
    /// <summary>
    /// Prints received replies through one printer dialog. Each file is printed as the dry run of
    /// <see cref="PrintFilesCommand"/> writes it: its readable per-employer documents, else the raw
    /// _INTERN copy, else the text with its page breaks; non-text files and notices are skipped.
    /// The pages are drawn with System.Drawing.Printing from the same layout the PDFs are written from.
    /// </summary>
    internal static class ReceivedFilePrintService
    {
        // Geometry of the Courier sheets of PrintReadyPdfFormatter, in points from the top left.
        private const float SheetMargin = 36f;
        private const float SheetFirstBaseline = 45f;
        private const float SheetLineHeight = 11f;
        private const float SheetFontSize = 9f;

        // Arial and Courier New have the metrics of Helvetica and Courier, the PDFs' fonts.
        private const string SansFamily = "Arial";
        private const string MonospaceFamily = "Courier New";
        private const float TextScale = 100f;

        private static readonly Dictionary<string, float> BaselineRatios = new Dictionary<string, float>();

        private static readonly Encoding WinAnsi = Encoding.GetEncoding(
            1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);

        public static PrintReceivedFilesResult PrintWithPrinterSelection(IList<string> files, Logger logger)
        {
            if (!DialogSuppression.IsInteractiveSession())
            {
                Log(logger, "event=print-skipped reason=non-interactive fileCount=" + files.Count + ".");
                return new PrintReceivedFilesResult(PrintStatuses.SkippedNonInteractive, string.Empty, 0, 0, 0, string.Empty);
            }

            List<PlannedPrintJob> jobs = new List<PlannedPrintJob>();
            StringBuilder warnings = new StringBuilder();
            for (int i = 0; i < files.Count; i++)
            {
                PlannedPrintJob job;
                try
                {
                    job = PlanFile(files[i]);
                }
                catch (Exception ex)
                {
                    job = new PlannedPrintJob(Path.GetFileName(files[i]), PlannedPrintJob.Unreadable, null, null);
                    AddWarning(warnings, "Print preparation failed for " + files[i] + ": " + ex.Message);
                }

                if (job.Decision == PlannedPrintJob.SkippedNonText)
                {
                    AddWarning(warnings, "Skipped non-text file: " + files[i]);
                }
                jobs.Add(job);
            }

            return PrintJobs(jobs, null, warnings, files.Count == 0, logger);
        }

        /// <summary>
        /// Checks each print-ready copy of the overview against what its source reply renders to now;
        /// only a copy whose bytes still match is printable, and it prints from the fresh layout.
        /// </summary>
        public static IList<PlannedPrintJob> PlanCopies(IList<PrintCopyRequest> requests)
        {
            List<PlannedPrintJob> jobs = new List<PlannedPrintJob>();
            for (int i = 0; i < requests.Count; i++)
            {
                try
                {
                    jobs.Add(PlanCopy(requests[i]));
                }
                catch (Exception)
                {
                    // A copy or reply that cannot be read now is reported by name, not thrown.
                    jobs.Add(new PlannedPrintJob(requests[i].CopyName, PlannedPrintJob.Unreadable, null, null));
                }
            }

            return jobs;
        }

        public static PrintReceivedFilesResult PrintPlanned(IList<PlannedPrintJob> jobs, IWin32Window owner, Logger logger)
        {
            if (!DialogSuppression.IsInteractiveSession())
            {
                Log(logger, "event=print-skipped reason=non-interactive fileCount=" + jobs.Count + ".");
                return new PrintReceivedFilesResult(PrintStatuses.SkippedNonInteractive, string.Empty, 0, 0, 0, string.Empty);
            }

            StringBuilder warnings = new StringBuilder();
            for (int i = 0; i < jobs.Count; i++)
            {
                if (!jobs[i].IsPrintable)
                {
                    AddWarning(warnings, "Copy not printed (" + jobs[i].Decision + "): " + jobs[i].CopyName);
                }
            }

            return PrintJobs(jobs, owner, warnings, jobs.Count == 0, logger);
        }

        /// <summary>
        /// The per-file decision, in the order of the dry run: readable parts, then the raw _INTERN
        /// copy of an unreadable KB or clearing reply, then text; non-text files and notices are
        /// skipped.
        /// </summary>
        internal static PlannedPrintJob PlanFile(string path)
        {
            string fileName = Path.GetFileName(path);
            // Callers such as receive-all pass unfiltered lists, so notices are filtered here too.
            if (!ReplyPrintPolicy.IsPrintableReplyFile(path))
            {
                return new PlannedPrintJob(fileName, PlannedPrintJob.SkippedNotice, null, null);
            }

            byte[] rawContent = File.ReadAllBytes(path);
            ReplyContentKind kind;
            string diagnostic;
            // TryBuildPdfParts, not TryLayoutParts: a part that fails to serialize falls back as in
            // the dry run.
            IList<ReadablePart> parts = ReadableReplyRenderer.TryBuildPdfParts(fileName, rawContent, out kind, out diagnostic);
            if (parts != null)
            {
                List<LayoutPage> pages = new List<LayoutPage>();
                for (int i = 0; i < parts.Count; i++)
                {
                    pages.AddRange(parts[i].Document.Pages);
                }
                return new PlannedPrintJob(fileName, PlannedPrintJob.Readable, pages, null);
            }

            if (!PrinterPageBreakFormatter.IsLikelyTextPayload(rawContent))
            {
                return new PlannedPrintJob(fileName, PlannedPrintJob.SkippedNonText, null, null);
            }

            if (ReceivedReplyClassifier.HasReadableLayout(kind))
            {
                return new PlannedPrintJob(fileName, PlannedPrintJob.RawCopy, null,
                    BuildTextSheets(rawContent, ReadablePart.UnassignedListingHeader));
            }

            return new PlannedPrintJob(fileName, PlannedPrintJob.Text, null, BuildTextSheets(rawContent, null));
        }

        private static PlannedPrintJob PlanCopy(PrintCopyRequest request)
        {
            byte[] copy = File.ReadAllBytes(request.PdfPath);
            byte[] rawContent = File.ReadAllBytes(request.SourcePath);
            ReplyContentKind kind;
            string diagnostic;
            IList<ReadablePart> parts = ReadableReplyRenderer.TryBuildPdfParts(
                Path.GetFileName(request.SourcePath), rawContent, out kind, out diagnostic);
            if (parts != null)
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    if (SameBytes(parts[i].Pdf, copy))
                    {
                        return new PlannedPrintJob(request.CopyName, PlannedPrintJob.Readable, parts[i].Document.Pages, null);
                    }
                }
                return new PlannedPrintJob(request.CopyName, PlannedPrintJob.NotMatching, null, null);
            }

            // The raw copies are written by ReceivedFileStorage: with the INTERN header for an
            // unreadable KB or clearing reply, without one for any other reply.
            string header = ReceivedReplyClassifier.HasReadableLayout(kind) ? ReadablePart.UnassignedListingHeader : null;
            bool isText;
            byte[] expected = PrintReadyPdfFormatter.Build(rawContent, header, out isText);
            if (isText && SameBytes(expected, copy))
            {
                return new PlannedPrintJob(request.CopyName, header == null ? PlannedPrintJob.Text : PlannedPrintJob.RawCopy,
                    null, BuildTextSheets(rawContent, header));
            }

            return new PlannedPrintJob(request.CopyName, PlannedPrintJob.NotMatching, null, null);
        }

        private static PrintReceivedFilesResult PrintJobs(IList<PlannedPrintJob> jobs, IWin32Window owner,
            StringBuilder warnings, bool noFiles, Logger logger)
        {
            int skipped = 0;
            int printable = 0;
            for (int i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].IsPrintable)
                {
                    printable++;
                }
                else
                {
                    skipped++;
                }
            }

            // Nothing to print: the dialog is not shown.
            if (printable == 0)
            {
                string status = noFiles ? PrintStatuses.SkippedNoFiles : PrintStatuses.SkippedNoPrintableFiles;
                Log(logger, "event=print-skipped reason=" + status + " skipped=" + skipped + ".");
                return new PrintReceivedFilesResult(status, string.Empty, 0, 0, skipped, warnings.ToString());
            }

            PrinterSettings printer;
            try
            {
                printer = ChoosePrinter(owner);
            }
            catch (Exception ex)
            {
                // No printer installed or no dialog possible: nothing reaches a printer.
                Log(logger, "event=print-dialog-failed message=" + ex.Message + ".");
                AddWarning(warnings, "Printer dialog failed: " + ex.Message);
                return new PrintReceivedFilesResult(PrintStatuses.Failed, string.Empty, 0, 0, skipped, warnings.ToString());
            }

            if (printer == null)
            {
                Log(logger, "event=print-cancelled printable=" + printable + ".");
                return new PrintReceivedFilesResult(PrintStatuses.Cancelled, string.Empty, 0, 0, skipped, warnings.ToString());
            }

            int printed = 0;
            int readable = 0;
            int failed = 0;
            for (int i = 0; i < jobs.Count; i++)
            {
                if (!jobs[i].IsPrintable)
                {
                    continue;
                }

                try
                {
                    PrintJob(jobs[i], printer);
                    printed++;
                    if (jobs[i].Decision == PlannedPrintJob.Readable)
                    {
                        readable++;
                    }
                    Log(logger, "event=print-job-sent printer=" + printer.PrinterName + " layout=" + jobs[i].Decision
                        + " file=" + jobs[i].CopyName + ".");
                }
                catch (Exception ex)
                {
                    failed++;
                    AddWarning(warnings, "Print failed for " + jobs[i].CopyName + ": " + ex.Message);
                    Log(logger, "event=print-job-failed printer=" + printer.PrinterName + " file=" + jobs[i].CopyName
                        + " message=" + ex.Message + ".");
                }
            }

            // Notices are skipped by design and raise no warning; anything else not printed does.
            string finalStatus = printed == 0
                ? PrintStatuses.Failed
                : (failed > 0 || warnings.Length > 0 ? PrintStatuses.PrintedWithWarnings : PrintStatuses.Printed);
            Log(logger, "event=print-complete status=" + finalStatus + " printer=" + printer.PrinterName + " printed=" + printed
                + " readable=" + readable + " skipped=" + skipped + " failed=" + failed + ".");
            return new PrintReceivedFilesResult(finalStatus, printer.PrinterName, printed, readable, skipped + failed, warnings.ToString());
        }

        /// <summary>The printer dialog, shown once per run; null when the operator cancels.</summary>
        private static PrinterSettings ChoosePrinter(IWin32Window owner)
        {
            using (PrintDialog dialog = new PrintDialog())
            {
                dialog.UseEXDialog = true;
                dialog.AllowSomePages = false;
                dialog.AllowSelection = false;
                dialog.PrinterSettings = new PrinterSettings();
                DialogResult answer = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
                return answer == DialogResult.OK ? dialog.PrinterSettings : null;
            }
        }

        /// <summary>One print job per file, A4 portrait like the PDFs.</summary>
        private static void PrintJob(PlannedPrintJob job, PrinterSettings printer)
        {
            using (PrintDocument document = new PrintDocument())
            {
                document.PrinterSettings = printer;
                document.DocumentName = job.CopyName;
                // No progress window: the dialog was the operator's one step.
                document.PrintController = new StandardPrintController();
                PaperSize a4 = FindA4(printer);
                if (a4 != null)
                {
                    document.DefaultPageSettings.PaperSize = a4;
                }
                document.DefaultPageSettings.Landscape = false;
                document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

                int pageCount = job.LayoutPages != null ? job.LayoutPages.Count : job.TextSheets.Count;
                int pageIndex = 0;
                document.PrintPage += delegate(object sender, PrintPageEventArgs e)
                {
                    // An empty document still prints one blank page, as its PDF has one.
                    if (pageIndex < pageCount)
                    {
                        DrawPage(e.Graphics, e.PageSettings, job, pageIndex);
                    }
                    pageIndex++;
                    e.HasMorePages = pageIndex < pageCount;
                };
                document.Print();
            }
        }

        private static PaperSize FindA4(PrinterSettings printer)
        {
            foreach (PaperSize size in printer.PaperSizes)
            {
                if (size.Kind == PaperKind.A4)
                {
                    return size;
                }
            }

            return null;
        }

        private static void DrawPage(Graphics graphics, PageSettings pageSettings, PlannedPrintJob job, int pageIndex)
        {
            // The layout is in points from the paper's top left; the printer's origin is its
            // printable area, so move back by the hard margins (hundredths of an inch).
            graphics.PageUnit = GraphicsUnit.Point;
            graphics.TranslateTransform(-pageSettings.HardMarginX * 0.72f, -pageSettings.HardMarginY * 0.72f);
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;

            if (job.LayoutPages != null)
            {
                IList<DrawOp> ops = job.LayoutPages[pageIndex].Ops;
                for (int i = 0; i < ops.Count; i++)
                {
                    DrawOperation(graphics, ops[i]);
                }
                return;
            }

            string[] lines = job.TextSheets[pageIndex];
            for (int i = 0; i < lines.Length; i++)
            {
                string line = ToWinAnsi(lines[i]);
                if (line.Length > 0)
                {
                    DrawText(graphics, MonospaceFamily, FontStyle.Regular, null, SheetFontSize, 0f, SheetMargin,
                        SheetFirstBaseline + (i * SheetLineHeight), line);
                }
            }
        }

        private static void DrawOperation(Graphics graphics, DrawOp op)
        {
            Color color = GrayColor(op.Gray);
            switch (op.Kind)
            {
                case DrawOpKind.Fill:
                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        graphics.FillRectangle(brush, op.X, op.Y, op.Width, op.Height);
                    }
                    break;
                case DrawOpKind.Rule:
                    // A butt-capped PDF stroke is this rectangle; Mono moves pen lines by half a
                    // point, fills it does not.
                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        graphics.FillRectangle(brush, op.X, op.Y - (op.Size / 2f), op.Width, op.Size);
                    }
                    break;
                case DrawOpKind.Text:
                    if (op.Text.Length != 0)
                    {
                        DrawText(graphics, SansFamily, op.Font == LayoutFont.Bold ? FontStyle.Bold : FontStyle.Regular,
                            op.Font, op.Size, op.Gray, op.X, op.Y, op.Text);
                    }
                    break;
            }
        }

        /// <summary>
        /// Draws text with its baseline at y and every glyph at the x the PDF gives it: the
        /// library's own layout rounds and kerns advances, so each glyph is placed from the
        /// Helvetica widths the composer measured with (Courier: 600/1000 of the size).
        /// The font is sized in World units: Mono draws a Point-sized font on a printer page at
        /// the display resolution over 72 whatever PageUnit says, while World units follow PageUnit
        /// as lines do. The text is drawn TextScale times larger under a 1/TextScale transform,
        /// so no position is rounded to whole points.
        /// </summary>
        private static void DrawText(Graphics graphics, string familyName, FontStyle style, LayoutFont? metrics,
            float size, float gray, float x, float baseline, string text)
        {
            GraphicsState state = graphics.Save();
            try
            {
                graphics.TranslateTransform(x, baseline - (BaselineRatio(familyName, style) * size));
                graphics.ScaleTransform(1f / TextScale, 1f / TextScale);
                using (FontFamily family = ResolveFamily(familyName))
                using (Font font = new Font(family, size * TextScale, style, GraphicsUnit.World))
                using (SolidBrush brush = new SolidBrush(GrayColor(gray)))
                {
                    float advance = 0f;
                    for (int i = 0; i < text.Length; i++)
                    {
                        string glyph = text[i].ToString();
                        if (text[i] != ' ')
                        {
                            graphics.DrawString(glyph, font, brush, advance * TextScale, 0f, StringFormat.GenericTypographic);
                        }
                        advance += metrics.HasValue ? StandardFontMetrics.Measure(metrics.Value, size, glyph) : size * 0.6f;
                    }
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// Where the drawing library puts the baseline below the top it is given, per unit of font
        /// size. It differs by engine (GDI+ uses the cell ascent, Mono's Pango the font's ascender),
        /// so it is measured once: the bottom of an "H" drawn at two sizes on a bitmap.
        /// </summary>
        private static float BaselineRatio(string familyName, FontStyle style)
        {
            string key = familyName + "|" + style;
            float ratio;
            lock (BaselineRatios)
            {
                if (BaselineRatios.TryGetValue(key, out ratio))
                {
                    return ratio;
                }
            }

            ratio = (MeasureBaseline(familyName, style, 400f) - MeasureBaseline(familyName, style, 200f)) / 200f;
            lock (BaselineRatios)
            {
                BaselineRatios[key] = ratio;
            }
            return ratio;
        }

        private static int MeasureBaseline(string familyName, FontStyle style, float size)
        {
            using (Bitmap bitmap = new Bitmap(400, 520))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (FontFamily family = ResolveFamily(familyName))
            using (Font font = new Font(family, size, style, GraphicsUnit.World))
            {
                graphics.PageUnit = GraphicsUnit.Pixel;
                graphics.Clear(Color.White);
                graphics.DrawString("H", font, Brushes.Black, 0f, 0f, StringFormat.GenericTypographic);
                // The lowest inked row is the baseline: H has no overshoot.
                for (int y = bitmap.Height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < bitmap.Width; x += 2)
                    {
                        if (bitmap.GetPixel(x, y).R < 128)
                        {
                            return y + 1;
                        }
                    }
                }
            }

            return 0;
        }

        private static FontFamily ResolveFamily(string name)
        {
            try
            {
                return new FontFamily(name);
            }
            catch (ArgumentException)
            {
                return new FontFamily(name == MonospaceFamily
                    ? GenericFontFamilies.Monospace
                    : GenericFontFamilies.SansSerif);
            }
        }

        /// <summary>PDF gray: 0 is black, 1 is white.</summary>
        private static Color GrayColor(float gray)
        {
            int level = (int)Math.Round(Math.Max(0f, Math.Min(1f, gray)) * 255f);
            return Color.FromArgb(level, level, level);
        }

        /// <summary>The Courier PDF shows its lines in WinAnsi, with control characters dropped.</summary>
        private static string ToWinAnsi(string line)
        {
            string folded = WinAnsi.GetString(WinAnsi.GetBytes(line ?? string.Empty));
            StringBuilder kept = new StringBuilder(folded.Length);
            for (int i = 0; i < folded.Length; i++)
            {
                if (folded[i] >= ' ' && folded[i] != 127)
                {
                    kept.Append(folded[i]);
                }
            }

            return kept.ToString();
        }

        /// <summary>Pages text as PrintReadyPdfFormatter.Build does, so the sheets match its PDF.</summary>
        private static IList<string[]> BuildTextSheets(byte[] payload, string sheetHeader)
        {
            return PrintReadyPdfFormatter.BuildTextSheets(payload, PrintReadyPdfFormatter.BuildHeader(sheetHeader));
        }

        private static bool SameBytes(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static void AddWarning(StringBuilder warnings, string message)
        {
            if (warnings.Length > 0)
            {
                warnings.Append(" | ");
            }
            warnings.Append(message);
        }

        private static void Log(Logger logger, string message)
        {
            if (logger != null)
            {
                logger.Info(message);
            }
        }
    }
}
