using System.IO;

namespace BrataDex.Commands
{
    /// <summary>
    /// One print-ready copy the overview wants printed: the PDF in print-ready/ and the raw reply it
    /// was rendered from. The planner re-renders the reply and prints only a copy that still matches.
    /// </summary>
    internal sealed class PrintCopyRequest
    {
        public PrintCopyRequest(string pdfPath, string sourcePath)
        {
            PdfPath = pdfPath ?? string.Empty;
            SourcePath = sourcePath ?? string.Empty;
        }

        public string PdfPath { get; private set; }
        public string SourcePath { get; private set; }

        /// <summary>The file name the operator sees in the overview and in the "Nicht gedruckt" list.</summary>
        public string CopyName
        {
            get { return Path.GetFileName(PdfPath); }
        }
    }
}
