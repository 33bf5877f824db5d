namespace BrataDex.Rendering
{
    /// <summary>
    /// Advance widths of the two standard PDF fonts the readable documents use, Helvetica (F1) and
    /// Helvetica-Bold (F2), which <see cref="PdfDocumentWriter"/> names without embedding them. The tables are
    /// the published standard font metrics (AFM "WX" values, 1/1000 em) for every WinAnsiEncoding code; the
    /// metric-compatible URW Nimbus Sans fonts carry the same widths. No kerning: the writer emits plain text
    /// strings.
    /// </summary>
    internal static class StandardFontMetrics
    {
        private const int FirstCode = 0x20;

        // Width of '?', used for any character that has no WinAnsi code (the composer folds text to WinAnsi
        // before measuring, so this is only a guard) and for the five codes CP-1252 leaves undefined.
        private const int FallbackWidth = 556;

        /// <summary>Helvetica widths for the codes 0x20-0xFF; 0 marks a code without a glyph.</summary>
        private static readonly short[] RegularWidths = new short[]
        {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,  // 0x20
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,  // 0x30
            1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,  // 0x40
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,  // 0x50
            333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,  // 0x60
            556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584, 0,  // 0x70
            556, 0, 222, 556, 333, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,  // 0x80
            0, 222, 222, 333, 333, 350, 556, 1000, 333, 1000, 500, 333, 944, 0, 500, 667,  // 0x90
            278, 333, 556, 556, 556, 556, 260, 556, 333, 737, 370, 556, 584, 333, 737, 333,  // 0xA0
            400, 584, 333, 333, 333, 556, 537, 278, 333, 333, 365, 556, 834, 834, 834, 611,  // 0xB0
            667, 667, 667, 667, 667, 667, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,  // 0xC0
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,  // 0xD0
            556, 556, 556, 556, 556, 556, 889, 500, 556, 556, 556, 556, 278, 278, 278, 278,  // 0xE0
            556, 556, 556, 556, 556, 556, 556, 584, 611, 556, 556, 556, 556, 500, 556, 500,  // 0xF0
        };

        /// <summary>Helvetica-Bold widths for the codes 0x20-0xFF; 0 marks a code without a glyph.</summary>
        private static readonly short[] BoldWidths = new short[]
        {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,  // 0x20
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,  // 0x30
            975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,  // 0x40
            667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,  // 0x50
            333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,  // 0x60
            611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584, 0,  // 0x70
            556, 0, 278, 556, 500, 1000, 556, 556, 333, 1000, 667, 333, 1000, 0, 611, 0,  // 0x80
            0, 278, 278, 500, 500, 350, 556, 1000, 333, 1000, 556, 333, 944, 0, 500, 667,  // 0x90
            278, 333, 556, 556, 556, 556, 280, 556, 333, 737, 370, 556, 584, 333, 737, 333,  // 0xA0
            400, 584, 333, 333, 333, 611, 556, 278, 333, 333, 365, 556, 834, 834, 834, 611,  // 0xB0
            722, 722, 722, 722, 722, 722, 1000, 722, 667, 667, 667, 667, 278, 278, 278, 278,  // 0xC0
            722, 722, 778, 778, 778, 778, 778, 584, 778, 722, 722, 722, 722, 667, 667, 611,  // 0xD0
            556, 556, 556, 556, 556, 556, 889, 556, 556, 556, 556, 556, 278, 278, 278, 278,  // 0xE0
            611, 611, 611, 611, 611, 611, 611, 584, 611, 611, 611, 611, 611, 556, 611, 556,  // 0xF0
        };

        /// <summary>Width in points of <paramref name="text"/> set in <paramref name="font"/> at
        /// <paramref name="size"/> points; 0 for null or empty text.</summary>
        public static float Measure(LayoutFont font, float size, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            short[] widths = font == LayoutFont.Bold ? BoldWidths : RegularWidths;
            int total = 0;
            for (int index = 0; index < text.Length; index++)
            {
                int code = WinAnsiText.CodeOf(text[index]);
                int width = code >= FirstCode && code - FirstCode < widths.Length ? widths[code - FirstCode] : 0;
                total += width > 0 ? width : FallbackWidth;
            }

            return total * size / 1000f;
        }
    }
}
