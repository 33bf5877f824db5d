/*
 * Turns a raw SOAP answer from the TORVOZA transfer service into a ServiceResult.
 * ParseServiceResult first checks for a transport parse error, then for an empty body, then for
 * XML that will not load, and each of these returns early with an OutcomeUnknown reason that
 * ReasonFor picks from the HTTP status. A loaded document is searched by local element name, so
 * namespace prefixes do not matter. A SOAP Fault short-circuits; otherwise the status, message,
 * protocol number, return entries and received file are read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using BrataDex.Status;

namespace BrataDex.Soap
{
    internal static class SoapParser
    {
        /// <summary>
        /// Matches a named reference such as &amp;nbsp; and captures the name in group 1; the name
        /// must start with a letter and have at least two characters, so numeric references like
        /// &amp;#160; never match.
        /// </summary>
        private static readonly Regex NamedEntityRegex = new Regex(
            "&([A-Za-z][A-Za-z0-9]+);",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// A null response counts as HTTP 0 with an empty body and so ends as NoAnswer. The early
        /// returns leave Status unassigned; only the Fault branch and the normal path set it, and
        /// the normal path can still add an OutcomeUnknown reason.
        /// </summary>
        public static ServiceResult ParseServiceResult(RawSoapResponse response)
        {
            ServiceResult result = new ServiceResult();
            string envelopeXml = response == null ? string.Empty : response.EnvelopeXml;
            result.RawResponse = envelopeXml ?? string.Empty;
            result.HttpStatus = response == null ? 0 : response.HttpStatus;

            // A parse error from the transport layer takes precedence over whatever body was
            // captured, so a partly read envelope never reaches the XML parser.
            if (response != null && !string.IsNullOrEmpty(response.ParseError))
            {
                result.OutcomeUnknown = ReasonFor(response, OutcomeUnknownReason.UnreadableAnswer);
                result.Message = "Unreadable response from TORVOZA. " + response.ParseError;
                return result;
            }

            if (string.IsNullOrEmpty(envelopeXml))
            {
                // With HTTP 0 or 2xx this is NoAnswer; any other status, for example 502 with an
                // empty body, is reported as ServerError.
                result.OutcomeUnknown = ReasonFor(response, OutcomeUnknownReason.NoAnswer);
                result.Message = "Empty response from TORVOZA service.";
                return result;
            }

            XmlDocument document;
            string parseError;
            if (!TryLoadXmlDocument(envelopeXml, out document, out parseError))
            {
                result.OutcomeUnknown = ReasonFor(response, OutcomeUnknownReason.UnreadableAnswer);
                // The preview keeps at most 160 characters of the body with line breaks flattened,
                // so the operator message stays on one line.
                result.Message = "Invalid XML response from endpoint. " + parseError + " responsePreview=" + BuildResponsePreview(envelopeXml, 160);
                return result;
            }

            // A Fault anywhere in the document takes precedence: no other field is read, and
            // Message becomes the faultstring text, or empty when the fault has none.
            XmlNode faultNode = document.SelectSingleNode("//*[local-name()='Fault']");
            if (faultNode != null)
            {
                result.Status = TorvozaStatusCodes.InternalError;
                result.Message = ExtractInnerText(faultNode, "faultstring");
                return result;
            }

            // The first element named statusCode in document order wins; status is consulted only
            // when statusCode is missing or blank after trimming.
            result.Status = ExtractInnerText(document, "statusCode");
            if (string.IsNullOrEmpty(result.Status))
            {
                result.Status = ExtractInnerText(document, "status");
            }

            result.Message = ExtractInnerText(document, "messages");
            // The German element name is tried first and protocolNumber is only a fallback, using
            // the same empty-string rule as the status.
            result.ProtocolNumber = ExtractInnerText(document, "protokollnummer");
            if (string.IsNullOrEmpty(result.ProtocolNumber))
            {
                result.ProtocolNumber = ExtractInnerText(document, "protocolNumber");
            }

            result.DateiId = ExtractInnerText(document, "dateiId");
            result.TorvozaTimestamp = ExtractInnerText(document, "torvozaZeitstempel");
            result.Ruecksendungen = ParseRuecksendungen(document);
            result.ReceivedFile = ParseReceivedFile(document, response == null ? null : response.Attachments);

            // Without a status the result cannot be classified, so it is marked unknown while any
            // TORVOZA message text is kept in the operator message.
            if (string.IsNullOrEmpty(result.Status))
            {
                result.OutcomeUnknown = ReasonFor(response, OutcomeUnknownReason.UnreadableAnswer);
                result.Message = string.IsNullOrEmpty(result.Message)
                    ? "TORVOZA response did not contain a status code."
                    : "TORVOZA response did not contain a status code. TORVOZA reported: " + result.Message;
            }

            return result;
        }

        internal static OutcomeUnknownReason ReasonFor(RawSoapResponse response, OutcomeUnknownReason whenHttpOk)
        {
            return ReasonFor(response == null ? 0 : response.HttpStatus, whenHttpOk);
        }

        internal static OutcomeUnknownReason ReasonFor(int httpStatus, OutcomeUnknownReason whenHttpOk)
        {
            // HTTP 0 means no status was recorded and is grouped with 2xx, so the caller's reason
            // stands; every other value, including 1xx, 3xx, 404 or 503, becomes ServerError
            // whatever reason was passed.
            if (httpStatus == 0 || (httpStatus >= 200 && httpStatus <= 299))
            {
                return whenHttpOk;
            }

            return OutcomeUnknownReason.ServerError;
        }

        /// <summary>
        /// Null or empty input gives the literal (empty). Each carriage return and line feed
        /// becomes one space before trimming; text longer than maxLength is cut and gets three
        /// dots, so the result can be maxLength + 3 long.
        /// </summary>
        internal static string BuildResponsePreview(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "(empty)";
            }

            string normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (normalized.Length <= maxLength)
            {
                return normalized;
            }

            return normalized.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// On success parseError is empty; on failure document is null and parseError holds the
        /// XmlException message. Only XmlException is caught, so any other exception from LoadXml
        /// reaches the caller.
        /// </summary>
        private static bool TryLoadXmlDocument(string xml, out XmlDocument document, out string parseError)
        {
            // HTML named entities such as &nbsp; are undefined in XML and would make LoadXml
            // throw, so they are rewritten first.
            string normalized = NormalizeNamedHtmlEntities(xml);
            document = new XmlDocument();
            // With no resolver, the document does not fetch external resources while loading, such
            // as a DTD referenced from the envelope.
            document.XmlResolver = null;

            try
            {
                document.LoadXml(normalized);
                parseError = string.Empty;
                return true;
            }
            catch (XmlException ex)
            {
                parseError = ex.Message;
                document = null;
                return false;
            }
        }

        /// <summary>
        /// Example: &amp;nbsp; decodes to U+00A0 and is replaced by &amp;#160;, which XML accepts.
        /// A name that HtmlDecode does not know, such as &amp;foo;, decodes to itself and stays in
        /// place, so LoadXml still reports it.
        /// </summary>
        private static string NormalizeNamedHtmlEntities(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return NamedEntityRegex.Replace(
                value,
                match =>
                {
                    if (match == null || match.Groups.Count < 2)
                    {
                        return string.Empty;
                    }

                    // The five XML predefined entities stay as they are; converting &amp; would
                    // break the text it escapes.
                    if (IsXmlPredefinedEntity(match.Groups[1].Value))
                    {
                        return match.Value;
                    }

                    string decoded = WebUtility.HtmlDecode(match.Value);
                    if (string.IsNullOrEmpty(decoded) || string.Equals(decoded, match.Value, StringComparison.Ordinal))
                    {
                        return match.Value;
                    }

                    return EncodeAsNumericCharacterReferences(decoded);
                });
        }

        private static bool IsXmlPredefinedEntity(string entityName)
        {
            return string.Equals(entityName, "lt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entityName, "gt", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entityName, "amp", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entityName, "apos", StringComparison.OrdinalIgnoreCase)
                || string.Equals(entityName, "quot", StringComparison.OrdinalIgnoreCase);
        }

        private static string EncodeAsNumericCharacterReferences(string value)
        {
            StringBuilder encoded = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                encoded.Append("&#");
                encoded.Append(((int)value[i]).ToString());
                encoded.Append(';');
            }

            return encoded.ToString();
        }

        /// <summary>
        /// Returns the trimmed text of the first descendant with that local name, including the
        /// text of nested children. A null root, an empty name and an absent element all give an
        /// empty string, so a missing element looks the same as an empty one.
        /// </summary>
        private static string ExtractInnerText(XmlNode rootNode, string localName)
        {
            if (rootNode == null || string.IsNullOrEmpty(localName))
            {
                return string.Empty;
            }

            XmlNode node = rootNode.SelectSingleNode(".//*[local-name()='" + localName + "']");
            if (node != null)
            {
                return node.InnerText.Trim();
            }

            return string.Empty;
        }

        private static string ExtractDirectChildInnerText(XmlNode rootNode, string localName)
        {
            if (rootNode == null || string.IsNullOrEmpty(localName))
            {
                return string.Empty;
            }

            // Unlike ExtractInnerText, this looks only at immediate children, so a value nested
            // deeper inside a ruecksendungen entry is not picked up.
            XmlNode node = rootNode.SelectSingleNode("./*[local-name()='" + localName + "']");
            if (node != null)
            {
                return node.InnerText.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Each ruecksendungen element anywhere in the document gives one entry, in document order,
        /// unless both its protocol number and its file name are empty. The list is never null.
        /// </summary>
        private static List<RuecksendungInfo> ParseRuecksendungen(XmlDocument document)
        {
            List<RuecksendungInfo> result = new List<RuecksendungInfo>();
            XmlNodeList nodes = document.SelectNodes("//*[local-name()='ruecksendungen']");
            if (nodes == null)
            {
                return result;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode node = nodes[i];
                string protocolNumber = ExtractDirectChildInnerText(node, "protokollnummer");
                string fileName = ExtractDirectChildInnerText(node, "dateiName");
                if (string.IsNullOrEmpty(protocolNumber) && string.IsNullOrEmpty(fileName))
                {
                    continue;
                }

                result.Add(new RuecksendungInfo
                {
                    ProtocolNumber = protocolNumber,
                    FileName = fileName
                });
            }

            return result;
        }

        /// <summary>
        /// Returns null only when there is neither a datei element nor any attachment. Example: no
        /// datei and two attachments gives unset Id, FileType and Md5, the first attachment's body,
        /// and that attachment's file name.
        /// </summary>
        private static ReceivedFileInfo ParseReceivedFile(XmlDocument document, IList<MimePart> attachments)
        {
            XmlNode dateiNode = document.SelectSingleNode("//*[local-name()='datei']");
            if (dateiNode == null && (attachments == null || attachments.Count == 0))
            {
                return null;
            }

            ReceivedFileInfo result = new ReceivedFileInfo();

            if (dateiNode != null)
            {
                result.Id = ExtractInnerText(dateiNode, "id");
                result.Name = ExtractInnerText(dateiNode, "name");
                result.FileType = ExtractInnerText(dateiNode, "dateiTyp");
                result.Md5 = ExtractInnerText(dateiNode, "md5");
            }

            if (attachments != null && attachments.Count > 0)
            {
                MimePart bestMatch = FindMatchingAttachment(attachments, result.Name);
                if (bestMatch != null)
                {
                    result.Payload = bestMatch.Body;
                    if (string.IsNullOrEmpty(result.Name))
                    {
                        result.Name = ExtractFileName(bestMatch);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Names are compared ignoring case. With no expected name or no match, the first
        /// attachment is returned, so a non-empty list always yields a part.
        /// </summary>
        private static MimePart FindMatchingAttachment(IList<MimePart> attachments, string expectedFileName)
        {
            if (attachments == null || attachments.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(expectedFileName))
            {
                for (int i = 0; i < attachments.Count; i++)
                {
                    string candidate = ExtractFileName(attachments[i]);
                    if (!string.IsNullOrEmpty(candidate) &&
                        string.Equals(candidate, expectedFileName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return attachments[i];
                    }
                }
            }

            return attachments[0];
        }

        /// <summary>
        /// Reads the quoted value after filename= and falls back to name=; for example, attachment;
        /// filename="a.xml" returns a.xml. A missing header, an unquoted value or a missing closing
        /// quote gives an empty string.
        /// </summary>
        private static string ExtractFileName(MimePart attachment)
        {
            string disposition;
            if (attachment == null || !attachment.Headers.TryGetValue("content-disposition", out disposition) || string.IsNullOrEmpty(disposition))
            {
                return string.Empty;
            }

            const string token = "filename=\"";
            int startIndex = disposition.IndexOf(token, System.StringComparison.OrdinalIgnoreCase);
            if (startIndex < 0)
            {
                startIndex = disposition.IndexOf("name=\"", System.StringComparison.OrdinalIgnoreCase);
                if (startIndex < 0)
                {
                    return string.Empty;
                }

                startIndex += "name=\"".Length;
            }
            else
            {
                startIndex += token.Length;
            }

            int endIndex = disposition.IndexOf('"', startIndex);
            if (endIndex < 0)
            {
                return string.Empty;
            }

            return disposition.Substring(startIndex, endIndex - startIndex);
        }
    }
}
