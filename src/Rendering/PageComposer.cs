using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrataDex.Rendering
{
    /// <summary>
    /// Page-based layout for the readable reply documents: title block, section headings, nested headings,
    /// label/value rows, paragraphs, note boxes, small print and tables, all measured with
    /// <see cref="StandardFontMetrics"/> and folded to WinAnsi.
    ///
    /// Layout contract (driven top-down by the data builders, which emit content in reading order only and never
    /// position anything): call any mix of <see cref="Banner"/>, then the body methods
    /// (<see cref="DocumentTitle"/>, <see cref="Section"/>, <see cref="SubHeading"/>, <see cref="Field"/>,
    /// <see cref="Paragraph"/>, <see cref="Notice"/>, <see cref="SmallPrint"/>, <see cref="Table"/>), letting
    /// the composer start a new page automatically whenever one more line would push past the bottom margin. The
    /// footer (employer label and source-file note on the left; "Seite x von N" on the right) is added once, at
    /// <see cref="Finish"/>, after the total page count is known.
    /// </summary>
    internal sealed class PageComposer
    {
        /// <summary>
        /// Upper bound on pages per document. NewPage throws InvalidOperationException once this
        /// many exist, and ReadableReplyRenderer turns that into its render-error fallback.
        /// </summary>
        public const int MaxPages = 5000;

        // All positions are top-of-the-page coordinates (y increases downward, like `System.Drawing`); the converter to
        // PDF's bottom-up space happens once, in <see cref="PdfDocumentWriter"/>.
        private const float MarginLeft = 56f;
        private const float MarginRight = 56f;
        private const float MarginTop = 50f;
        // Body stops a little above the footer rule.
        private const float ContentBottom = 772f;
        private const float FooterRuleY = 786f;
        /// <summary>
        /// The footer holds at most four lines, so its last baseline is at 797 + 3 × 9.5 = 825.5.
        /// </summary>
        private const float FooterFirstBaseline = 797f;
        private const float BodySize = 9.5f;
        private const float BodyLeading = 12.5f;
        private const float LabelSize = 9f;
        private const float LabelGray = 0.35f;
        private const float SmallSize = 7.5f;
        private const float SmallLeading = 9.5f;
        private const float SmallGray = 0.4f;
        private const float TitleSize = 16f;
        private const float SectionSize = 10f;
        private const float SectionBarHeight = 17f;
        private const float TableHeaderSize = 8.5f;
        private const float Indent = 8f;
        private const float LabelColumnWidth = 140f;
        private const float RowGap = 2.5f;

        private readonly string documentTitle;
        private readonly string sourceFileName;
        private readonly string employerLabel;
        private readonly List<LayoutPage> pages;

        private LayoutPage currentPage;
        private float cursorY;
        private bool pageHasContent;
        private bool substituted;

        public PageComposer(string documentTitle, string sourceFileName, string employerLabel)
        {
            this.documentTitle = documentTitle ?? string.Empty;
            this.sourceFileName = sourceFileName ?? string.Empty;
            this.employerLabel = employerLabel ?? string.Empty;
            this.pages = new List<LayoutPage>();
            this.ContinuationHeading = string.Empty;
        }

        /// <summary>Heading repeated at the top of a page that breaks off a body block mid-way. Empty when no
        /// block-spanning content is in use.</summary>
        public string ContinuationHeading
        {
            get;
            set;
        }

        /// <summary>
        /// Hardcoded. It must stay in step with MarginLeft and ContentRight: 56 + 483 = 539.
        /// </summary>
        private static float ContentWidth
        {
            get { return 483f; }
        }

        private static float ContentRight
        {
            // The right edge of all content, equal to MarginLeft + ContentWidth. Right-aligned
            // text is positioned against it.
            get { return 539f; }
        }

        /// <summary>
        /// Starts a new page unless the current one is still empty — in which case the very first call on a
        /// freshly constructed composer just opens page 1, and a redundant second call is a no-op rather than
        /// leaving an accidentally blank page behind.
        /// </summary>
        public void StartPage()
        {
            // Without this guard, a second StartPage on an untouched page would leave a blank page
            // in the output.
            if (currentPage != null && !pageHasContent)
            {
                return;
            }

            NewPage(false);
        }

        /// <summary>
        /// Full-width banner bar across the page, for messages that have to stand out above the normal content
        /// flow (e.g. the leading notice on an unassigned part): dark-gray fill, white bold text, wrapped to fit
        /// the content width. Draws on the current page, starting a fresh one first if there is no page yet.
        /// </summary>
        public void Banner(string text)
        {
            // Wraps to the content width minus 8 points of inner padding on each side: 483 − 16 =
            // 467.
            IList<string> lines = this.Wrap(text, LayoutFont.Bold, 10.5f, ContentWidth - 2 * 8f);
            // Each line takes 13 points plus 10 points of top and bottom padding. Two lines give a
            // 36-point bar.
            float height = (lines.Count * (BodyLeading + 0.5f) + 10f);
            // The 6-point gap below the bar is reserved with it, so the bar never ends flush
            // against the bottom margin.
            this.EnsureSpace(height + 6f);
            // A 0.25 gray fill under text drawn at gray 1 (white).
            this.Add(DrawOp.ForFill(MarginLeft, this.cursorY, ContentWidth, height, 0.25f));
            for (int i = 0; i < lines.Count; i++)
            {
                // The first baseline sits 5 points of padding plus one 10.5-point font size below
                // the bar's top.
                this.Add(DrawOp.ForText(MarginLeft + 8f, this.cursorY + 5f + 10.5f + (i * (BodyLeading + 0.5f)), LayoutFont.Bold, 10.5f, 1f, lines[i]));
            }

            this.cursorY += height + 6f;
        }

        /// <summary>The one-per-document title block, with an optional badge on its right (bold text on a light
        /// fill) and an optional one-liner under the title, closed by a rule.</summary>
        public void DocumentTitle(string title, string badge, string subtitle)
        {
            float badgeWidth = 0f;
            string badgeFolded = this.Fold(badge);
            if (badgeFolded.Length > 0)
            {
                // Adds 5 points of padding on each side of the badge text, matching the +5 text
                // offset below.
                badgeWidth = StandardFontMetrics.Measure(LayoutFont.Bold, BodySize, badgeFolded) + 10f;
            }

            // The title wraps narrower when a badge is present, keeping 12 points clear of it.
            IList<string> titleLines = this.Wrap(title, LayoutFont.Bold, TitleSize, ContentWidth - badgeWidth - 12f);
            IList<string> subtitleLines = string.IsNullOrEmpty(subtitle) ? new List<string>() : this.Wrap(subtitle, LayoutFont.Regular, BodySize, ContentWidth);
            // Reserves the whole title block at once, so it never splits. The extra 20 covers the
            // 1 + 6 + 10 points of gaps and the rule.
            this.EnsureSpace((titleLines.Count * 20f) + (subtitleLines.Count * BodyLeading) + 20f);
            if (badgeWidth > 0f)
            {
                // The badge aligns with the first title line only. Later title lines run beneath
                // it.
                this.Add(DrawOp.ForFill(ContentRight - badgeWidth, this.cursorY + 1f, badgeWidth, SectionBarHeight, 0.86f));
                this.Add(DrawOp.ForText(ContentRight - badgeWidth + 5f, this.cursorY + 13f, LayoutFont.Bold, BodySize, 0f, badgeFolded));
            }

            for (int i = 0; i < titleLines.Count; i++)
            {
                this.Add(DrawOp.ForText(MarginLeft, this.cursorY + TitleSize, LayoutFont.Bold, TitleSize, 0f, titleLines[i]));
                this.cursorY += 20f;
            }

            this.cursorY += 1;
            for (int i = 0; i < subtitleLines.Count; i++)
            {
                this.Add(DrawOp.ForText(MarginLeft, this.cursorY + BodySize, LayoutFont.Regular, BodySize, LabelGray, subtitleLines[i]));
                this.cursorY += BodyLeading;
            }

            this.cursorY += 6f;
            this.Add(DrawOp.ForRule(MarginLeft, this.cursorY, ContentWidth, 1f, 0.2f));
            this.cursorY += 10f;
        }

        /// <summary>A top-level heading: a full gray bar with a stronger left accent. The two-argument overload
        /// adds a right-aligned, small tag inside the same bar.</summary>
        public void Section(string heading)
        {
            this.Section(heading, string.Empty);
        }

        public void Section(string heading, string rightTag)
        {
            string folded = this.Fold(heading);
            string foldedRightTag = this.Fold(rightTag);
            // The 8-point gap is skipped at the top of a page, so a heading there starts exactly
            // at the top margin.
            if (this.pageHasContent)
            {
                this.cursorY += 8f;
            }

            // Reserves the bar plus 30 points. The bar advances 22, which leaves 25 points (two
            // body lines), so a heading is never stranded at the page foot without content under
            // it.
            this.EnsureSpace(SectionBarHeight + 30f);
            this.Add(DrawOp.ForFill(MarginLeft, this.cursorY, ContentWidth, SectionBarHeight, 0.9f));
            this.Add(DrawOp.ForFill(MarginLeft, this.cursorY, 3f, SectionBarHeight, 0.3f));
            this.Add(DrawOp.ForText(MarginLeft + 9f, this.cursorY + 12f, LayoutFont.Bold, SectionSize, 0f, folded));
            if (foldedRightTag.Length > 0)
            {
                float tagWidth = StandardFontMetrics.Measure(LayoutFont.Bold, LabelSize, foldedRightTag);
                // Right-aligned 6 points inside the bar's right end.
                this.Add(DrawOp.ForText(ContentRight - 6f - tagWidth, this.cursorY + 12f, LayoutFont.Bold, LabelSize, 0, foldedRightTag));
            }

            // The 17-point bar plus a 5-point gap.
            this.cursorY += 22f;
        }

        /// <summary>A nested heading inside a section, with a light rule under it.
        /// </summary>
        public void SubHeading(string text)
        {
            IList<string> lines = this.Wrap(text, LayoutFont.Bold, BodySize, ContentWidth - Indent);
            if (this.pageHasContent)
            {
                this.cursorY += 4f;
            }

            // Keeps the heading, its rule and two following body lines (25 points) on one page.
            this.EnsureSpace((lines.Count * BodyLeading) + 4f + 25f);
            for (int i = 0; i < lines.Count; i++)
            {
                this.Add(DrawOp.ForText(MarginLeft + Indent, this.cursorY + BodySize, LayoutFont.Bold, BodySize, 0f, lines[i]));
                this.cursorY += BodyLeading;
            }

            this.Add(DrawOp.ForRule(MarginLeft + Indent, this.cursorY + 1f, ContentWidth - Indent, 0.4f, 0.7f));
            this.cursorY += 4f;
        }

        /// <summary>
        /// A label/value row: label in small gray, value in normal body text, with a fixed label column so several
        /// rows stay aligned. A value too long for the remaining width wraps inside its own column.
        /// </summary>
        public void Field(string label, string value)
        {
            float column1 = MarginLeft + Indent;
            float column2 = column1 + LabelColumnWidth;
            // The value column starts at 56 + 8 + 140 = 204, leaving 539 − 204 = 335 points.
            float column2Width = ContentRight - column2;
            // Labels wrap 8 points short of the label column, so they never touch the value text.
            IList<string> labelLines = this.Wrap(label, LayoutFont.Regular, LabelSize, LabelColumnWidth - Indent);
            IList<string> valueLines = this.Wrap(value, LayoutFont.Regular, BodySize, column2Width);
            int lineCount = Math.Max(labelLines.Count, valueLines.Count);
            // Only the first three lines are reserved up front. Longer rows break across pages
            // line by line through the EnsureSpace inside the loop. A five-line value reserves 3 ×
            // 12.5 + 2.5 = 40 points.
            this.EnsureSpace(Math.Min(lineCount, 3) * BodyLeading + RowGap);
            for (int i = 0; i < lineCount; i++)
            {
                if (i > 0)
                {
                    this.EnsureSpace(BodyLeading);
                }

                if (i < labelLines.Count)
                {
                    // The label uses the BodySize baseline offset, not LabelSize, so the label and
                    // value sit on the same baseline.
                    this.Add(DrawOp.ForText(column1, this.cursorY + BodySize, LayoutFont.Regular, LabelSize, LabelGray, labelLines[i]));
                }

                if (i < valueLines.Count)
                {
                    this.Add(DrawOp.ForText(column2, this.cursorY + BodySize, LayoutFont.Regular, BodySize, 0f, valueLines[i]));
                }

                this.cursorY += BodyLeading;
            }

            this.cursorY += RowGap;
        }

        /// <summary>A wrapped body-text paragraph.</summary>
        public void Paragraph(string text)
        {
            IList<string> lines = this.Wrap(text, LayoutFont.Regular, BodySize, ContentWidth - Indent);
            // The first two lines must fit together, which avoids a lone first line at the page
            // foot. Later lines break individually.
            this.EnsureSpace(Math.Min(lines.Count, 2) * BodyLeading);
            for (int i = 0; i < lines.Count; i++)
            {
                if (i > 0)
                {
                    this.EnsureSpace(BodyLeading);
                }

                this.Add(DrawOp.ForText(MarginLeft + Indent, this.cursorY + BodySize, LayoutFont.Regular, BodySize, 0f, lines[i]));
                this.cursorY += BodyLeading;
            }

            this.cursorY += RowGap;
        }

        /// <summary>
        /// A gray note-box around a wrapped paragraph — for explanatory sentences that belong to the document
        /// itself (not per-row) and should look distinct from ordinary body copy.
        /// </summary>
        public void Notice(string text)
        {
            float boxX = MarginLeft + Indent;
            float boxWidth = ContentWidth - Indent;
            // Text inset is 9 points and 5 points stay free on the right: 475 − 14 = 461 points
            // for text.
            IList<string> lines = this.Wrap(text, LayoutFont.Regular, LabelSize, boxWidth - 10f - 4f);
            // 11.5-point leading plus 5 points of padding above and below.
            float boxHeight = (lines.Count * 11.5f) + 10f;
            // The box is reserved in one piece, so a note box is never split across pages.
            this.EnsureSpace(boxHeight + RowGap);
            this.Add(DrawOp.ForFill(boxX, this.cursorY, boxWidth, boxHeight, 0.93f));
            this.Add(DrawOp.ForFill(boxX, this.cursorY, 2.5f, boxHeight, 0.45f));
            for (int i = 0; i < lines.Count; i++)
            {
                this.Add(DrawOp.ForText(boxX + 5f + 4f, this.cursorY + 5f + LabelSize + (i * 11.5f), LayoutFont.Regular, LabelSize, 0.1f, lines[i]));
            }

            this.cursorY += boxHeight + RowGap + 2f;
        }

        /// <summary>A wrapped note in small gray type — no own fill or frame.</summary>
        public void SmallPrint(string text)
        {
            // Unindented, across the full content width.
            IList<string> lines = this.Wrap(text, LayoutFont.Regular, SmallSize, ContentWidth);
            for (int i = 0; i < lines.Count; i++)
            {
                // Each line is checked on its own, so small print may break between any two lines.
                this.EnsureSpace(SmallLeading);
                this.Add(DrawOp.ForText(MarginLeft, this.cursorY + SmallSize, LayoutFont.Regular, SmallSize, SmallGray, lines[i]));
                this.cursorY += SmallLeading;
            }
        }

        /// <summary>
        /// A table with `headers`, the data builders' own column widths (points, scaled down to fit the indented
        /// content width), an optional per-column right alignment flag, and `rows`. The table header does not
        /// start alone at the bottom of a page; a long table still breaks across pages, repeating its header on
        /// every page it continues onto.
        /// </summary>
        public void Table(string[] headers, float[] widths, bool[] alignRight, IList<string[]> rows)
        {
            float tableLeft = MarginLeft + Indent;
            float availableWidth = ContentRight - tableLeft;
            float[] columnX;
            float[] columnWidth;
            {
                float total = 0f;
                // The headers set the column count. `widths` must have at least that many entries.
                // Short rows get empty cells, extra cells are ignored, and `alignRight` may be
                // null or short.
                int n = headers.Length;
                columnX = new float[n];
                columnWidth = new float[n];
                for (int i = 0; i < n; i++)
                {
                    total += widths[i];
                }

                // Scales down only, never up. For example, widths totalling 600 against the 475
                // available give a scale of about 0.79.
                float scale = (total > availableWidth && total > 0f) ? (availableWidth / total) : 1f;
                for (int i = 0; i < n; i++)
                {
                    columnWidth[i] = widths[i] * scale;
                    columnX[i] = i == 0 ? tableLeft : columnX[i - 1] + columnWidth[i - 1];
                }

                // The header advances 15.5 points, so the remaining 26 points keep at least the
                // first body line with it.
                this.EnsureSpace(41.5f);
                this.DrawTableHeader(headers, columnX, columnWidth, alignRight);
            }

            for (int r = 0; r < rows.Count; r++)
            {
                IList<string>[] columns = new IList<string>[headers.Length];
                int rowLines = 1;
                for (int c = 0; c < headers.Length; c++)
                {
                    string cell = c < rows[r].Length ? rows[r][c] : string.Empty;
                    // Leaves 6 points of cell padding, the same inset DrawCell uses for
                    // right-aligned text.
                    columns[c] = this.Wrap(cell, LayoutFont.Regular, BodySize, columnWidth[c] - 6f);
                    rowLines = Math.Max(rowLines, columns[c].Count);
                }

                // a row that does not fit on the rest of the page starts on a fresh page (headers repeated).
                if (this.cursorY + (Math.Min(rowLines, 3) * BodyLeading) + RowGap > ContentBottom && this.pageHasContent)
                {
                    this.NewPage(true);
                    this.DrawTableHeader(headers, columnX, columnWidth, alignRight);
                }

                for (int line = 0; line < rowLines; line++)
                {
                    // A row taller than the remaining space continues on the next page, with the
                    // header repeated before its next line.
                    if (line > 0 && this.cursorY + BodyLeading > ContentBottom)
                    {
                        this.NewPage(true);
                        this.DrawTableHeader(headers, columnX, columnWidth, alignRight);
                    }

                    for (int c = 0; c < headers.Length; c++)
                    {
                        if (line < columns[c].Count)
                        {
                            this.DrawCell(columns[c][line], columnX[c], columnWidth[c], alignRight != null && c < alignRight.Length && alignRight[c], LayoutFont.Regular, BodySize, 0f);
                        }
                    }

                    this.cursorY += BodyLeading;
                }

                this.cursorY += RowGap - 1f;
            }

            this.cursorY += RowGap;
        }

        /// <summary>Vertical breathing room between blocks, within a page.</summary>
        public void Space(float points)
        {
            // Ignored at the top of a page, so spacing never pushes content below the margin or
            // opens a page by itself.
            if (this.pageHasContent)
            {
                this.cursorY += points;
            }
        }

        /// <summary>
        /// Starts a new page if `height` more points would not fit above <see cref="ContentBottom"/> on the
        /// current one — for a caller composing several lines that must not straddle a page break.
        /// </summary>
        public void KeepTogether(float height)
        {
            this.EnsureSpace(height);
        }

        /// <summary>
        /// Adds the footer (employer label and source-file note on the left; "Seite x von N" on the right) to
        /// every page now that the total count is known, and finishes the document.
        /// </summary>
        public LayoutDocument Finish()
        {
            // a document with no content at all still becomes a single, otherwise-blank page, never a zero-page
            // PDF (which a receiver cannot even open).
            if (this.pages.Count == 0)
            {
                this.NewPage(false);
            }

            string totalText = this.pages.Count.ToString(CultureInfo.InvariantCulture);
            // Reserves the width of the widest page text, "Seite N von N", plus 16 points. No page
            // number has more digits than the total.
            float labelMaxWidth = ContentWidth - StandardFontMetrics.Measure(LayoutFont.Regular, SmallSize, "Seite " + totalText + " von " + totalText) - 16f;
            IList<string> footerLabelLines = string.IsNullOrEmpty(this.employerLabel) ? new List<string>() : this.Wrap(this.employerLabel, LayoutFont.Bold, SmallSize, labelMaxWidth);
            List<string> footerLines = new List<string>(this.Wrap("Lesefassung der empfangenen Datei " + this.sourceFileName + " – maßgeblich ist die Originaldatei.", LayoutFont.Regular, SmallSize, labelMaxWidth));
            // The employer label and file-name lines are wrapped, and so folded, before this
            // check. A substitution in either of them still adds the note.
            if (this.substituted)
            {
                footerLines.AddRange(this.Wrap("Einzelne Sonderzeichen wurden für diese Lesefassung durch ähnliche Zeichen ersetzt.", LayoutFont.Regular, SmallSize, labelMaxWidth));
            }

            for (int i = 0; i < this.pages.Count; i++)
            {
                string pageText = "Seite " + (i + 1).ToString(CultureInfo.InvariantCulture) + " von " + totalText;
                AddFooter(this.pages[i], pageText, footerLabelLines, footerLines);
            }

            return new LayoutDocument(this.documentTitle, this.pages, this.substituted);
        }

        private static void AddFooter(LayoutPage page, string pageText, IList<string> labelLines, IList<string> lines)
        {
            float pageTextWidth = StandardFontMetrics.Measure(LayoutFont.Regular, SmallSize, pageText);
            int used = 0;
            page.Ops.Add(DrawOp.ForRule(MarginLeft, FooterRuleY, ContentWidth, 0.5f, 0.6f));
            // The footer shows at most four lines. Label lines come first, the file note fills the
            // remaining slots, and anything beyond four is dropped.
            for (int i = 0; i < labelLines.Count && used < 4; i++, used++)
            {
                page.Ops.Add(DrawOp.ForText(MarginLeft, FooterFirstBaseline + (used * SmallLeading), LayoutFont.Bold, SmallSize, 0f, labelLines[i]));
            }

            for (int i = 0; i < lines.Count && used < 4; i++, used++)
            {
                page.Ops.Add(DrawOp.ForText(MarginLeft, FooterFirstBaseline + (used * SmallLeading), LayoutFont.Regular, SmallSize, SmallGray, lines[i]));
            }

            // The page number shares the first footer baseline, right-aligned to ContentRight.
            page.Ops.Add(DrawOp.ForText(ContentRight - pageTextWidth, FooterFirstBaseline, LayoutFont.Regular, SmallSize, SmallGray, pageText));
        }

        private void DrawTableHeader(string[] headers, float[] columnX, float[] columnWidth, bool[] alignRight)
        {
            for (int c = 0; c < headers.Length; c++)
            {
                IList<string> wrapped = this.Wrap(headers[c], LayoutFont.Bold, TableHeaderSize, columnWidth[c] - 6f);
                // Only the first wrapped line of a header is drawn. Wrap never returns an empty
                // list, so [0] always exists.
                this.DrawCell(wrapped[0], columnX[c], columnWidth[c], alignRight != null && c < alignRight.Length && alignRight[c], LayoutFont.Bold, TableHeaderSize, 0.3f);
            }

            this.cursorY += BodyLeading;
            // Spans from the first column's left to the last column's right edge, which requires
            // at least one header.
            this.Add(DrawOp.ForRule(columnX[0], this.cursorY - 0.5f, (columnX[headers.Length - 1] + columnWidth[headers.Length - 1]) - columnX[0], 0.5f, 0.6f));
            this.cursorY += 3f;
        }

        private void DrawCell(string text, float x, float width, bool alignRight, LayoutFont font, float size, float gray)
        {
            float left = alignRight ? x + width - 6f - StandardFontMetrics.Measure(font, size, text) : x;
            // one line per call only — a caller that needed to wrap already did, into several separate calls.
            this.Add(DrawOp.ForText(left, this.cursorY + BodySize, font, size, gray, text));
        }

        private void EnsureSpace(float height)
        {
            // Opens page 1 without a continuation heading and needs no space check, because a new
            // page starts at the top margin.
            if (this.currentPage == null)
            {
                this.NewPage(false);
                return;
            }

            // An empty page is never broken again. A block taller than a page is drawn on the
            // fresh page instead of opening pages endlessly.
            if (this.cursorY + height > ContentBottom && this.pageHasContent)
            {
                this.NewPage(true);
            }
        }

        private void NewPage(bool continuation)
        {
            // Checked before adding, so a document never holds more than MaxPages pages.
            if (this.pages.Count >= MaxPages)
            {
                throw new InvalidOperationException("The readable document would exceed " + MaxPages.ToString() + " pages.");
            }

            this.currentPage = new LayoutPage();
            this.pages.Add(this.currentPage);
            this.cursorY = MarginTop;
            this.pageHasContent = false;
            if (continuation && !string.IsNullOrEmpty(this.ContinuationHeading))
            {
                string folded = this.Fold(this.ContinuationHeading);
                // Added directly rather than through Add, so pageHasContent stays false. A
                // continuation page still counts as empty for spacing and breaking.
                this.currentPage.Ops.Add(DrawOp.ForText(MarginLeft, this.cursorY + LabelSize, LayoutFont.Bold, LabelSize, LabelGray, folded));
                this.currentPage.Ops.Add(DrawOp.ForRule(MarginLeft, this.cursorY + 13f, ContentWidth, 0.4f, 0.7f));
                this.cursorY += 20f;
            }
        }

        private void Add(DrawOp op)
        {
            if (this.currentPage == null)
            {
                this.NewPage(false);
            }

            this.currentPage.Ops.Add(op);
            this.pageHasContent = true;
        }

        /// <summary>Folds `text` to WinAnsi and records whether anything had to be substituted (surfaced in
        /// the footer).</summary>
        private string Fold(string text)
        {
            // The result is trimmed, so leading and trailing spaces never reach layout or
            // measurement.
            return WinAnsiText.Fold(text ?? string.Empty, ref this.substituted).Trim();
        }

        /// <summary>
        /// Greedy word wrap that measures with <see cref="StandardFontMetrics"/> rather than counting characters,
        /// and never breaks a word mid-way except when that single word alone is wider than the whole line (split
        /// by character then, so a pathological one-word token still cannot overflow).
        /// </summary>
        private IList<string> Wrap(string text, LayoutFont font, float size, float maxWidth)
        {
            List<string> lines = new List<string>();
            // Normalizes CRLF and a lone CR to LF before splitting into paragraphs.
            string[] paragraphs = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                string folded = this.Fold(paragraphs[p]);
                string line = string.Empty;
                if (folded.Length == 0)
                {
                    // Blank paragraphs between others become empty lines. Leading and trailing
                    // ones are dropped: "a\n\nb" gives "a", "", "b", while "a\n" gives just "a".
                    if (p > 0 && p < paragraphs.Length - 1)
                    {
                        lines.Add(string.Empty);
                    }

                    continue;
                }

                // Runs of spaces collapse to one, because empty entries are removed.
                string[] words = folded.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int w = 0; w < words.Length; w++)
                {
                    string word = words[w];
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (StandardFontMetrics.Measure(font, size, candidate) <= maxWidth)
                    {
                        line = candidate;
                        continue;
                    }

                    if (line.Length > 0)
                    {
                        lines.Add(line);
                        line = string.Empty;
                    }

                    while (StandardFontMetrics.Measure(font, size, word) > maxWidth)
                    {
                        // FittingLength returns at least 1, so the loop always shortens `word`,
                        // even when one character is wider than maxWidth.
                        int fit = FittingLength(word, font, size, maxWidth);
                        lines.Add(word.Substring(0, fit));
                        word = word.Substring(fit);
                    }

                    // The unsplit remainder starts the next line and may still take more words.
                    line = word;
                }

                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }

            // Never returns an empty list. Callers count on at least one line and index [0].
            if (lines.Count == 0)
            {
                lines.Add(string.Empty);
            }

            return lines;
        }

        private static int FittingLength(string text, LayoutFont font, float size, float maxWidth)
        {
            // Starts at one character, even if that character alone is too wide, so callers always
            // make progress.
            int fit = 1;
            while (fit < text.Length && StandardFontMetrics.Measure(font, size, text.Substring(0, fit + 1)) <= maxWidth)
            {
                fit = fit + 1;
            }

            return fit;
        }
    }
}
