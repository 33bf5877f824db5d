/*
 * Turns a laid-out document into PDF bytes. Five fixed header objects come first: catalog, page
 * tree, the regular and bold fonts, and document info. Then each page gets a page object and a
 * content stream, followed by a cross-reference table and a trailer. Everything goes into one
 * MemoryStream, so the stream length just before an object is written is that object's byte
 * offset, which the xref table needs. Content streams turn each op's top-down y into PDF's
 * bottom-up y by subtracting it from the page height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrataDex.Rendering
{
    /// <summary>
    /// Serializes a <see cref="LayoutDocument"/> to a plain cross-reference-table PDF 1.4 on A4 pages, standard
    /// fonts only (Helvetica / Helvetica-Bold, WinAnsiEncoding), uncompressed content streams. Top-of-page
    /// (y down) coordinates are converted to PDF's bottom-up space here, once, so neither the data builders nor
    /// the composer ever have to think about it.
    /// </summary>
    internal static class PdfDocumentWriter
    {
        private const int CatalogObjectNumber = 1;
        private const int PagesObjectNumber = 2;
        private const int RegularFontObjectNumber = 3;
        private const int BoldFontObjectNumber = 4;
        private const int InfoObjectNumber = 5;
        private const int FirstPageObjectNumber = 6; // page `i` is at 6 + (2*i), its content stream at 7 + (2*i)

        public static byte[] Write(LayoutDocument document)
        {
            MemoryStream output = new MemoryStream();
            IList<LayoutPage> pages = document.Pages;
            int pageCount = pages.Count;
            // Highest object number is 5 + 2 × pages; for 3 pages that is 11 (pages 6, 8, 10 and
            // contents 7, 9, 11). Index 0 of offsets stays unused, matching xref's free entry 0.
            int maxObjectNumber = InfoObjectNumber + (pageCount * 2);
            long[] offsets = new long[maxObjectNumber + 1];

            WriteAscii(output, "%PDF-1.4\n");
            WriteBytes(output, new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }); // binary comment marker

            // The offset is taken before the "n 0 obj" line, because an xref entry must point at
            // the object's first byte.
            offsets[CatalogObjectNumber] = output.Length;
            WriteAscii(output, CatalogObjectNumber.ToString() + " 0 obj\n<< /Type /Catalog /Pages " + PagesObjectNumber.ToString() + " 0 R >>\nendobj\n");

            offsets[PagesObjectNumber] = output.Length;
            WriteAscii(output, PagesObjectNumber.ToString() + " 0 obj\n<< /Type /Pages /Count " + Int(pageCount) + " /Kids [" + KidsReferences(pageCount) + "] >>\nendobj\n");

            offsets[RegularFontObjectNumber] = output.Length;
            WriteAscii(output, RegularFontObjectNumber.ToString() + " 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>\nendobj\n");

            offsets[BoldFontObjectNumber] = output.Length;
            WriteAscii(output, BoldFontObjectNumber.ToString() + " 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>\nendobj\n");

            offsets[InfoObjectNumber] = output.Length;
            // The title is a hex string with a UTF-16BE byte-order mark, so characters outside
            // ASCII survive; a null title gives just "FEFF".
            WriteAscii(output, InfoObjectNumber.ToString() + " 0 obj\n<< /Title <" + Utf16Hex(document.Title) + "> /Producer (BrataDex) >>\nendobj\n");

            for (int p = 0; p < pageCount; p++)
            {
                int pageObject = FirstPageObjectNumber + (p * 2);
                int contentObject = pageObject + 1;
                // The content is encoded before its dictionary is written, so /Length can state
                // its exact byte count.
                byte[] content = BuildContentStream(pages[p]);

                offsets[pageObject] = output.Length;
                WriteAscii(output, pageObject.ToString() + " 0 obj\n<< /Type /Page /Parent " + PagesObjectNumber.ToString() + " 0 R /MediaBox [0 0 " + Num(LayoutDocument.PageWidth) + " " + Num(LayoutDocument.PageHeight) + "] /Resources << /Font << /F1 " + RegularFontObjectNumber.ToString() + " 0 R /F2 " + BoldFontObjectNumber.ToString() + " 0 R >> >> /Contents " + contentObject.ToString() + " 0 R >>\nendobj\n");

                offsets[contentObject] = output.Length;
                WriteAscii(output, contentObject.ToString() + " 0 obj\n<< /Length " + Int(content.Length) + " >>\nstream\n");
                WriteBytes(output, content);
                WriteAscii(output, "\nendstream\nendobj\n");
            }

            long xrefOffset = output.Length;
            // One xref subsection starting at object 0; the count includes the free entry 0.
            WriteAscii(output, "xref\n0 " + Int(maxObjectNumber + 1) + "\n");
            WriteAscii(output, "0000000000 65535 f \n");
            for (int obj = 1; obj <= maxObjectNumber; obj++)
            {
                // Each entry is exactly 20 bytes: 10-digit offset, space, 5-digit generation,
                // space, "n", space, newline.
                WriteAscii(output, offsets[obj].ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            }

            WriteAscii(output, "trailer\n<< /Size " + Int(maxObjectNumber + 1) + " /Root " + CatalogObjectNumber.ToString() + " 0 R /Info " + InfoObjectNumber.ToString() + " 0 R >>\n");
            // startxref holds the byte offset of the "xref" keyword recorded above.
            WriteAscii(output, "startxref\n" + xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");

            return output.ToArray();
        }

        private static byte[] BuildContentStream(LayoutPage page)
        {
            StringBuilder stream = new StringBuilder(4096);
            for (int i = 0; i < page.Ops.Count; i++)
            {
                DrawOp op = page.Ops[i];
                switch (op.Kind)
                {
                    case DrawOpKind.Fill:
                        // PDF rectangles start at their bottom-left corner, so y is PageHeight −
                        // top − height; a bar at top 50 with height 17 gets y = PageHeight − 67.
                        // "g" sets the fill gray (0 black, 1 white).
                        stream.Append(Num(op.Gray)).Append(" g ").Append(Num(op.X)).Append(' ').Append(Num(LayoutDocument.PageHeight - op.Y - op.Height)).Append(' ').Append(Num(op.Width)).Append(' ').Append(Num(op.Height)).Append(" re f\n");
                        break;
                    case DrawOpKind.Rule:
                        // "G" sets the stroke gray and "w" uses Size as the line width; the line
                        // runs horizontally from X to X + Width at the flipped y.
                        stream.Append(Num(op.Gray)).Append(" G ").Append(Num(op.Size)).Append(" w ").Append(Num(op.X)).Append(' ').Append(Num(LayoutDocument.PageHeight - op.Y)).Append(" m ").Append(Num(op.X + op.Width)).Append(' ').Append(Num(LayoutDocument.PageHeight - op.Y)).Append(" l S\n");
                        break;
                    case DrawOpKind.Text:
                        // Empty strings, such as the placeholder line Wrap returns for empty text,
                        // emit no text operators.
                        if (op.Text.Length != 0)
                        {
                            // Td places the baseline; the composer already passes baseline y
                            // values. F1 and F2 are the names the page resources bind to the
                            // regular and bold fonts.
                            stream.Append("BT /").Append(op.Font == LayoutFont.Bold ? "F2 " : "F1 ").Append(Num(op.Size)).Append(" Tf ").Append(Num(op.Gray)).Append(" g ").Append(Num(op.X)).Append(' ').Append(Num(LayoutDocument.PageHeight - op.Y)).Append(" Td (").Append(EscapeText(op.Text)).Append(") Tj ET\n");
                        }
                        break;
                }
            }

            // Windows-1252 gives one byte per character, so byte and character counts match. Any
            // character outside it becomes "?" through the replacement fallback.
            return Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback).GetBytes(stream.ToString());
        }

        /// <summary>Escapes every PDF string-literal metacharacter (backslash, paren) and drops control
        /// characters — `text` is already WinAnsi-safe by the time it gets here (the composer folds before
        /// wrapping, never later).</summary>
        private static string EscapeText(string text)
        {
            StringBuilder escaped = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                // Control characters are dropped rather than escaped.
                if (current < 0x20 || current == 0x7F)
                {
                    continue;
                }

                // A backslash and parentheses get a leading backslash so the (…) literal stays
                // balanced: a(b) becomes a\(b\).
                if (current == '\\' || current == '(' || current == ')')
                {
                    escaped.Append('\\');
                }

                escaped.Append(current);
            }

            return escaped.ToString();
        }

        private static string Utf16Hex(string text)
        {
            StringBuilder hex = new StringBuilder("FEFF");
            // Big-endian UTF-16 bytes follow the BOM as two hex digits each; "Ä" yields FEFF00C4.
            byte[] bytes = Encoding.BigEndianUnicode.GetBytes(text ?? string.Empty);
            for (int i = 0; i < bytes.Length; i++)
            {
                hex.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            return hex.ToString();
        }

        private static string KidsReferences(int pageCount)
        {
            StringBuilder kids = new StringBuilder(pageCount * 8);
            for (int i = 0; i < pageCount; i++)
            {
                if (i > 0)
                {
                    kids.Append(' ');
                }

                // Must follow the same numbering as Write's page objects: 2 pages give "6 0 R 8 0
                // R".
                kids.Append(Int(FirstPageObjectNumber + (i * 2))).Append(" 0 R");
            }

            return kids.ToString();
        }

        private static string Num(float value)
        {
            // The invariant culture always gives a dot as decimal separator. At most two decimals
            // are kept and trailing zeros dropped: 9.5 gives "9.5" and 772 gives "772".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Int(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static void WriteAscii(MemoryStream buffer, string value)
        {
            // Every structural string written here is ASCII; non-ASCII title text goes through
            // Utf16Hex instead.
            WriteBytes(buffer, Encoding.ASCII.GetBytes(value));
        }

        private static void WriteBytes(MemoryStream buffer, byte[] value)
        {
            buffer.Write(value, 0, value.Length);
        }
    }
}
