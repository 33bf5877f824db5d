using System.Windows.Forms;

namespace BrataDex.Gui
{
    /// <summary>
    /// Callback of the catalog search that reports whether the progress form's cancel
    /// button was pressed.
    /// </summary>
    internal delegate bool SearchCancelled();

    /// <summary>
    /// Callback of the catalog search that reports the progress after every single
    /// cataloged XSD.
    /// </summary>
    internal delegate void SearchProgress(int done, int total);
}
