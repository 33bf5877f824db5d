using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrataDex.Rendering
{
    /// <summary>
    /// Lays out the readable document of one employer's clearing cases, in file order, through
    /// <see cref="PageComposer"/> only: title, then one section per case with its delivery and identity
    /// fields, the subject information, and its content in whichever of the three states the parser left it
    /// (a problem notice, the recognised clearing result with its data tables, or the generic element rows).
    /// Prints no current date and uses no machine culture, so the same cases give the same bytes.
    /// </summary>
    internal static class ClearingDocumentBuilder
    {
        private const string Title = "Clearingmeldungen";
        private const string DateTypeCode = "DAT";

        /// <summary>
        /// A null list gives a document with only the title and "0 Fälle". Null entries are skipped
        /// but still count, and numbering follows list position, so a null leaves a gap in the case
        /// numbers.
        /// </summary>
        public static LayoutDocument Build(IList<ClearingCase> cases, string sourceFileName, string employerLabel, bool isUnassigned)
        {
            IList<ClearingCase> list = cases ?? new List<ClearingCase>();
            PageComposer composer = new PageComposer(Title + " – " + employerLabel, sourceFileName, employerLabel);
            // The unassigned banner comes before the title.
            if (isUnassigned)
            {
                composer.Banner(ReadablePart.UnassignedBanner);
            }

            composer.DocumentTitle(Title, KbDocumentBuilder.CaseCountText(list.Count), employerLabel);
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index] != null)
                {
                    AddCase(composer, list[index], index + 1);
                }
            }

            return composer.Finish();
        }

        private static void AddCase(PageComposer composer, ClearingCase clearingCase, int number)
        {
            // The heading puts the family name first; the "Name" field below puts the given name
            // first.
            string name = KbDocumentBuilder.Join(" ", clearingCase.FamilyName, clearingCase.GivenName);
            string heading = "Clearingfall " + number.ToString(CultureInfo.InvariantCulture) + (name.Length > 0 ? ": " + name : string.Empty);
            // Set per case and cleared at its end, so one case's continuation heading never
            // carries over to the next.
            composer.ContinuationHeading = Title + " – " + heading + " (Fortsetzung)";
            // An unknown reason code falls back to the raw, trimmed value.
            composer.Section(heading, SocialInsuranceCodes.DeliveryReason(clearingCase.DeliveryReason) ?? KbDocumentBuilder.Trim(clearingCase.DeliveryReason));

            KbDocumentBuilder.OptionalField(composer, "Bereitgestellt am", GermanFormat.Date(clearingCase.ProvidedAt));
            KbDocumentBuilder.OptionalField(composer, "Dringlichkeit", GermanFormat.WithCode(SocialInsuranceCodes.Urgency(clearingCase.Urgency), clearingCase.Urgency));
            KbDocumentBuilder.OptionalField(composer, "Versicherungsträger", GermanFormat.WithCode(SocialInsuranceCodes.CarrierName(clearingCase.CarrierCode), clearingCase.CarrierCode));
            KbDocumentBuilder.OptionalField(composer, "Beitragskontonummer", clearingCase.Bknr);
            KbDocumentBuilder.OptionalField(composer, "Referenzwert", clearingCase.ReferenceValue);
            KbDocumentBuilder.OptionalField(composer, "Versicherungsnummer", clearingCase.Vsnr);
            KbDocumentBuilder.OptionalField(composer, "Name", KbDocumentBuilder.Join(" ", clearingCase.GivenName, clearingCase.FamilyName));
            KbDocumentBuilder.OptionalField(composer, "Projekt", clearingCase.ProjectCode);
            KbDocumentBuilder.OptionalField(composer, "Bestand", GermanFormat.WithCode(SocialInsuranceCodes.StockName(clearingCase.StockCode), clearingCase.StockCode));
            // The code lookup wins; the name sent with the case is used only when the code is
            // unknown.
            string recordTypeName = SocialInsuranceCodes.ClearingRecordType(clearingCase.RecordType) ?? clearingCase.RecordTypeName;
            KbDocumentBuilder.OptionalField(composer, "Satzart", GermanFormat.WithCode(recordTypeName, clearingCase.RecordType));
            KbDocumentBuilder.OptionalField(composer, "Testkennzeichen", GermanFormat.WithCode(SocialInsuranceCodes.YesNo(clearingCase.TestFlag), clearingCase.TestFlag));

            // SubjectInfo must not be null; Count is read directly.
            if (clearingCase.SubjectInfo.Count > 0)
            {
                composer.SubHeading("Fachinformationen");
                for (int index = 0; index < clearingCase.SubjectInfo.Count; index++)
                {
                    KeyValuePair<string, string> pair = clearingCase.SubjectInfo[index];
                    composer.Field(KbDocumentBuilder.Trim(pair.Key), KbDocumentBuilder.Trim(pair.Value));
                }
            }

            // The three content states exclude each other in this order. A problem notice hides
            // even a parsed Content, and generic rows show only when there is neither.
            if (KbDocumentBuilder.Trim(clearingCase.ContentProblem).Length > 0)
            {
                composer.Notice(clearingCase.ContentProblem);
            }
            else if (clearingCase.Content != null)
            {
                AddContent(composer, clearingCase.Content);
            }
            else if (clearingCase.GenericRows.Count > 0)
            {
                List<string[]> rows = new List<string[]>();
                for (int index = 0; index < clearingCase.GenericRows.Count; index++)
                {
                    KeyValuePair<string, string> row = clearingCase.GenericRows[index];
                    // Null keys and values become empty cells.
                    rows.Add(new[] { row.Key ?? string.Empty, row.Value ?? string.Empty });
                }

                composer.SubHeading("Inhalt der Meldung");
                // The widths add up to 475, the same total as the data table below (200 + 200 +
                // 75).
                composer.Table(new[] { "Element", "Wert" }, new[] { 160f, 315f }, null, rows);
            }

            // Only the non-blank parts are kept; with both set the line reads "Version x ·
            // Inhaltsversion y".
            string versions = KbDocumentBuilder.Join(" · ",
                KbDocumentBuilder.Trim(clearingCase.ContainerVersion).Length > 0 ? "Version " + clearingCase.ContainerVersion.Trim() : string.Empty,
                KbDocumentBuilder.Trim(clearingCase.ContentVersion).Length > 0 ? "Inhaltsversion " + clearingCase.ContentVersion.Trim() : string.Empty);
            if (versions.Length > 0)
            {
                composer.SmallPrint(versions);
            }

            composer.ContinuationHeading = string.Empty;
        }

        private static void AddContent(PageComposer composer, ClearingContent content)
        {
            composer.SubHeading("Clearinginformationen");
            KbDocumentBuilder.OptionalField(composer, "Meldungsstatus", content.MeldungStatus);
            KbDocumentBuilder.OptionalField(composer, "Statuszusatz", content.MeldungStatusZusatz);
            KbDocumentBuilder.OptionalField(composer, "Storno zulässig", GermanFormat.WithCode(SocialInsuranceCodes.YesNo(content.StornoAllowed), content.StornoAllowed));
            for (int index = 0; index < content.Items.Count; index++)
            {
                ClearingInformation item = content.Items[index];
                // An unknown urgency code is shown as sent, trimmed.
                string urgency = SocialInsuranceCodes.Urgency(item.Urgency) ?? KbDocumentBuilder.Trim(item.Urgency);
                // E.g. code "A1", text "T" and a known urgency give "A1 – T (urgency word)". With
                // code and text blank, the heading falls back to "Clearinginformation".
                string heading = KbDocumentBuilder.Join(" – ", item.Code, item.Text);
                if (urgency.Length > 0)
                {
                    heading = KbDocumentBuilder.Join(" ", heading, "(" + urgency + ")");
                }

                composer.SubHeading(heading.Length > 0 ? heading : "Clearinginformation");
                // An item without data gets only its heading, no empty table.
                if (item.Data.Count == 0)
                {
                    continue;
                }

                List<string[]> rows = new List<string[]>();
                for (int dataIndex = 0; dataIndex < item.Data.Count; dataIndex++)
                {
                    ClearingDatum datum = item.Data[dataIndex];
                    // Only a value declared as a date is reformatted; any other value is shown as sent.
                    string value = string.Equals(datum.TypeCode.Trim(), DateTypeCode, StringComparison.OrdinalIgnoreCase) ? GermanFormat.Date(datum.Value) : datum.Value;
                    // The third column keeps the raw type code, whatever the lookup made of the
                    // value.
                    rows.Add(new[] { datum.Label, value, datum.TypeCode });
                }

                composer.Table(new[] { "Bezeichnung", "Wert", "Typ" }, new[] { 200f, 200f, 75f }, null, rows);
            }
        }
    }
}
