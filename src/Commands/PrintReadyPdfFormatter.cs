/*
 * Turns a received text payload into a small hand-built PDF of monospaced sheets, or hands a
 * non-text payload back untouched. Build decodes the bytes with PrinterPageBreakFormatter and
 * turns printer page-break marker lines into form feeds. It splits on those into logical pages,
 * expands tabs, wraps every line, and cuts each page into sheets of at most 70 lines with the
 * optional header repeated on top. BuildDocument writes the catalog, page tree, font and one page
 * object plus one content object per sheet, recording each object's byte offset for the
 * cross-reference table. BuildTextSheets is shared so a printed copy lays out the same sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrataDex.Commands
{
    internal static class PrintReadyPdfFormatter
    {
        /// <summary>
        /// A4 size in points of 1/72 inch.
        /// </summary>
        private const int PageWidthPoints = 595;
        private const int PageHeightPoints = 842;
        private const int MarginPoints = 36;
        private const int FontSizePoints = 9;
        private const int LineHeightPoints = 11;
        /// <summary>
        /// Courier glyphs are 0.6 em wide, so 96 characters at 9 points span 518.4 points, inside
        /// the 523 points left between the two 36-point margins.
        /// </summary>
        private const int MaxCharactersPerLine = 96;
        private const int MaxLinesPerPage = 70;
        private const int TabWidth = 8;
        /// <summary>
        /// Fixed object numbers. Sheet n uses object 4 + 2n for its page and 5 + 2n for its
        /// content, so two sheets fill objects 4 to 7.
        /// </summary>
        private const int CatalogObjectNumber = 1;
        private const int PagesObjectNumber = 2;
        private const int FontObjectNumber = 3;
        private const int FirstSheetObjectNumber = 4;

        public static byte[] Build(byte[] payload, out bool isLikelyText)
        {
            return Build(payload, null, out isLikelyText);
        }

        // Builds a multi-sheet PDF. The optional `sheetHeader` is
        // written at the top of every sheet (wrapped to the page line
        // length). Non-text payloads are passed through unchanged, so a
        // header is not added in that case.
        public static byte[] Build(byte[] payload, string sheetHeader, out bool isLikelyText)
        {
            IList<string> header = BuildHeader(sheetHeader);
            isLikelyText = false;
            // Empty input still yields a valid PDF. With a header it gets one sheet holding just
            // the header; without one it gets an empty list, which BuildDocument pads with one
            // blank page.
            if (payload == null || payload.Length == 0)
            {
                isLikelyText = true;
                IList<string[]> emptySheets;
                if (header.Count > 0)
                {
                    emptySheets = BuildSheets(new string[] { string.Empty }, header);
                }
                else
                {
                    emptySheets = new List<string[]>();
                }

                return BuildDocument(emptySheets);
            }

            // Binary payloads come back as the very same array and isLikelyText stays false, so
            // callers must check the flag before treating the result as a PDF.
            if (!PrinterPageBreakFormatter.IsLikelyTextPayload(payload))
            {
                return payload;
            }

            isLikelyText = true;
            return BuildDocument(BuildTextSheets(payload, header));
        }

        // The sheets of a text payload; ReceivedFilePrintService draws these same sheets, so a
        // printed copy matches the PDF.
        internal static IList<string[]> BuildTextSheets(byte[] payload, IList<string> header)
        {
            int preambleLength;
            // The byte-order mark, if any, is skipped rather than decoded into the text.
            Encoding encoding = PrinterPageBreakFormatter.DetectEncoding(payload, out preambleLength);
            // Markers are replaced before line endings are unified, because the marker pattern
            // accepts CRLF or LF itself. Any lone CR left afterwards becomes LF, so splitting on
            // LF alone is enough.
            string text = PrinterPageBreakFormatter
                .NormalizeText(payload.Length <= preambleLength
                    ? string.Empty
                    : encoding.GetString(payload, preambleLength, payload.Length - preambleLength))
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');
            // Each form feed starts a new logical page: "a\fb" gives two pages. A trailing form
            // feed adds an empty page, which still becomes a sheet.
            return BuildSheets(text.Split('\f'), header);
        }

        // Header lines wrapped to the line length, followed by a blank
        // line. Empty when there is no header.
        internal static IList<string> BuildHeader(string sheetHeader)
        {
            List<string> lines = new List<string>();
            if (!string.IsNullOrEmpty(sheetHeader))
            {
                AppendWrapped(lines, sheetHeader);
                // The blank line separates the header from the content and counts against the 70
                // lines of every sheet.
                lines.Add(string.Empty);
            }

            return lines;
        }

        // Paginates every logical page into sheets of at most
        // MaxLinesPerPage lines, with the header repeated on each sheet.
        // `header` must be smaller than the sheet.
        private static IList<string[]> BuildSheets(string[] logicalPages, IList<string> header)
        {
            List<string[]> sheets = new List<string[]>();
            // Example: one header line plus its blank makes header.Count 2, so 68 content lines
            // fit per sheet. A 150-line page then splits into sheets of 68, 68 and 14.
            int contentPerSheet = MaxLinesPerPage - header.Count;

            for (int logical = 0; logical < logicalPages.Length; logical++)
            {
                IList<string> lines = BuildPageLines(logicalPages[logical]);
                int start = 0;
                // An empty logical page still produces one sheet holding only the header, so
                // explicit page breaks are never swallowed.
                if (lines.Count == 0)
                {
                    sheets.Add(ToSheet(header, lines, 0, 0));
                    continue;
                }
                while (start < lines.Count)
                {
                    int take = lines.Count - start;
                    if (take > contentPerSheet)
                    {
                        take = contentPerSheet;
                    }
                    sheets.Add(ToSheet(header, lines, start, take));
                    start += take;
                }
            }

            return sheets;
        }

        private static string[] ToSheet(
            IList<string> header,
            IList<string> lines,
            int index,
            int take)
        {
            // Header lines come first, then `take` lines starting at `index`. The array is sized
            // exactly, with no padding to a full page.
            string[] sheet = new string[header.Count + take];
            int position = 0;
            for (; position < header.Count; position++)
            {
                sheet[position] = header[position];
            }
            for (position = 0; position < take; position++)
            {
                sheet[header.Count + position] = lines[index + position];
            }

            return sheet;
        }

        private static IList<string> BuildPageLines(string page)
        {
            string[] rawLines = (page ?? string.Empty).Split('\n');
            List<string> lines = new List<string>();
            int rawCount = rawLines.Length;
            // Split leaves an empty last element after a trailing newline. Dropping it means
            // "a\nb\n" gives two lines, not three, and an empty page gives none.
            if (rawCount > 0 && rawLines[rawCount - 1].Length == 0)
            {
                rawCount--;
            }

            for (int index = 0; index < rawCount; index++)
            {
                // Tabs are expanded before wrapping so the 96-character cut also counts the spaces
                // each tab becomes.
                AppendWrapped(lines, ExpandTabs(rawLines[index]));
            }

            return lines;
        }

        private static void AppendWrapped(IList<string> lines, string line)
        {
            int offset = 0;
            // Short and empty lines go through as they are, so blank lines are kept.
            if (line.Length <= MaxCharactersPerLine)
            {
                lines.Add(line);
                return;
            }
            // Hard cut with no regard for word boundaries: a 200-character line becomes pieces of
            // 96, 96 and 8.
            while (offset < line.Length)
            {
                int take = line.Length - offset;
                if (take > MaxCharactersPerLine)
                {
                    take = MaxCharactersPerLine;
                }
                lines.Add(line.Substring(offset, take));
                offset += take;
            }
        }

        private static string ExpandTabs(string line)
        {
            if (line.IndexOf('\t') < 0)
            {
                return line;
            }

            StringBuilder expanded = new StringBuilder(line.Length + TabWidth);
            for (int index = 0; index < line.Length; index++)
            {
                if (line[index] != '\t')
                {
                    expanded.Append(line[index]);
                    continue;
                }

                // Pads to the next multiple of 8, measured on the expanded text: "ab\tc" becomes
                // "ab", six spaces and "c". A tab already on a stop still adds a full 8 spaces.
                do
                {
                    expanded.Append(' ');
                } while ((expanded.Length % TabWidth) != 0);
            }

            return expanded.ToString();
        }

        private static byte[] BuildDocument(IList<string[]> sheets)
        {
            IList<string[]> pageContents = sheets;
            // Zero sheets become one blank sheet, so the page tree always has at least one kid.
            if (pageContents == null || pageContents.Count == 0)
            {
                pageContents = new List<string[]> { new string[0] };
            }

            int pageCount = pageContents.Count;
            // The catalog, pages and font objects plus a page and a content object per sheet. The
            // offsets array is indexed by object number with slot 0 unused, hence the extra slot.
            int objectCount = 3 + (pageCount * 2);
            long[] offsets = new long[objectCount + 1];
            MemoryStream buffer = new MemoryStream();

            WriteAscii(buffer, "%PDF-1.4\n");
            WriteBytes(buffer, new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

            // Each offset is taken just before its object is written. The cross-reference table
            // needs these exact byte positions, which is why everything goes through one byte
            // buffer.
            offsets[CatalogObjectNumber] = buffer.Length;
            WriteAscii(buffer, CatalogObjectNumber.ToString() + " 0 obj\n<< /Type /Catalog /Pages " +
                PagesObjectNumber.ToString() + " 0 R >>\nendobj\n");

            offsets[PagesObjectNumber] = buffer.Length;
            WriteAscii(buffer, PagesObjectNumber.ToString() + " 0 obj\n<< /Type /Pages /Count " +
                pageCount.ToString(CultureInfo.InvariantCulture) + " /Kids [" +
                BuildKidsReferences(pageCount) + "] >>\nendobj\n");

            offsets[FontObjectNumber] = buffer.Length;
            // One of the standard Type 1 fonts, so no font program is embedded. WinAnsiEncoding
            // matches the code page 1252 bytes of the content streams.
            WriteAscii(buffer, FontObjectNumber.ToString() +
                " 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>\nendobj\n");

            for (int sheet = 0; sheet < pageCount; sheet++)
            {
                int pageObjectNumber = PageObjectNumber(sheet);
                int contentObjectNumber = pageObjectNumber + 1;
                byte[] content = BuildContentStream(pageContents[sheet]);

                offsets[pageObjectNumber] = buffer.Length;
                WriteAscii(buffer, pageObjectNumber.ToString() + " 0 obj\n" +
                    "<< /Type /Page /Parent " + PagesObjectNumber.ToString() + " 0 R /MediaBox [0 0 " +
                    PageWidthPoints.ToString(CultureInfo.InvariantCulture) + " " +
                    PageHeightPoints.ToString(CultureInfo.InvariantCulture) +
                    "] /Resources << /Font << /F0 " + FontObjectNumber.ToString() + " 0 R >> >> /Contents " +
                    contentObjectNumber.ToString() + " 0 R >>\nendobj\n");

                offsets[contentObjectNumber] = buffer.Length;
                // /Length is the byte count of the already-encoded content stream, not the
                // character count of the string.
                WriteAscii(buffer, contentObjectNumber.ToString() + " 0 obj\n<< /Length " +
                    content.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n");
                WriteBytes(buffer, content);
                WriteAscii(buffer, "\nendstream\nendobj\n");
            }

            // The startxref entry in the trailer must point at this position.
            long xrefOffset = buffer.Length;
            WriteAscii(buffer, "xref\n0 " + (objectCount + 1).ToString(CultureInfo.InvariantCulture) + "\n");
            // Object 0 is the head of the free list, which every cross-reference table starts
            // with.
            WriteAscii(buffer, "0000000000 65535 f \n");
            for (int objectNumber = 1; objectNumber <= objectCount; objectNumber++)
            {
                // Each entry is a 10-digit offset, a 5-digit generation and the in-use flag. With
                // its space-newline ending it is 20 bytes, the fixed width readers expect.
                WriteAscii(buffer, offsets[objectNumber].ToString("D10",
                    CultureInfo.InvariantCulture) + " 00000 n \n");
            }

            WriteAscii(
                buffer,
                "trailer\n<< /Size " + (objectCount + 1).ToString(CultureInfo.InvariantCulture) +
                    " /Root " + CatalogObjectNumber.ToString() + " 0 R >>\nstartxref\n" +
                    xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");

            return buffer.ToArray();
        }

        private static int PageObjectNumber(int sheetIndex)
        {
            return FirstSheetObjectNumber + (sheetIndex * 2);
        }

        private static string BuildKidsReferences(int sheetCount)
        {
            StringBuilder references = new StringBuilder(sheetCount * 8);
            for (int sheet = 0; sheet < sheetCount; sheet++)
            {
                if (sheet > 0)
                {
                    references.Append(' ');
                }
                references.Append(PageObjectNumber(sheet).ToString(CultureInfo.InvariantCulture))
                    .Append(" 0 R");
            }

            return references.ToString();
        }

        private static byte[] BuildContentStream(string[] lines)
        {
            StringBuilder content = new StringBuilder(1024);
            // 842 - 36 - 9 = 797: the first baseline lies one font size below the top margin.
            int firstBaseline = PageHeightPoints - MarginPoints - FontSizePoints;
            content.Append("BT\n");
            // Tf selects the font, and TL sets the 11-point leading that each T* moves down by. Td
            // then places the first line at the left margin.
            content.Append("/F0 ").Append(FontSizePoints.ToString(CultureInfo.InvariantCulture))
                .Append(" Tf\n");
            content.Append(LineHeightPoints.ToString(CultureInfo.InvariantCulture)).Append(" TL\n");
            content.Append(MarginPoints.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(firstBaseline.ToString(CultureInfo.InvariantCulture)).Append(" Td\n");
            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index] ?? string.Empty;
                // Empty lines emit only T*, so they still take up their vertical space.
                if (line.Length > 0)
                {
                    content.Append('(').Append(EscapeText(line)).Append(") Tj\n");
                }
                content.Append("T*\n");
            }
            content.Append("ET");
            // Characters outside code page 1252 are replaced instead of raising an exception.
            return CreateWinAnsiEncoding().GetBytes(content.ToString());
        }

        private static Encoding CreateWinAnsiEncoding()
        {
            return Encoding.GetEncoding(
                1252,
                EncoderFallback.ReplacementFallback,
                DecoderFallback.ReplacementFallback);
        }

        private static string EscapeText(string line)
        {
            StringBuilder escaped = new StringBuilder(line.Length + 8);
            for (int index = 0; index < line.Length; index++)
            {
                char value = line[index];
                // Control characters and DEL are dropped from the shown text.
                if (value < ' ' || value == 127)
                {
                    continue;
                }

                // Backslash and parentheses delimit or escape PDF literal strings, so each one
                // gets a backslash in front.
                if (value == '\\' || value == '(' || value == ')')
                {
                    escaped.Append('\\');
                }

                escaped.Append(value);
            }

            return escaped.ToString();
        }

        private static void WriteAscii(MemoryStream buffer, string value)
        {
            // Only structural parts go through here and they are pure ASCII. Content streams
            // arrive already encoded and go straight to WriteBytes.
            WriteBytes(buffer, Encoding.ASCII.GetBytes(value));
        }

        private static void WriteBytes(MemoryStream buffer, byte[] value)
        {
            buffer.Write(value, 0, value.Length);
        }
    }
}
