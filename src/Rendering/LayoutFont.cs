namespace BrataDex.Rendering
{
    /// <summary>
    /// Font weight of a layout draw operation.
    /// </summary>
    internal enum LayoutFont
    {
        Regular,
        Bold,
    }
}
