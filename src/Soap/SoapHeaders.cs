namespace BrataDex.Soap
{
    /// <summary>
    /// Exact HTTP header values the TORVOZA endpoints expect.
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
