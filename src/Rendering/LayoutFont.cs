namespace BrataDex.Rendering
{
    /// <summary>
    /// Font weight of a balance print draw operation (plans/2026-07-03.md, Part 34.5.2).
    /// </summary>
    internal enum LayoutFont
    {
        Regular,
        Bold,
    }

    /// <summary>
    /// Kind of a reply detected for advanced printing (plans/2026-05-26.md, Part 20.13).
    /// </summary>
    internal enum ReplyContentKind
    {
        /// <summary>Any other reply content; normal content selection applies.</summary>
        Other,

        /// <summary>Register message (plans/2026-05-20.md, Part 19).</summary>
        Notice,

        /// <summary>Sick-leave certificate (KGES, plans/2026-06-28.md); printed with Kges blanks.</summary>
        SickLeaveCertificate,

        /// <summary>Pre-accounting clearing list ("Verrechnungsliste");
        /// printed in portrait with a clearly visible watermark (plans/2026-07-04.md, Part 40.1).</summary>
        ClearingList,
    }
}
