namespace BrataDex.Rendering
{
    /// <summary>
    /// One readable per-employer document out of a received reply file: identified by its part token (see
    /// <see cref="EmployerPartition"/>), carrying its file-name tail and log token, its human-readable label (the
    /// PDF footer's employer line), its built layout, and — once serialized — its PDF bytes.
    /// </summary>
    internal sealed class ReadablePart
    {
        /// <summary>File-name tail <c>&lt;safe stem&gt;_INTERN.pdf</c>, in short (neutral,
        /// non-personal) form — the full reason the file may not be handed on lives in
        /// <see cref="UnassignedLabel"/>/<see cref="UnassignedListingHeader"/>/<see cref="UnassignedBanner"/>.</summary>
        public const string UnassignedFileNameTail = "_INTERN";

        /// <summary>Employer label for the unassigned part.</summary>
        public const string UnassignedLabel = "Nicht zugeordnet – nicht weitergeben";

        /// <summary>Header note for a listing that spans several employers' cases in one file.</summary>
        public const string UnassignedListingHeader = "INTERN – NICHT WEITERGEBEN: enthält die Fälle aller Dienstgeber dieser Datei";

        /// <summary>Leading notice bar of an unassigned document.</summary>
        public const string UnassignedBanner = "NICHT ZUGEORDNET – Versicherungsträger oder Beitragskontonummer fehlt, ist ungültig oder widersprüchlich. Nicht an einen Dienstgeber weitergeben, bevor die Zuordnung geklärt ist.";

        /// <summary>
        /// A null key becomes empty, which makes the part the unassigned one.
        /// </summary>
        public ReadablePart(string key, int caseCount, string label, LayoutDocument document)
        {
            this.Key = key ?? string.Empty;
            this.CaseCount = caseCount;
            this.Label = label;
            this.Document = document;
        }

        /// <summary>The part token this part was grouped by — the employer key (carrier code and BKNr, e.g.
        /// <c>11-1234567</c>), or the empty string for the unassigned part.</summary>
        public string Key
        {
            get;
            private set;
        }

        /// <summary>
        /// An empty key is the only marker for the unassigned part.
        /// </summary>
        public bool IsUnassigned => this.Key.Length == 0;

        public int CaseCount
        {
            get;
            private set;
        }

        /// <summary>File-name tail appended after the safe filename stem: <c>_&lt;key&gt;</c>, or
        /// <see cref="UnassignedFileNameTail"/> itself (no extra underscore before it) for the unassigned
        /// part.</summary>
        public string FileNameTail
        {
            get
            {
                if (!this.IsUnassigned)
                {
                    // The key is used verbatim in the file name, for example "_11-1234567".
                    return "_" + this.Key;
                }

                return UnassignedFileNameTail;
            }
        }

        /// <summary>Log/result token for this part: the key itself, or the bare lowercase word
        /// <c>intern</c> for the unassigned part.</summary>
        public string LogToken
        {
            get
            {
                if (!this.IsUnassigned)
                {
                    return this.Key;
                }

                // Lowercase, unlike the uppercase file-name tail.
                return "intern";
            }
        }

        public string Label
        {
            get;
            private set;
        }

        public LayoutDocument Document
        {
            get;
            private set;
        }

        /// <summary>Null until the PDF has been serialized for this part.</summary>
        public byte[] Pdf
        {
            get;
            set;
        }
    }
}
