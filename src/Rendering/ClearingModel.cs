using System.Collections.Generic;

namespace BrataDex.Rendering
{
    /// <summary>A parsed clearing list (dialogfallListe): its cases in document order. Filled only by
    /// <see cref="ClearingFileParser"/>.</summary>
    internal sealed class ClearingFile
    {
        public ClearingFile()
        {
            this.Cases = new List<ClearingCase>();
        }

        public IList<ClearingCase> Cases { get; private set; }
    }

    /// <summary>
    /// One clearing case (dialogfall). At most one of <see cref="ContentProblem"/>, <see cref="Content"/> and
    /// <see cref="GenericRows"/> is filled; all three may stay empty.
    /// </summary>
    internal sealed class ClearingCase
    {
        public ClearingCase()
        {
            this.TestFlag = string.Empty;
            this.ContainerVersion = string.Empty;
            this.DeliveryReason = string.Empty;
            this.ProvidedAt = string.Empty;
            this.Urgency = string.Empty;
            this.CarrierCode = string.Empty;
            this.Bknr = string.Empty;
            this.ReferenceValue = string.Empty;
            this.Vsnr = string.Empty;
            this.FamilyName = string.Empty;
            this.GivenName = string.Empty;
            this.ProjectCode = string.Empty;
            this.StockCode = string.Empty;
            this.RecordType = string.Empty;
            this.RecordTypeName = string.Empty;
            this.ContentVersion = string.Empty;
            // Written by the parser only when there is a problem.
            this.ContentProblem = string.Empty;
            this.SubjectInfo = new List<KeyValuePair<string, string>>();
            this.GenericRows = new List<KeyValuePair<string, string>>();
        }

        public string TestFlag { get; set; }
        public string ContainerVersion { get; set; }
        public string DeliveryReason { get; set; }
        public string ProvidedAt { get; set; }
        public string Urgency { get; set; }
        public string CarrierCode { get; set; }
        public string Bknr { get; set; }
        public string ReferenceValue { get; set; }
        public string Vsnr { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public string ProjectCode { get; set; }
        public string StockCode { get; set; }
        public string RecordType { get; set; }
        public string RecordTypeName { get; set; }
        public string ContentVersion { get; set; }
        public string ContentProblem { get; set; }

        /// <summary>The recognised clearing result; null unless the inner document was one.</summary>
        public ClearingContent Content { get; set; }

        /// <summary>fachinformation entries (typ, wert) in document order, duplicates kept.</summary>
        public IList<KeyValuePair<string, string>> SubjectInfo { get; private set; }

        /// <summary>Leaf rows (element name, value) of an inner document that is not a recognised result.</summary>
        public IList<KeyValuePair<string, string>> GenericRows { get; private set; }
    }

    /// <summary>The recognised inner document of a clearing case (clearingInformationenExtern).</summary>
    internal sealed class ClearingContent
    {
        public ClearingContent()
        {
            this.MeldungStatus = string.Empty;
            this.MeldungStatusZusatz = string.Empty;
            this.StornoAllowed = string.Empty;
            this.Items = new List<ClearingInformation>();
        }

        public string MeldungStatus { get; set; }
        public string MeldungStatusZusatz { get; set; }
        public string StornoAllowed { get; set; }
        public IList<ClearingInformation> Items { get; private set; }
    }

    /// <summary>One clearingInformationExtern: urgency, code and text of the carrier's system, and its data.</summary>
    internal sealed class ClearingInformation
    {
        public ClearingInformation()
        {
            this.Urgency = string.Empty;
            this.Code = string.Empty;
            this.Text = string.Empty;
            this.Data = new List<ClearingDatum>();
        }

        public string Urgency { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
        public IList<ClearingDatum> Data { get; private set; }
    }

    /// <summary>One clearingDatenExtern: parameter type code, label and value.</summary>
    internal sealed class ClearingDatum
    {
        public ClearingDatum(string typeCode, string label, string value)
        {
            this.TypeCode = typeCode ?? string.Empty;
            this.Label = label ?? string.Empty;
            this.Value = value ?? string.Empty;
        }

        public string TypeCode { get; private set; }
        public string Label { get; private set; }
        public string Value { get; private set; }
    }
}
