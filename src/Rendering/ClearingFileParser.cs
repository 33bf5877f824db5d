/*
 * Turns a clearing payload into a ClearingFile of ClearingCase objects, or into null plus one of
 * three reason codes. TryParse loads the outer container through LoadXml, checks the root name and
 * hands each dialogfall element to ReadCase. ReadCase copies the header and meldungInfo fields,
 * then passes the Base64 inhalt text to ReadContent. ReadContent decodes that text and loads it as
 * XML through the same LoadXml. It then builds either a structured ClearingContent, when both the
 * root and the meldung version match, or a bounded list of name-value rows. Problems inside one
 * case are stored on that case as ContentProblem text and do not fail the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BrataDex.Rendering
{
    // Reads a clearing result file (dialogfallListe) into its cases. Every element below the
    // container is treated as optional, so a case without meldungInfo or meldung still appears.
    internal static class ClearingFileParser
    {
        /// <summary>
        /// Compared against the root's local name with ordinal comparison, so a namespace prefix on
        /// the root is accepted but different casing is not.
        /// </summary>
        public const string RootElementName = "dialogfallListe";
        /// <summary>
        /// Matched case-insensitively against the meldung version; any other version falls back to
        /// generic rows.
        /// </summary>
        public const string SupportedContentVersion = "MVB_CLEARING_2_0_0";

        public const string ReasonMalformedXml = "malformed-xml";          // unreadable XML container
        public const string ReasonNotClearing = "not-clearing";            // root is not a dialogfallListe
        public const string ReasonNoCases = "no-cases";                    // no dialogfall at all

        /// <summary>
        /// Depth limit for ReadGenericRows: an element at this depth can still produce a row if it
        /// has no element children, but no element below this depth is ever visited.
        /// </summary>
        private const int MaxGenericDepth = 32;
        /// <summary>
        /// ReadGenericRows stops reading once the row list holds this many entries, and any further
        /// leaves are dropped without notice.
        /// </summary>
        private const int MaxGenericRows = 500;

        /// <summary>
        /// Used only by ReadContent for an inner payload that fails to load; a failing outer
        /// container is reported through ReasonMalformedXml instead.
        /// </summary>
        private const string UnreadableXmlProblem = "Die Detailinformationen dieses Clearingfalls konnten nicht gelesen werden (ungültiges XML). Bitte öffnen Sie die empfangene Originaldatei oder wenden Sie sich an den Support.";

        /// <summary>
        /// Returns null and sets failureReason on each of the three failures; on success
        /// failureReason stays empty. Only XmlException and ArgumentException are caught, so any
        /// other exception from loading reaches the caller.
        /// </summary>
        public static ClearingFile TryParse(byte[] payload, out string failureReason)
        {
            failureReason = String.Empty;
            XmlDocument document;
            try { document = LoadXml(payload); }
            catch (Exception exception) when (exception is XmlException || exception is ArgumentException) { failureReason = ReasonMalformedXml; return null; }

            XmlElement root = document.DocumentElement;
            if (root == null || !String.Equals(root.LocalName, RootElementName, StringComparison.Ordinal)) { failureReason = ReasonNotClearing; return null; }

            ClearingFile file = new ClearingFile();
            // Only direct children named dialogfall count, and they keep their document order;
            // text, other elements and deeper dialogfall elements are ignored.
            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement dialogfall = node as XmlElement;
                if (dialogfall == null || dialogfall.LocalName != "dialogfall") continue;
                file.Cases.Add(ReadCase(dialogfall));
            }

            // A well-formed dialogfallListe with no dialogfall children is reported as a failure,
            // so callers never receive a ClearingFile with zero cases.
            if (file.Cases.Count == 0) { failureReason = ReasonNoCases; return null; }
            return file;
        }

        /// <summary>
        /// Shared by the outer container and every decoded inner payload. A null payload becomes an
        /// empty stream, and loading it raises an XmlException for the missing root element, which
        /// both callers catch.
        /// </summary>
        public static XmlDocument LoadXml(byte[] payload)
        {
            // DTD processing stays prohibited: a case payload is an untrusted carrier input and
            // must never be able to embed entities or resolve external references.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            // Dropping comments and processing instructions at read time means the ChildNodes
            // walks below never meet them.
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;

            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            using (MemoryStream stream = new MemoryStream(payload ?? new byte[0], false))
            using (XmlReader reader = XmlReader.Create(stream, settings)) document.Load(reader);
            return document;
        }

        /// <summary>
        /// Every string field set here is non-null: a missing child element yields an empty string
        /// through Text or through the explicit branch below.
        /// </summary>
        private static ClearingCase ReadCase(XmlElement dialogfall)
        {
            ClearingCase clearingCase = new ClearingCase();

            // Child returns the first match, so any repeated meldungInfo or meldung element is
            // ignored.
            XmlElement info = Child(dialogfall, "meldungInfo");
            XmlElement meldung = Child(dialogfall, "meldung");

            clearingCase.TestFlag = Text(dialogfall, "testkennzeichen");
            clearingCase.ContainerVersion = Text(dialogfall, "version");
            clearingCase.DeliveryReason = Text(dialogfall, "zustellungsgrund");

            if (info != null)
            {
                clearingCase.ProvidedAt = Text(info, "bereitstellungsdatum");
                clearingCase.Urgency = Text(info, "dringlichkeit");
                clearingCase.CarrierCode = Text(info, "traegercode");
                clearingCase.Bknr = Text(info, "beitragskontonummer");
                clearingCase.ReferenceValue = Text(info, "referenzwert");
                clearingCase.Vsnr = Text(info, "versicherungsnummer");
                clearingCase.FamilyName = Text(info, "familienname");
                clearingCase.GivenName = Text(info, "vorname");
                clearingCase.ProjectCode = Text(info, "projektCode");
                clearingCase.StockCode = Text(info, "bestandBez");
                clearingCase.RecordType = Text(info, "satzart");
                clearingCase.RecordTypeName = Text(info, "satzartBez");

                // Subject information is read only when meldungInfo exists; otherwise SubjectInfo
                // keeps the content the new case started with.
                ReadSubjectInfo(info, clearingCase);
            }
            else
            {
                // These assignments give the same result Text returns for missing children, so a
                // case looks identical whether meldungInfo is absent or merely empty.
                clearingCase.ProvidedAt = String.Empty;
                clearingCase.Urgency = String.Empty;
                clearingCase.CarrierCode = String.Empty;
                clearingCase.Bknr = String.Empty;
                clearingCase.ReferenceValue = String.Empty;
                clearingCase.Vsnr = String.Empty;
                clearingCase.FamilyName = String.Empty;
                clearingCase.GivenName = String.Empty;
                clearingCase.ProjectCode = String.Empty;
                clearingCase.StockCode = String.Empty;
                clearingCase.RecordType = String.Empty;
                clearingCase.RecordTypeName = String.Empty;
            }

            // ContentVersion must be set before ReadContent runs, because ReadContent compares it
            // with SupportedContentVersion.
            clearingCase.ContentVersion = meldung == null ? String.Empty : Text(meldung, "version");
            // A missing meldung and a missing inhalt both arrive as an empty string and produce
            // the no-details problem text.
            ReadContent(meldung == null ? String.Empty : Text(meldung, "inhalt"), clearingCase);

            return clearingCase;
        }

        /// <summary>
        /// Each fachinformation becomes one pair: its typ text and the trimmed text of the first
        /// element child of wert. If wert has no element child, wert's own text is used; if wert is
        /// missing, the value is empty. Example:
        /// &lt;wert&gt;&lt;x&gt;123&lt;/x&gt;&lt;y&gt;9&lt;/y&gt;&lt;/wert&gt; gives 123, and
        /// &lt;wert&gt; 45 &lt;/wert&gt; gives 45. Entries with the same typ are all kept, in
        /// document order.
        /// </summary>
        private static void ReadSubjectInfo(XmlElement info, ClearingCase clearingCase)
        {
            foreach (XmlNode node in info.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null || element.LocalName != "fachinformation") continue;

                XmlElement wert = Child(element, "wert");
                XmlElement value = wert == null ? null : FirstChildElement(wert);
                string raw = value == null ? (wert == null ? String.Empty : wert.InnerText) : value.InnerText;
                clearingCase.SubjectInfo.Add(new KeyValuePair<string, string>(Text(element, "typ"), (raw ?? String.Empty).Trim()));
            }
        }

        /// <summary>
        /// Records one outcome per case: a ContentProblem text, a structured Content or generic
        /// rows. Bad inner data never throws, because FormatException, XmlException and
        /// ArgumentException are all caught.
        /// </summary>
        private static void ReadContent(string base64, ClearingCase clearingCase)
        {
            if (base64.Length == 0)
            {
                clearingCase.ContentProblem = "Dieser Clearingfall enthält keine Detailinformationen.";
                return;
            }

            byte[] raw;
            // FromBase64String skips whitespace, so line-wrapped text decodes; invalid characters
            // or a bad length raise FormatException.
            try { raw = Convert.FromBase64String(base64); }
            catch (FormatException)
            {
                clearingCase.ContentProblem = "Die Detailinformationen dieses Clearingfalls konnten nicht gelesen werden (ungültige Kodierung). Bitte öffnen Sie die empfangene Originaldatei oder wenden Sie sich an den Support.";
                return;
            }

            XmlDocument document;
            try { document = LoadXml(raw); }
            catch (Exception exception) when (exception is XmlException || exception is ArgumentException)
            {
                clearingCase.ContentProblem = UnreadableXmlProblem;
                return;
            }

            XmlElement root = document.DocumentElement;

            // A recognised clearing result is shown as a position view and not as a raw tree.
            if (root != null &&
                root.LocalName == "clearingInformationenExtern" &&
                String.Equals(clearingCase.ContentVersion, SupportedContentVersion, StringComparison.OrdinalIgnoreCase))
            {
                clearingCase.Content = ReadClearingContent(root);
                return;
            }

            if (root != null) ReadGenericRows(root, clearingCase.GenericRows);
        }

        /// <summary>
        /// Each direct clearingInformationExtern child becomes one ClearingInformation, whose
        /// direct clearingDatenExtern children become type-code, label and value triples in
        /// document order. Missing parts give empty strings, so even an element with no children
        /// adds an entry.
        /// </summary>
        private static ClearingContent ReadClearingContent(XmlElement root)
        {
            ClearingContent content = new ClearingContent();
            content.MeldungStatus = Text(root, "meldungStatus");
            content.MeldungStatusZusatz = Text(root, "meldungStatusZusatz");
            content.StornoAllowed = Text(root, "stornoMeldungZulaessig");

            foreach (XmlNode node in root.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null || element.LocalName != "clearingInformationExtern") continue;

                ClearingInformation information = new ClearingInformation();
                information.Urgency = Text(element, "dringlichkeit");
                information.Code = Text(element, "informationCodeFachsystem");
                information.Text = Text(element, "informationTextFachsystem");

                foreach (XmlNode inner in element.ChildNodes)
                {
                    XmlElement datum = inner as XmlElement;
                    if (datum == null || datum.LocalName != "clearingDatenExtern") continue;
                    information.Data.Add(new ClearingDatum(
                        Text(datum, "datenParameterTypeCode"),
                        Text(datum, "datenParameterBezeichnung"),
                        Text(datum, "datenParameterWert")));
                }

                content.Items.Add(information);
            }

            return content;
        }

        /// <summary>
        /// Walks the tree depth-first and emits one row for each element that has no element
        /// children and has non-blank trimmed text. The row is named by the element's local name,
        /// and attributes are not read. Children are pushed in reverse so that they pop in document
        /// order. Example:
        /// &lt;a&gt;&lt;b&gt;1&lt;/b&gt;&lt;c&gt;&lt;d&gt;2&lt;/d&gt;&lt;/c&gt;&lt;e/&gt;&lt;/a&gt;
        /// gives b=1, then d=2, and e is skipped as blank.
        /// </summary>
        private static void ReadGenericRows(XmlElement root, IList<KeyValuePair<string, string>> rows)
        {
            // An explicit stack bounds the depth and the total row count, so carrier-controlled
            // input cannot exhaust the stack or the viewer's memory.
            Stack<KeyValuePair<XmlElement, int>> stack = new Stack<KeyValuePair<XmlElement, int>>();
            stack.Push(new KeyValuePair<XmlElement, int>(root, 0));

            // The cap is checked before each pop, so at most MaxGenericRows rows are added and the
            // rest of the tree is left unread.
            while (stack.Count > 0 && rows.Count < MaxGenericRows)
            {
                KeyValuePair<XmlElement, int> current = stack.Pop();
                XmlElement element = current.Key;

                List<XmlElement> elementChildren = new List<XmlElement>();
                foreach (XmlNode node in element.ChildNodes)
                {
                    XmlElement child = node as XmlElement;
                    if (child != null) elementChildren.Add(child);
                }

                if (elementChildren.Count == 0)
                {
                    string value = element.InnerText.Trim();
                    if (value.Length > 0) rows.Add(new KeyValuePair<string, string>(element.LocalName, value));
                    continue;
                }

                // Past the limit, an element with children is skipped along with its whole
                // subtree; it adds no row itself, because only leaves do.
                if (current.Value >= MaxGenericDepth) continue;

                for (int index = elementChildren.Count - 1; index >= 0; index--)
                    stack.Push(new KeyValuePair<XmlElement, int>(elementChildren[index], current.Value + 1));
            }
        }

        /// <summary>
        /// Scans direct children only and matches by local name, so prefixes are ignored; the first
        /// match wins, and null means the element is absent.
        /// </summary>
        private static XmlElement Child(XmlElement parent, string localName)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.LocalName == localName) return element;
            }
            return null;
        }

        private static XmlElement FirstChildElement(XmlElement parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null) return element;
            }
            return null;
        }

        /// <summary>
        /// Returns the trimmed InnerText, which joins the text of all descendants, so an element
        /// with nested children yields their combined text.
        /// </summary>
        private static string Text(XmlElement parent, string localName)
        {
            XmlElement element = Child(parent, localName);
            return element == null ? String.Empty : element.InnerText.Trim();
        }
    }
}
