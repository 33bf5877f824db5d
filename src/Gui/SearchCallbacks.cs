namespace BrataDex.Gui
{
    /// <summary>
    /// Callback of the catalog search that reports whether the search is to stop; it is
    /// asked before each entry.
    /// </summary>
    internal delegate bool SearchCancelled();

    /// <summary>
    /// Callback of the catalog search that reports the progress: the entries searched so
    /// far and the entry count.
    /// </summary>
    internal delegate void SearchProgress(int done, int total);
}
