/*
 * Turns a list of KB cases into a layout, making every call on one PageComposer in a fixed order.
 * Build writes the optional unassigned banner and the title with the case count. It then writes
 * each distinct dataset's delivery line and warnings, followed by one section per non-null case.
 * AddCase sets the composer's ContinuationHeading to the case's name before writing and resets it
 * to empty afterwards, so the value does not carry over to the next case or to anything after the
 * last one. The Trim, Join and OptionalField helpers treat null, empty and blank strings alike.
 */
using System.Collections.Generic;
using System.Globalization;

namespace BrataDex.Rendering
{
    /// <summary>
    /// Lays out the readable document of one employer's sick-leave certificates (KB), in file order, through
    /// <see cref="PageComposer"/> only: title, the datasets' delivery data and warnings, then one section per
    /// certificate with its fields, codes turned into words, its sick-pay periods as a table and its own
    /// warnings. Prints no current date and uses no machine culture, so the same cases give the same bytes.
    /// </summary>
    internal static class KbDocumentBuilder
    {
        private const string FallbackTitle = "Krankenstandsbescheinigung";

        public static LayoutDocument Build(IList<KbCase> cases, string sourceFileName, string employerLabel, bool isUnassigned)
        {
            // A null list is handled as an empty one: the count reads "0 Fälle" and no dataset or
            // case section follows.
            IList<KbCase> list = cases ?? new List<KbCase>();
            // The `??` only replaces a null name; an empty name from StockName would be kept as
            // the title.
            string title = SocialInsuranceCodes.StockName("KB") ?? FallbackTitle;
            PageComposer composer = new PageComposer(title + " – " + employerLabel, sourceFileName, employerLabel);
            if (isUnassigned)
            {
                composer.Banner(ReadablePart.UnassignedBanner);
            }

            composer.DocumentTitle(title, CaseCountText(list.Count), employerLabel);
            AddDatasets(composer, list);
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index] != null)
                {
                    AddCase(composer, title, list[index]);
                }
            }

            return composer.Finish();
        }

        internal static string CaseCountText(int count)
        {
            // The invariant culture keeps digits ungrouped on every machine: 1 gives "1 Fall", 0
            // gives "0 Fälle", 1000 gives "1000 Fälle".
            return count == 1 ? "1 Fall" : count.ToString(CultureInfo.InvariantCulture) + " Fälle";
        }

        /// <summary>Each dataset the cases came from, once, in the order first met: its delivery data in small
        /// print and its warnings (incomplete file, count mismatch) as notices, which have no other way to the
        /// operator.</summary>
        private static void AddDatasets(PageComposer composer, IList<KbCase> cases)
        {
            // Contains compares dataset objects by reference, so two cases share a delivery line
            // only if they point at the same KbDataset instance.
            List<KbDataset> seen = new List<KbDataset>();
            for (int index = 0; index < cases.Count; index++)
            {
                KbDataset dataset = cases[index] == null ? null : cases[index].Dataset;
                if (dataset == null || seen.Contains(dataset))
                {
                    continue;
                }

                seen.Add(dataset);
                List<string> parts = new List<string>();
                AddPart(parts, "Datenträger ", dataset.MediumNumber);
                string created = GermanFormat.Date(dataset.CreationDate);
                string time = GermanFormat.Time(dataset.CreationTime);
                // The time is shown only after a readable date: "20240101" with "083000" gives
                // "erstellt am 01.01.2024 um 08:30:00", and a time without a date is dropped.
                if (created.Length > 0)
                {
                    parts.Add("erstellt am " + created + (time.Length > 0 ? " um " + time : string.Empty));
                }

                AddPart(parts, "Projekt ", dataset.Project);
                AddPart(parts, "Satzversion ", dataset.Version);
                if (parts.Count > 0)
                {
                    composer.SmallPrint("Datenbestand: " + string.Join(" · ", parts.ToArray()));
                }

                for (int warning = 0; warning < dataset.Warnings.Count; warning++)
                {
                    composer.Notice(dataset.Warnings[warning]);
                }
            }

            // The gap is added once any dataset was met, even if that dataset printed no line and
            // no warning.
            if (seen.Count > 0)
            {
                composer.Space(4f);
            }
        }

        private static void AddCase(PageComposer composer, string title, KbCase kbCase)
        {
            // The heading puts the family name first, while the "Name" field below starts with the
            // given name and the titles.
            string name = Join(" ", kbCase.FamilyName, kbCase.GivenName);
            if (name.Length == 0)
            {
                name = "Ohne Namen";
            }

            composer.ContinuationHeading = title + " – " + name + " (Fortsetzung)";
            // When the report type code is unknown, the subtitle falls back to the raw trimmed
            // code.
            composer.Section(name, SocialInsuranceCodes.ReportType(kbCase.ReportType) ?? Trim(kbCase.ReportType));
            // Unlike OptionalField, Field is called even for an empty value, so the insurance
            // number and both incapacity dates always get a row.
            composer.Field("Versicherungsnummer", Trim(kbCase.Vsnr));
            string fullName = Join(" ", kbCase.TitleBefore, kbCase.GivenName, kbCase.FamilyName);
            if (Trim(kbCase.TitleAfter).Length > 0)
            {
                // For example, "Dr." with "Eva" and "Beispiel" plus a TitleAfter of "MSc" gives
                // "Dr. Eva Beispiel, MSc".
                fullName = Join(", ", fullName, kbCase.TitleAfter);
            }

            OptionalField(composer, "Name", fullName);
            // The street and the "country postal town" line are joined by a line break; blanks
            // drop out at both levels, so an all-blank address leaves the field out.
            OptionalField(composer, "Anschrift", Join("\n", kbCase.Street, Join(" ", kbCase.CountryCode, kbCase.PostalCode, kbCase.Town)));
            OptionalField(composer, "Dienstgeber", kbCase.EmployerName);
            OptionalField(composer, "Beitragskontonummer", kbCase.Bknr);
            // WithCode shows the bare code when no carrier name is found, and nothing when both
            // are blank.
            OptionalField(composer, "Versicherungsträger", GermanFormat.WithCode(SocialInsuranceCodes.CarrierName(kbCase.CarrierCode), kbCase.CarrierCode));
            OptionalField(composer, "Meldungsart", GermanFormat.WithCode(SocialInsuranceCodes.ReportType(kbCase.ReportType), kbCase.ReportType));
            OptionalField(composer, "Verarbeitet am", GermanFormat.Date(kbCase.ProcessingDate));
            OptionalField(composer, "Ansprechperson", kbCase.Contact);
            composer.Field("Arbeitsunfähig ab", GermanFormat.Date(kbCase.IncapacityFrom));
            composer.Field("Arbeitsunfähig bis", GermanFormat.Date(kbCase.IncapacityTo));
            OptionalField(composer, "Fortsetzung seit", GermanFormat.Date(kbCase.ContinuationSince));
            OptionalField(composer, "Grund", GermanFormat.WithCode(SocialInsuranceCodes.IncapacityReason(kbCase.Reason), kbCase.Reason));
            OptionalField(composer, "Ende-Grund", GermanFormat.WithCode(SocialInsuranceCodes.IncapacityEndReason(kbCase.EndReason), kbCase.EndReason));
            OptionalField(composer, "Satznummern", RecordNumbers(kbCase.RecordNumbers));

            if (kbCase.SickPayPeriods.Count > 0)
            {
                List<string[]> rows = new List<string[]>();
                for (int index = 0; index < kbCase.SickPayPeriods.Count; index++)
                {
                    KbSickPayPeriod period = kbCase.SickPayPeriods[index];
                    // GermanFormat.Date turns blank or all-zero values into empty cells rather
                    // than dropping the row, so every period keeps its own row.
                    rows.Add(new[] { GermanFormat.Date(period.From), GermanFormat.Date(period.To), GermanFormat.Date(period.Incapacity) });
                }

                composer.SubHeading("Krankengeldzeiträume");
                composer.Table(new[] { "Von", "Bis", "Arbeitsunfähigkeit" }, new[] { 150f, 150f, 175f }, null, rows);
            }

            for (int index = 0; index < kbCase.Warnings.Count; index++)
            {
                composer.Notice(kbCase.Warnings[index]);
            }

            // The reset keeps this case's continuation heading away from whatever the composer
            // writes next.
            composer.ContinuationHeading = string.Empty;
        }

        /// <summary>The parser keeps a space-padded record number untrimmed; shown trimmed, blanks left out.</summary>
        private static string RecordNumbers(IList<string> numbers)
        {
            List<string> shown = new List<string>();
            for (int index = 0; index < numbers.Count; index++)
            {
                // Leading zeros go too: "  0042" is shown as "42", while "0000" or a blank entry
                // is left out.
                string number = Trim(numbers[index]).TrimStart('0');
                if (number.Length > 0)
                {
                    shown.Add(number);
                }
            }

            return string.Join(", ", shown.ToArray());
        }

        private static void AddPart(List<string> parts, string label, string value)
        {
            if (Trim(value).Length > 0)
            {
                parts.Add(label + Trim(value));
            }
        }

        internal static void OptionalField(PageComposer composer, string label, string value)
        {
            if (Trim(value).Length > 0)
            {
                // value.Trim cannot meet null here, because Trim(value) being non-empty means
                // value is not null.
                composer.Field(label, value.Trim());
            }
        }

        /// <summary>The non-blank values, trimmed, joined by <paramref name="separator"/>.</summary>
        internal static string Join(string separator, params string[] values)
        {
            List<string> kept = new List<string>();
            for (int index = 0; index < values.Length; index++)
            {
                // For example, Join(" ", " A ", null, "", "B") keeps "A" and "B" and returns "A
                // B"; if every value is blank, it returns the empty string.
                if (Trim(values[index]).Length > 0)
                {
                    kept.Add(values[index].Trim());
                }
            }

            return string.Join(separator, kept.ToArray());
        }

        internal static string Trim(string value)
        {
            // A null value becomes the empty string, which lets every caller test Length without
            // its own null check.
            return (value ?? string.Empty).Trim();
        }
    }
}
