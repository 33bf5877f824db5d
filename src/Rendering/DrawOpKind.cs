namespace BrataDex.Rendering
{
    /// <summary>
    /// Kind of a layout draw operation.
    /// </summary>
    internal enum DrawOpKind
    {
        /// <summary>A text line, drawn at its box origin.</summary>
        Text,

        /// <summary>A horizontal rule within its box.</summary>
        Rule,

        /// <summary>A filled rectangle within its box, for example a section bar.</summary>
        Fill,
    }
}
