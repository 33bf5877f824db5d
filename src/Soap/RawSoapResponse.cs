using System.Collections.Generic;

namespace BrataDex.Soap
{
    /// <summary>
    /// Raw transport result before interpretation; defaults are empty strings, HTTP status 0 and an
    /// empty attachment list, so readers need no null checks on these members.
    /// </summary>
    internal sealed class RawSoapResponse
    {
        public RawSoapResponse()
        {
            EnvelopeXml = string.Empty;
            ParseError = string.Empty;
            // 0 means no HTTP status was obtained; ReasonFor treats it like a 2xx.
            HttpStatus = 0;
            Attachments = new List<MimePart>();
        }

        public string EnvelopeXml { get; set; }

        public int HttpStatus { get; set; }

        public string ParseError { get; set; }

        public IList<MimePart> Attachments { get; private set; }
    }
}
