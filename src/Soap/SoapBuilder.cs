/*
 * Produces the text and bytes of outgoing TORVOZA SOAP requests. The three public envelope
 * builders share BuildEnvelope, which wraps an operation element around the security parameters
 * and an optional body fragment. BuildMtomPayload then packs an envelope and the attachment bytes
 * into a multipart body, with the envelope as the first part and the file as the second. The send
 * envelope points at the attachment through an xop:Include whose href is "cid:" plus the given
 * contentId.
 */
using System;
using System.Text;
using BrataDex.Security;

namespace BrataDex.Soap
{
    internal static class SoapBuilder
    {
        private const string SoapEnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string TransferNamespace = "http://v4.transfer.ws.torvoza.at/";
        private const string XopNamespace = "http://www.w3.org/2004/08/xop/include";

        /// <summary>
        /// The file name is XML-escaped, so a&amp;b.xml is written as a&amp;amp;b.xml.
        /// </summary>
        public static string BuildSendEnvelope(SecurityParameters securityParameters, string fileName, string contentId)
        {
            return BuildEnvelope("senden", securityParameters, "        <dateiName>" + Escape(fileName) + "</dateiName>\n        <payload><xop:Include xmlns:xop=\"" + XopNamespace + "\" href=\"cid:" + EscapeAttribute(contentId) + "\" /></payload>");
        }

        /// <summary>
        /// The list operation takes no body fragment, so only the security parameters are sent.
        /// </summary>
        public static string BuildListEnvelope(SecurityParameters securityParameters)
        {
            return BuildEnvelope("ruecksendungenAuflisten", securityParameters, string.Empty);
        }

        public static string BuildReceiveEnvelope(SecurityParameters securityParameters, string protocolNumber)
        {
            return BuildEnvelope("empfangen", securityParameters, "        <protokollnummer>" + Escape(protocolNumber) + "</protokollnummer>");
        }

        /// <summary>
        /// A null or empty security value becomes an empty element rather than a missing one. The
        /// declaration says utf-8, matching the UTF-8 encoding BuildMtomPayload applies to the
        /// envelope.
        /// </summary>
        private static string BuildEnvelope(string operationName, SecurityParameters securityParameters, string bodyContent)
        {
            var builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            builder.Append("<soapenv:Envelope xmlns:soapenv=\"" + SoapEnvelopeNamespace + "\" xmlns:v4=\"" + TransferNamespace + "\">\n");
            builder.Append("  <soapenv:Header/>\n");
            builder.Append("  <soapenv:Body>\n");
            builder.Append("    <v4:" + operationName + ">\n");
            builder.Append("      <arg0>\n");
            builder.Append("        <securityParameters>\n");
            builder.Append("          <apiKey>" + Escape(securityParameters.ApiKey) + "</apiKey>\n");
            builder.Append("          <created>" + Escape(securityParameters.Created) + "</created>\n");
            builder.Append("          <kundenpasswort>" + Escape(securityParameters.Kundenpasswort) + "</kundenpasswort>\n");
            builder.Append("          <nonce>" + Escape(securityParameters.Nonce) + "</nonce>\n");
            builder.Append("          <seriennummer>" + Escape(securityParameters.Seriennummer) + "</seriennummer>\n");
            builder.Append("        </securityParameters>\n");
            if (!string.IsNullOrEmpty(bodyContent))
            {
                builder.Append(bodyContent);
                builder.Append("\n");
            }

            builder.Append("      </arg0>\n");
            builder.Append("    </v4:" + operationName + ">\n");
            builder.Append("  </soapenv:Body>\n");
            builder.Append("</soapenv:Envelope>");
            return builder.ToString();
        }

        /// <summary>
        /// The part headers and the envelope are UTF-8 encoded, while the attachment is copied in
        /// as raw bytes, so binary content never passes through a text encoding; a null payload
        /// gives an empty part. startContentId becomes the root part's Content-ID, the value a
        /// multipart/related start parameter names. Example: with boundary "b", the suffix
        /// "\r\n--b--\r\n" is 9 bytes, so the result length is prefix length + payload length + 9.
        /// </summary>
        public static byte[] BuildMtomPayload(string envelope, OperationRequest request, string boundary, string startContentId)
        {
            var builder = new StringBuilder();
            builder.Append("--" + boundary + "\r\n");
            builder.Append("Content-Type: application/xop+xml; charset=UTF-8; type=\"text/xml\"\r\n");
            builder.Append("Content-Transfer-Encoding: 8bit\r\n");
            builder.Append("Content-ID: <" + startContentId + ">\r\n\r\n");
            builder.Append(envelope);
            // Under MIME framing this CRLF belongs to the following delimiter, not to the
            // envelope; MultipartResponseReader applies the same rule when reading.
            builder.Append("\r\n");
            builder.Append("--" + boundary + "\r\n");
            builder.Append("Content-Type: " + (string.IsNullOrEmpty(request.ContentType) ? "application/octet-stream" : request.ContentType) + "\r\n");
            builder.Append("Content-Transfer-Encoding: binary\r\n");
            // The attachment Content-ID is always "payload", so the send envelope's contentId has
            // to match it.
            builder.Append("Content-ID: <payload>\r\n");
            builder.Append("Content-Disposition: attachment; name=\"" + EscapeHeaderValue(request.FileName) + "\"; filename=\"" + EscapeHeaderValue(request.FileName) + "\"\r\n\r\n");

            byte[] prefix = Encoding.UTF8.GetBytes(builder.ToString());
            byte[] suffix = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            byte[] payload = request.Payload ?? new byte[0];
            byte[] result = new byte[prefix.Length + payload.Length + suffix.Length];
            Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
            Buffer.BlockCopy(payload, 0, result, prefix.Length, payload.Length);
            Buffer.BlockCopy(suffix, 0, result, prefix.Length + payload.Length, suffix.Length);
            return result;
        }

        /// <summary>
        /// Ampersands are replaced first so the entities added by the later replacements are not
        /// escaped a second time; null or empty input gives an empty string.
        /// </summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        /// <summary>
        /// Used inside quoted header parameters. Double quotes are removed so the value cannot
        /// close the quotes early, so a"b.pdf becomes ab.pdf. A missing name falls back to
        /// payload.bin.
        /// </summary>
        private static string EscapeHeaderValue(string value)
        {
            return string.IsNullOrEmpty(value) ? "payload.bin" : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Yields text usable inside the double-quoted href attribute.
        /// </summary>
        private static string EscapeAttribute(string value)
        {
            return Escape(value).Replace("'", "&apos;");
        }
    }
}
