/*
 * Finds catalog entries whose source file contains every word of a query, after both query and
 * text are folded to one spelling: upper case, umlauts and ß spelled out, accents dropped, spaces
 * between digits removed. Search walks the catalog in order and asks TextOf for each entry's text.
 * That text is either the decoded raw source or, for readable Account and Internal entries, the
 * laid-out part named by the entry's PartTail. Load keeps one SourceTexts per path for the life of
 * the DocumentSearch instance and reuses it only while file length and write time are unchanged;
 * SourceTexts reads and builds its texts on first use. Each hit carries one excerpt line, and
 * CompareHits supplies an order for sorting hits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BrataDex.Rendering;

namespace BrataDex.Gui
{
    /// <summary>
    /// Ein Suchtreffer: die Sendung und ein Auszug aus dem gefundenen Text.
    /// </summary>
    internal sealed class SearchHit
    {
        public SearchHit(CatalogEntry entry, string excerpt)
        {
            Entry = entry;
            // A null excerpt is stored as empty, so Excerpt is never null.
            Excerpt = excerpt ?? string.Empty;
        }

        public CatalogEntry Entry { get; private set; }

        /// <summary>Ein Auszug aus dem gefundenen Text — kann leer bleiben.</summary>
        public string Excerpt { get; private set; }
    }

    /// <summary>
    /// Suche in den Quellen der Sendungen.
    /// </summary>
    internal sealed class DocumentSearch
    {
        /// <summary>
        /// Hits come back in catalog order, unsorted. Cancellation and progress are both optional
        /// and are checked before each entry, so a cancelled search returns the hits found so far
        /// instead of failing.
        /// </summary>
        public List<SearchHit> Search(PrintReadyCatalog catalog, string query, SearchCancelled cancelled, SearchProgress progress)
        {
            List<SearchHit> hits = new List<SearchHit>();
            string[] words = SearchText.Words(query);

            // SearchText.Words runs before this check and accepts a null query. A query made only
            // of separators such as ", ;" folds to no words, and that case, like a null catalog,
            // gives an empty list.
            if (catalog == null || words.Length == 0)
            {
                return hits;
            }

            for (int i = 0; i < catalog.Entries.Count; i++)
            {
                CatalogEntry entry = catalog.Entries[i];

                if (cancelled != null && cancelled())
                {
                    return hits;
                }
                // Progress is reported every 20 entries, counted from the first. With 45 entries
                // the calls are (0, 45), (20, 45) and (40, 45), and none of them marks completion.
                if (progress != null && (i % 20) == 0)
                {
                    progress(i, catalog.Entries.Count);
                }

                SearchableText text = TextOf(entry);
                // ContainsAll tests the whole text at once, so the words may sit on different
                // lines. The text is null when the source is missing, too large or unreadable, or
                // has no matching part.
                if (text != null && text.ContainsAll(words))
                {
                    hits.Add(new SearchHit(entry, text.Excerpt(words)));
                }
            }

            return hits;
        }

        /// <summary>
        /// Orders hits by KindRank ascending, then by ReceivedAt with the newest first, then by
        /// file name ignoring case. The signature fits Comparison&lt;SearchHit&gt; for List.Sort.
        /// </summary>
        public static int CompareHits(SearchHit left, SearchHit right)
        {
            int kind = PrintReadyCatalog.KindRank(left.Entry).CompareTo(PrintReadyCatalog.KindRank(right.Entry));
            if (kind != 0)
            {
                return kind;
            }

            // Neueste zuerst, bei Gleichstand nach Dateiname.
            int newest = right.Entry.ReceivedAt.CompareTo(left.Entry.ReceivedAt);
            if (newest == 0)
            {
                return string.Compare(left.Entry.FileName, right.Entry.FileName, StringComparison.OrdinalIgnoreCase);
            }
            return newest;
        }

        private SearchableText TextOf(CatalogEntry entry)
        {
            // Entries without a source path are never searched.
            if (string.IsNullOrEmpty(entry.SourcePath))
            {
                return null;
            }

            SourceTexts texts = Load(entry.SourcePath);
            // Null here means the file is missing, is over MaxPayloadBytes, or could not be
            // examined.
            if (texts == null)
            {
                return null;
            }

            // Only Account or Internal entries of a known kind with a readable layout are
            // searched per part; everything else uses the raw source text.
            if (!(entry.SourceKindKnown
                && ReceivedReplyClassifier.HasReadableLayout(entry.SourceKind)
                && (entry.Group == CatalogGroupKind.Account
                    || entry.Group == CatalogGroupKind.Internal)))
            {
                return texts.Raw();
            }

            IDictionary<string, SearchableText> parts = texts.Parts();
            if (parts == null)
            {
                // When layout fails, Internal entries still fall back to the raw text; Account
                // entries then give no hit.
                if (entry.Group == CatalogGroupKind.Internal)
                {
                    return texts.Raw();
                }
                return null;
            }

            SearchableText text;
            // The part dictionary ignores case in its keys, so PartTail matches a FileNameTail
            // regardless of case. An entry whose part is absent gives no hit.
            return parts.TryGetValue(entry.PartTail, out text) ? text : null;
        }

        // Die Quellen bereits durchsuchter Sendungen bleiben im Speicher. Die
        // Marke aus Länge und Änderungsstempel lässt eine neu eintreffende
        // Sendung gleichen Namens nicht am alten Inhalt hängenbleiben.
        private readonly Dictionary<string, SourceTexts> cache = new Dictionary<string, SourceTexts>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Files over MaxPayloadBytes are skipped before any read. A cached SourceTexts is reused
        /// only when both its length and its last-write ticks equal the file's current values.
        /// Otherwise a fresh one replaces it, and its texts are rebuilt on demand. On an I/O or
        /// access error the cache is left as it was.
        /// </summary>
        private SourceTexts Load(string sourcePath)
        {
            try
            {
                FileInfo info = new FileInfo(sourcePath);
                if (!info.Exists || info.Length > ReadableReplyRenderer.MaxPayloadBytes)
                {
                    return null;
                }

                SourceTexts cached;
                if (cache.TryGetValue(sourcePath, out cached) && cached.Length == info.Length)
                {
                    if (cached.WriteTicks == info.LastWriteTimeUtc.Ticks)
                    {
                        return cached;
                    }
                }

                cached = new SourceTexts(sourcePath, info.Length, info.LastWriteTimeUtc.Ticks);
                cache[sourcePath] = cached;
                return cached;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Die Texte einer Quelle, lazy und einmalig berechnet.
        /// </summary>
        private sealed class SourceTexts
        {
            private readonly string path;
            /// <summary>
            /// Set only after a successful read; a failed read leaves it null, so a later call to
            /// Raw tries again.
            /// </summary>
            private SearchableText raw;
            private IDictionary<string, SearchableText> parts;
            /// <summary>
            /// Kept apart from parts because a failed layout leaves parts null; the flag stops
            /// layout from running again for the same file version.
            /// </summary>
            private bool partsBuilt;

            public SourceTexts(string path, long length, long writeTicks)
            {
                this.path = path;
                Length = length;
                WriteTicks = writeTicks;
            }

            public long Length { get; private set; }
            public long WriteTicks { get; private set; }

            public SearchableText Raw()
            {
                if (raw == null)
                {
                    byte[] content = ReadAll(path);
                    if (content == null)
                    {
                        return null;
                    }
                    raw = new SearchableText(RawLines(content));
                }
                return raw;
            }

            public IDictionary<string, SearchableText> Parts()
            {
                if (partsBuilt)
                {
                    return parts;
                }

                byte[] content = ReadAll(path);
                if (content == null)
                {
                    return null;
                }
                // The flag is set only after the read succeeds, so a read failure is retried on
                // the next call while a layout failure is not.
                partsBuilt = true;

                ReplyContentKind ignored;
                string ignoredDisposition;
                // The content kind and disposition outputs are not needed for searching.
                System.Collections.Generic.IList<ReadablePart> layouts =
                    ReadableReplyRenderer.TryLayoutParts(Path.GetFileName(path), content, out ignored, out ignoredDisposition);

                if (layouts != null)
                {
                    parts = new Dictionary<string, SearchableText>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < layouts.Count; i++)
                    {
                        // If two parts share a FileNameTail, ignoring case, the later one replaces
                        // the earlier.
                        parts[layouts[i].FileNameTail] = new SearchableText(DocumentLines(layouts[i].Document));
                    }
                }
                return parts;
            }

            /// <summary>
            /// The stream shares read, write and delete, so a file another process still holds open
            /// can be read. The buffer is sized from the length at open; if fewer bytes arrive, the
            /// loop stops and the rest of the buffer stays zero. I/O and access errors give null.
            /// </summary>
            private static byte[] ReadAll(string sourcePath)
            {
                try
                {
                    using (FileStream stream = new FileStream(
                        sourcePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        byte[] content = new byte[stream.Length];
                        int offset = 0;
                        while (offset < content.Length)
                        {
                            int read = stream.Read(content, offset, content.Length - offset);
                            if (read <= 0)
                            {
                                break;
                            }
                            offset += read;
                        }
                        return content;
                    }
                }
                catch (IOException)
                {
                    return null;
                }
                catch (UnauthorizedAccessException)
                {
                    return null;
                }
            }

            /// <summary>
            /// Empty content, or content that does not look like text, gives no lines. That yields
            /// an empty SearchableText that no word matches.
            /// </summary>
            private static string[] RawLines(byte[] content)
            {
                if (content == null || content.Length == 0)
                {
                    return new string[0];
                }
                if (!Commands.PrinterPageBreakFormatter.IsLikelyTextPayload(content))
                {
                    return new string[0];
                }

                int preambleLength;
                // preambleLength holds the number of preamble bytes to skip when decoding.
                string decoded = Commands.PrinterPageBreakFormatter.DetectEncoding(content, out preambleLength)
                    .GetString(content, preambleLength, content.Length - preambleLength);
                // CRLF is replaced first so that it counts as one break; lone CR and form feed
                // then also end a line. For example, "a\r\nb\fc" becomes "a", "b" and "c".
                return decoded.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u000c', '\n').Split('\n');
            }

            /// <summary>
            /// Die Textzeilen der geformten Seiten. Textstücke mit demselben
            /// y-Wert werden zu einer Zeile zusammengesetzt.
            /// </summary>
            private static string[] DocumentLines(LayoutDocument document)
            {
                List<string> lines = new List<string>();

                for (int p = 0; p < document.Pages.Count; p++)
                {
                    StringBuilder current = null;
                    // Holds the Y of the first piece on the current line; later pieces are
                    // compared with it, not with each other.
                    float currentY = 0f;

                    for (int i = 0; i < document.Pages[p].Ops.Count; i++)
                    {
                        DrawOp op = document.Pages[p].Ops[i];
                        if (op.Kind != DrawOpKind.Text)
                        {
                            continue;
                        }

                        // Pieces stay in drawing order and are not sorted by position. With Y
                        // values 100.0, 100.3 and 100.6, the second joins the first (0.3 apart)
                        // and the third starts a new line (0.6 apart).
                        if (current != null && Math.Abs(op.Y - currentY) < 0.5f)
                        {
                            current.Append("  ").Append(op.Text);
                            continue;
                        }

                        if (current != null)
                        {
                            lines.Add(current.ToString());
                        }
                        current = new StringBuilder(op.Text);
                        currentY = op.Y;
                    }

                    // The open line is flushed at the end of each page, so no line spans two
                    // pages.
                    if (current != null)
                    {
                        lines.Add(current.ToString());
                    }
                }

                return lines.ToArray();
            }
        }
    }

    /// <summary>
    /// Der Text eines Dokuments in gefalteter Schreibweise, zum Suchen und
    /// für den Auszug eines Treffers.
    /// </summary>
    internal sealed class SearchableText
    {
        /// <summary>
        /// Tidied excerpts longer than this are cut and end in " …".
        /// </summary>
        private const int MaxExcerptLength = 160;

        private readonly string[] lines;
        private readonly string folded;

        public SearchableText(string[] lines)
        {
            this.lines = lines ?? new string[0];
            // Lines are joined with a newline, which no query word contains, so a single word
            // never matches across a line break.
            this.folded = SearchText.Fold(string.Join("\n", this.lines));
        }

        /// <summary>
        /// Each word only has to appear as a substring, so "905" also matches "19050". An empty
        /// word array returns true.
        /// </summary>
        public bool ContainsAll(string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                if (folded.IndexOf(words[i], StringComparison.Ordinal) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The first line that holds every word wins; failing that, the first line holding the
        /// first word; otherwise the result is empty. The words array must not be empty, since
        /// words[0] is read.
        /// </summary>
        public string Excerpt(string[] words)
        {
            string anyWord = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string folded = SearchText.Fold(lines[i]);
                bool all = true;
                for (int j = 0; j < words.Length; j++)
                {
                    if (folded.IndexOf(words[j], StringComparison.Ordinal) < 0)
                    {
                        all = false;
                        break;
                    }
                }
                if (all)
                {
                    return Tidy(lines[i]);
                }

                if (anyWord == null && folded.IndexOf(words[0], StringComparison.Ordinal) >= 0)
                {
                    anyWord = lines[i];
                }
            }

            return anyWord != null ? Tidy(anyWord) : string.Empty;
        }

        /// <summary>
        /// Whitespace runs become one space, and leading and trailing whitespace disappear: "  a \t
        /// b  " becomes "a b". A pending space is written only before the next visible character,
        /// so none trails.
        /// </summary>
        private static string Tidy(string line)
        {
            StringBuilder builder = new StringBuilder(line.Length);
            bool space = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    space = builder.Length > 0;
                    continue;
                }
                if (space)
                {
                    builder.Append(' ');
                    space = false;
                }
                builder.Append(line[i]);
            }

            if (builder.Length > MaxExcerptLength)
            {
                return builder.ToString(0, MaxExcerptLength) + " …";
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Schreibweise als Maßstab: GROSS, ÄÖÜ als AE/OE/UE, ß als SS, ohne
    /// Akzente.
    ///
    /// <para>
    /// Leerzeichen zwischen Ziffern fallen weg: »9 0 5« findet 905.
    /// </para>
    /// </summary>
    internal static class SearchText
    {
        /// <summary>
        /// Splits the folded query on space, tab, newline, comma and semicolon and drops empty
        /// pieces. For example, "Müller, 9 0 5" folds to "MUELLER, 905" and yields MUELLER and 905.
        /// </summary>
        public static string[] Words(string query)
        {
            return Fold(query).Split(new char[] { ' ', '\t', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string Fold(string text)
        {
            // Upper-casing first means the switch needs only upper-case umlauts. ß has no
            // single-character upper case and stays ß, so it is listed beside ẞ.
            string source = (text ?? string.Empty).ToUpperInvariant();
            StringBuilder expanded = new StringBuilder(source.Length + 16);
            for (int i = 0; i < source.Length; i++)
            {
                switch (source[i])
                {
                    case 'Ä': expanded.Append("AE"); break;
                    case 'Ö': expanded.Append("OE"); break;
                    case 'Ü': expanded.Append("UE"); break;
                    case 'ß':
                    case 'ẞ': expanded.Append("SS"); break;
                    default: expanded.Append(source[i]); break;
                }
            }

            // FormD splits accented letters into a base letter plus a combining mark, and the
            // marks are dropped, so "Café" becomes "CAFE". Umlauts were already expanded, so Ä
            // gives AE, not A.
            string decomposed = expanded.ToString().Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder(decomposed.Length);
            for (int i = 0; i < decomposed.Length; i++)
            {
                char c = decomposed[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                // A space or tab is dropped when a digit was just written and the next character
                // past any spaces or tabs is a digit. So "9 0 5" becomes "905", while "A 9" is
                // kept. Text and query are folded alike, so either spelling finds the other.
                if ((c == ' ' || c == '\t')
                    && builder.Length > 0 && char.IsDigit(builder[builder.Length - 1])
                    && NextIsDigit(decomposed, i))
                {
                    continue;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Skips spaces and tabs only; a newline or the end of the text means no digit follows.
        /// </summary>
        private static bool NextIsDigit(string text, int index)
        {
            for (int i = index + 1; i < text.Length; i++)
            {
                if (text[i] != ' ' && text[i] != '\t')
                {
                    return char.IsDigit(text[i]);
                }
            }
            return false;
        }
    }
}
