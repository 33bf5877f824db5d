namespace BrataDex.Soap
{
    /// <summary>
    /// Exact HTTP header values the TORVOZA endpoints expect
    /// (plans/received_2026-05-05.md §6.5, send_2026-05-06.md §6.5).
    /// These are not negotiable: the endpoints reject deviating values.
    /// </summary>
    internal static class SoapHeaders
    {
        public const string DefaultAccept = "text/xml, multipart/related";
        /// <summary>
        /// The SOAPAction value is a pair of double quotes, which is not the same as an empty
        /// header.
        /// </summary>
        public const string DefaultSoapAction = "\"\"";
    }
}
