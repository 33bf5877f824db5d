using System.Collections.Generic;
using BrataDex.Rendering;

namespace BrataDex.Commands
{
    /// <summary>
    /// What the print service decided for one file or print-ready copy: the pages to print (readable
    /// layout pages, or Courier text sheets as the raw PDF copy has them), or why it is skipped.
    /// </summary>
    internal sealed class PlannedPrintJob
    {
        public const string Readable = "readable";
        public const string RawCopy = "raw-copy";
        public const string Text = "text";
        public const string SkippedNonText = "skipped-non-text";
        public const string SkippedNotice = "skipped-notice";
        public const string NotMatching = "not-matching";
        public const string Unreadable = "unreadable";

        internal PlannedPrintJob(string copyName, string decision, IList<LayoutPage> layoutPages, IList<string[]> textSheets)
        {
            CopyName = copyName ?? string.Empty;
            Decision = decision ?? string.Empty;
            LayoutPages = layoutPages;
            TextSheets = textSheets;
        }

        /// <summary>Name of the file or copy, used as the print job's document name.</summary>
        public string CopyName { get; private set; }

        /// <summary>One of the decision tokens above; the first three are printable.</summary>
        public string Decision { get; private set; }

        public bool IsPrintable
        {
            get { return LayoutPages != null || TextSheets != null; }
        }

        /// <summary>Pages of the readable documents, all parts of one reply in a row; else null.</summary>
        public IList<LayoutPage> LayoutPages { get; private set; }

        /// <summary>Lines of each sheet of a raw copy or a text file; else null.</summary>
        public IList<string[]> TextSheets { get; private set; }
    }
}
