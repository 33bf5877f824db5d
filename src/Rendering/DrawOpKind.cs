namespace BrataDex.Rendering
{
    /// <summary>
    /// Kind of a balance print draw operation (plans/2026-07-03.md, Part 34.5.2).
    /// </summary>
    internal enum DrawOpKind
    {
        /// <summary>A text line, drawn at its box origin.</summary>
        Text,

        /// <summary>A horizontal rule within its box.</summary>
        Rule,

        /// <summary>A filled rectangle within its box, for example the totals bar.</summary>
        Fill,
    }
}
