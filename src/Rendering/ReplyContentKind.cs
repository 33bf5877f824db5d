namespace BrataDex.Rendering
{
    /// <summary>
    /// Kind of a reply detected for printing.
    /// </summary>
    internal enum ReplyContentKind
    {
        /// <summary>Any other reply content; normal content selection applies.</summary>
        Other,

        /// <summary>Notice (Mitteilung), recognised by its file name.</summary>
        Notice,

        /// <summary>Sick-leave certificate (KB file).</summary>
        SickLeaveCertificate,

        /// <summary>Clearing case list (dialogfallListe).</summary>
        ClearingList,
    }
}
