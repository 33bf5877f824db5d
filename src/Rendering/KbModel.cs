using System.Collections.Generic;

namespace BrataDex.Rendering
{
    /// <summary>A parsed KB file (Krankenstandsbescheinigungen): one or more datasets, each lead record to
    /// closing record. Filled only by <see cref="KbFileParser"/>.</summary>
    internal sealed class KbFile
    {
        public KbFile()
        {
            this.Datasets = new List<KbDataset>();
        }

        public IList<KbDataset> Datasets { get; private set; }

        /// <summary>Number of cases over all datasets; 0 means the file holds no certificate at all.</summary>
        public int CaseCount
        {
            get
            {
                int count = 0;
                for (int index = 0; index < this.Datasets.Count; index++)
                {
                    count += this.Datasets[index].Cases.Count;
                }

                return count;
            }
        }
    }

    /// <summary>One dataset of a KB file: the lead record's fields as raw trimmed strings (date yyyyMMdd,
    /// time hhmmss), the record counts and the operator-facing warnings about its completeness.</summary>
    internal sealed class KbDataset
    {
        public KbDataset()
        {
            this.Version = string.Empty;
            this.Project = string.Empty;
            this.MediumNumber = string.Empty;
            this.CreationDate = string.Empty;
            this.CreationTime = string.Empty;
            this.Warnings = new List<string>();
            this.Cases = new List<KbCase>();
        }

        public string Version { get; set; }
        public string Project { get; set; }
        public string MediumNumber { get; set; }
        public string CreationDate { get; set; }
        public string CreationTime { get; set; }

        /// <summary>Records read so far, lead and closing record included.</summary>
        public int ReadRecordCount { get; set; }

        /// <summary>The closing record's count; null when there was no readable one.</summary>
        public int? DeclaredRecordCount { get; set; }

        public IList<string> Warnings { get; private set; }
        public IList<KbCase> Cases { get; private set; }
    }

    /// <summary>One sick-leave certificate: the header fields of its first record (trimmed, never null once
    /// parsed), the record numbers and sick-pay periods of all its records, and its own warnings.</summary>
    internal sealed class KbCase
    {
        public KbCase()
        {
            this.Warnings = new List<string>();
            this.RecordNumbers = new List<string>();
            this.SickPayPeriods = new List<KbSickPayPeriod>();
        }

        /// <summary>The dataset the case was read from: the only way its warnings reach the document.</summary>
        public KbDataset Dataset { get; set; }

        public string CarrierCode { get; set; }
        public string Bknr { get; set; }
        public string EmployerName { get; set; }
        public string Vsnr { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public string TitleBefore { get; set; }
        public string TitleAfter { get; set; }
        public string CountryCode { get; set; }
        public string PostalCode { get; set; }
        public string Town { get; set; }
        public string Street { get; set; }
        public string ReportType { get; set; }
        public string ProcessingDate { get; set; }
        public string Contact { get; set; }
        public string IncapacityFrom { get; set; }
        public string IncapacityTo { get; set; }
        public string ContinuationSince { get; set; }
        public string Reason { get; set; }
        public string EndReason { get; set; }

        public IList<string> Warnings { get; private set; }
        public IList<string> RecordNumbers { get; private set; }
        public IList<KbSickPayPeriod> SickPayPeriods { get; private set; }
    }

    /// <summary>One sick-pay period block: from, to and the third 8-character value, each trimmed and possibly
    /// empty or all zeros.</summary>
    internal sealed class KbSickPayPeriod
    {
        public KbSickPayPeriod(string from, string to, string incapacity)
        {
            this.From = from ?? string.Empty;
            this.To = to ?? string.Empty;
            this.Incapacity = incapacity ?? string.Empty;
        }

        public string From { get; private set; }
        public string To { get; private set; }
        public string Incapacity { get; private set; }
    }
}
