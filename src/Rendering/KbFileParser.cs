/*
 * Turns a byte payload of fixed-width records into a KbFile. TryParse decodes the text, splits it
 * into records and dispatches each one on its two-character type: a lead record opens a dataset, a
 * closing record checks the record count and closes it, and each data record is folded into a
 * case. A data record either continues the currently open case or starts a new one, and its three
 * period blocks become sick-pay periods. Incompleteness only adds warnings to datasets or cases,
 * while structural errors abandon the whole parse and return a reason code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrataDex.Rendering
{
    internal static class KbFileParser
    {
        /// <summary>
        /// Compared with the trimmed two-character version field of each lead record; any other
        /// value fails the whole parse with ReasonUnsupportedVersion.
        /// </summary>
        public const string SupportedVersion = "02";

        /// <summary>
        /// Reason codes returned through TryParse's failureReason, which is left as an empty string
        /// when parsing succeeds.
        /// </summary>
        public const string ReasonUnsupportedVersion = "unsupported-version";
        public const string ReasonMalformedStructure = "malformed-structure";
        public const string ReasonMixedDatasets = "mixed-datasets";
        public const string ReasonNoCases = "no-cases";

        // Record type ("00"/"KB"/"99") at positions 1–2 and the data record number at 3–9.
        private const int SartPosition = 1;
        private const int RecordNumberPosition = 3;
        private const int RecordNumberLength = 7;

        // Lead record.
        private const int VstrPosition = 19;        // carrier code, 2
        private const int ProjectPosition = 21;     // Projektkennung, 2
        private const int StockPosition = 23;       // Bestand, 2 — must be "KB" for this version
        private const int MediumNumberPosition = 25; // 6
        private const int CreationDatePosition = 31; // 8, yyyyMMdd
        private const int CreationTimePosition = 39; // 6, hhmmss
        private const int VersionPosition = 150;    // 2 — the authoritative record version

        // Closing record.
        private const int RecordCountPosition = 21; // 6, right-justified unsigned integer

        // Data record.
        private const int BknrPosition = 21;       // 10
        private const int DgnaPosition = 31;       // 70
        private const int VsnrPosition = 101;      // 10
        private const int FanaPosition = 111;      // 70
        private const int VonaPosition = 181;      // 70
        private const int AkgrPosition = 251;      // 30
        private const int Akg2Position = 281;      // 30
        private const int WkfzPosition = 311;      // 3
        private const int PlzlPosition = 314;      // 9
        private const int WortPosition = 323;      // 40
        private const int StraPosition = 363;      // 50
        private const int MartPosition = 413;      // 1
        private const int VstdPosition = 414;      // 8
        private const int AnspPosition = 422;      // 20
        private const int AuabPosition = 442;      // 8, yyyymmdd
        private const int AubiPosition = 450;      // 8
        private const int FortPosition = 458;      // 8
        private const int GrunPosition = 466;      // 2
        private const int AnzbPosition = 468;      // 1
        private const int CaseRecordNumberPosition = 469; // 2
        private const int FirstPeriodPosition = 471;      // three 24-character blocks: 471–494, 495–518, 519–542
        private const int PeriodBlockLength = 24;         // 8 + 8 + 8
        private const int PeriodsPerRecord = 3;
        private const int AfmePosition = 543;      // 2
        /// <summary>
        /// Covers everything up to and including the case record number at 469–470; a data record
        /// shorter than this fails the parse as malformed.
        /// </summary>
        private const int MinimumRecordLength = 470;

        /// <summary>Parse a KBFile. On any structural failure returns null and sets <paramref name="failureReason"/>;
        /// whatever was read up to that point is discarded so the caller falls back to the original bytes.</summary>
        public static KbFile TryParse(byte[] payload, out string failureReason)
        {
            // file collects datasets as they are read; current is the dataset between its lead and
            // closing record and is null otherwise; currentCase is the case that later
            // continuation records may join.
            KbFile file = new KbFile();
            KbDataset current = null;
            KbCase currentCase = null;
            failureReason = string.Empty;

            // A null or empty payload is rejected before any decoding is attempted.
            if (payload == null || payload.Length == 0)
            {
                failureReason = ReasonMalformedStructure;
                return null;
            }

            int bomLength;
            Encoding encoding = FixedWidthText.ResolveEncoding(payload, out bomLength);
            // Decoding starts after any byte order mark reported by ResolveEncoding, so the mark
            // does not end up inside the first record's fields.
            string text = encoding.GetString(payload, bomLength, payload.Length - bomLength);

            IList<string> records = FixedWidthText.SplitRecords(text);
            for (int index = 0; index < records.Count; index++)
            {
                string record = records[index];
                string type = FixedWidthText.Field(record, SartPosition, 2);

                // Only the first record is tested as a file header; a header-like record further
                // on is dispatched by its type like any other.
                if (index == 0 && FixedWidthText.IsFileHeader(record))
                    continue; // a file header record at the very front

                if (type == "00")
                {
                    // A new lead record while a dataset is still open means the previous one never
                    // got its closing record. It keeps its cases but gets a warning, and
                    // currentCase is reset so continuation records cannot cross into the new
                    // dataset.
                    if (current != null)
                        current.Warnings.Add("Der Datenbestand endet ohne Schlusssatz; die Vollständigkeit kann nicht geprüft werden.");
                    current = ReadLeadRecord(record, out failureReason);
                    if (current == null)
                        return null;
                    file.Datasets.Add(current);
                    currentCase = null;
                    continue;
                }

                // A closing or data record outside a lead/closing pair, including one right after
                // a closing record, makes the structure malformed.
                if (current == null)
                {
                    failureReason = ReasonMalformedStructure;
                    return null;
                }

                // Counted before the closing-record check, so the total covers the data records
                // and the closing record itself, on top of the 1 already set for the lead record.
                current.ReadRecordCount++;

                if (type == "99")
                {
                    CloseDataset(current, record);
                    current = null;
                    currentCase = null;
                    continue;
                }

                // Any type other than lead, closing or data, or a data record that is too short,
                // fails the whole parse rather than being skipped.
                if (type != "KB" || record.Length < MinimumRecordLength)
                {
                    failureReason = ReasonMalformedStructure;
                    return null;
                }

                currentCase = ReadCaseRecord(current, currentCase, record);
            }

            // A payload that ends while a dataset is open still parses, but the dataset carries
            // the same missing-closing-record warning.
            if (current != null)
                current.Warnings.Add("Der Datenbestand endet ohne Schlusssatz; die Vollständigkeit kann nicht geprüft werden.");

            // A payload with no lead record at all is malformed. A payload with datasets but
            // without a single case is reported as no-cases instead.
            if (file.Datasets.Count == 0)
            {
                failureReason = ReasonMalformedStructure;
                return null;
            }

            if (file.CaseCount == 0)
            {
                failureReason = ReasonNoCases;
                return null;
            }

            return file;
        }

        private static KbDataset ReadLeadRecord(string record, out string failureReason)
        {
            KbDataset dataset = new KbDataset();
            failureReason = string.Empty;

            // Stock is checked before version, so a lead record that fails both reports
            // mixed-datasets; a single non-KB dataset fails the whole file.
            if (FixedWidthText.Field(record, StockPosition, 2) != "KB")
            {
                failureReason = ReasonMixedDatasets;
                return null;
            }

            // The record's own position-150 version field is authoritative.
            dataset.Version = FixedWidthText.TrimmedField(record, VersionPosition, 2);
            if (dataset.Version != SupportedVersion)
            {
                failureReason = ReasonUnsupportedVersion;
                return null;
            }

            dataset.Project = FixedWidthText.TrimmedField(record, ProjectPosition, 2);
            dataset.MediumNumber = FixedWidthText.TrimmedField(record, MediumNumberPosition, 6);
            dataset.CreationDate = FixedWidthText.TrimmedField(record, CreationDatePosition, 8);
            dataset.CreationTime = FixedWidthText.TrimmedField(record, CreationTimePosition, 6);
            // Starts at 1 for the lead record itself so that the total can be compared with the
            // closing record's declared count.
            dataset.ReadRecordCount = 1;
            return dataset;
        }

        private static void CloseDataset(KbDataset dataset, string record)
        {
            int declared;
            // NumberStyles.None on the trimmed field accepts digits only, so a sign, a separator
            // or a blank field takes the unreadable branch. Example: a lead record, three data
            // records and the closing record make ReadRecordCount 5, so a declared "000005" passes
            // without a warning.
            if (int.TryParse(FixedWidthText.TrimmedField(record, RecordCountPosition, 6), NumberStyles.None, CultureInfo.InvariantCulture, out declared))
            {
                dataset.DeclaredRecordCount = declared;
                if (declared != dataset.ReadRecordCount)
                    dataset.Warnings.Add("Die Satzanzahl im Schlusssatz stimmt nicht mit den empfangenen Sätzen überein. Die empfangene Datei ist möglicherweise unvollständig.");
            }
            else
            {
                dataset.Warnings.Add("Die Satzanzahl im Schlusssatz ist nicht lesbar; die Vollständigkeit kann nicht geprüft werden.");
            }
        }

        private static KbCase ReadCaseRecord(KbDataset dataset, KbCase openCase, string record)
        {
            // An unparseable or zero case record number becomes 0 and is treated like a first
            // record.
            int recordNumber = ParseNumber(FixedWidthText.Field(record, CaseRecordNumberPosition, 2));
            string carrier = FixedWidthText.TrimmedField(record, VstrPosition, 2);
            string bknr = FixedWidthText.TrimmedField(record, BknrPosition, 10);
            string vsnr = FixedWidthText.TrimmedField(record, VsnrPosition, 10);
            string from = FixedWidthText.TrimmedField(record, AuabPosition, 8);

            // A continuation record (>= 2) belongs to the case that is currently open — never matched
            // against the cases that came before it — provided the patient identity fields match. If they
            // don't, this record starts a new case.
            KbCase target;
            // A first record, numbered 0 or 1, always opens a new case, even when its identity
            // fields equal those of the open case.
            if (openCase != null && recordNumber > 1 &&
                openCase.CarrierCode == carrier && openCase.Bknr == bknr && openCase.Vsnr == vsnr && openCase.IncapacityFrom == from)
            {
                target = openCase;
            }
            else
            {
                // Header fields come only from the record that opens the case; continuation
                // records contribute just their record number and periods.
                target = ReadCaseHeader(record);
                target.Dataset = dataset;
                dataset.Cases.Add(target);
                if (recordNumber > 1)
                    target.Warnings.Add("Ein Folgesatz dieser Krankenstandsbescheinigung wurde ohne den zugehörigen ersten Satz empfangen.");
            }

            // Leading zeros are stripped, e.g. "0000012" is stored as "12".
            target.RecordNumbers.Add(FixedWidthText.Field(record, RecordNumberPosition, RecordNumberLength).TrimStart('0'));
            ReadPeriods(target, record);
            return target;
        }

        private static KbCase ReadCaseHeader(string record)
        {
            return new KbCase
            {
                CarrierCode = FixedWidthText.TrimmedField(record, VstrPosition, 2),
                Bknr = FixedWidthText.TrimmedField(record, BknrPosition, 10),
                EmployerName = FixedWidthText.TrimmedField(record, DgnaPosition, 70),
                Vsnr = FixedWidthText.TrimmedField(record, VsnrPosition, 10),
                FamilyName = FixedWidthText.TrimmedField(record, FanaPosition, 70),
                GivenName = FixedWidthText.TrimmedField(record, VonaPosition, 70),
                TitleBefore = FixedWidthText.TrimmedField(record, AkgrPosition, 30),
                TitleAfter = FixedWidthText.TrimmedField(record, Akg2Position, 30),
                CountryCode = FixedWidthText.TrimmedField(record, WkfzPosition, 3),
                PostalCode = FixedWidthText.TrimmedField(record, PlzlPosition, 9),
                Town = FixedWidthText.TrimmedField(record, WortPosition, 40),
                Street = FixedWidthText.TrimmedField(record, StraPosition, 50),
                ReportType = FixedWidthText.TrimmedField(record, MartPosition, 1),
                ProcessingDate = FixedWidthText.TrimmedField(record, VstdPosition, 8),
                Contact = FixedWidthText.TrimmedField(record, AnspPosition, 20),
                IncapacityFrom = FixedWidthText.TrimmedField(record, AuabPosition, 8),
                IncapacityTo = FixedWidthText.TrimmedField(record, AubiPosition, 8),
                ContinuationSince = FixedWidthText.TrimmedField(record, FortPosition, 8),
                Reason = FixedWidthText.TrimmedField(record, GrunPosition, 2),
                EndReason = FixedWidthText.TrimmedField(record, AfmePosition, 2),
            };
        }

        /// <summary>Always reads all 3 period blocks; a block beyond the declared count whose fields are all blank or zero contributes nothing.</summary>
        private static void ReadPeriods(KbCase kbCase, string record)
        {
            // Example: with a declared count of 1, a zero-filled second block and a filled third
            // block, blocks 1 and 3 are added. Blocks within the declared count are added even
            // when they are blank.
            int declared = ParseNumber(FixedWidthText.Field(record, AnzbPosition, 1));
            for (int index = 0; index < PeriodsPerRecord; index++)
            {
                // Example: index 1 gives start 495, so from is read at 495–502, to at 503–510 and
                // the incapacity date at 511–518.
                int start = FirstPeriodPosition + index * PeriodBlockLength;
                string from = FixedWidthText.TrimmedField(record, start, 8);
                string to = FixedWidthText.TrimmedField(record, start + 8, 8);
                string incapacity = FixedWidthText.TrimmedField(record, start + 16, 8);

                if (index >= declared && GermanFormat.IsEmptyOrZero(from) && GermanFormat.IsEmptyOrZero(to) && GermanFormat.IsEmptyOrZero(incapacity))
                    continue;

                kbCase.SickPayPeriods.Add(new KbSickPayPeriod(from, to, incapacity));
            }
        }

        private static int ParseNumber(string value)
        {
            int number;
            // Null becomes empty and surrounding spaces are trimmed. Anything that is not pure
            // digits, including a sign, yields 0, and so does a value that overflows int.
            return int.TryParse((value ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }
}
