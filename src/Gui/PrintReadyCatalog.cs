using System;
using System.Collections.Generic;
using BrataDex.Commands;
using BrataDex.Rendering;

namespace BrataDex.Gui
{
    /// <summary>
    /// One scan of a reply folder's print-ready PDFs, as PrintReadyCatalogBuilder fills it: every
    /// entry, and the entries grouped by contribution account.
    /// </summary>
    internal sealed class PrintReadyCatalog
    {
        public PrintReadyCatalog()
        {
            ReplyFolder = string.Empty;
            PrintReadyFolder = string.Empty;
            PrintReadySubfolders = new List<string>();
            Entries = new List<CatalogEntry>();
            Groups = new List<CatalogGroup>();
        }

        public string ReplyFolder { get; set; }
        public string PrintReadyFolder { get; set; }
        public bool PrintReadyFolderExists { get; set; }
        public DateTime ScannedAt { get; set; }
        public bool JournalReadable { get; set; }
        public int JournalSkippedLines { get; set; }
        public List<string> PrintReadySubfolders { get; private set; }
        public List<CatalogEntry> Entries { get; private set; }
        public List<CatalogGroup> Groups { get; private set; }

        /// <summary>ASCII token of a group kind: the key of the fixed groups and the describe value.</summary>
        public static string GroupToken(CatalogGroupKind kind)
        {
            switch (kind)
            {
                case CatalogGroupKind.Account: return "account";
                case CatalogGroupKind.Review: return "review";
                case CatalogGroupKind.Internal: return "internal";
                case CatalogGroupKind.Confirmation: return "confirmation";
                default: return "other";
            }
        }

        /// <summary>German label of a fixed group, shown in the "Beitragskonto" column.</summary>
        public static string GroupLabel(CatalogGroupKind kind)
        {
            switch (kind)
            {
                case CatalogGroupKind.Account: return "Beitragskonto";
                case CatalogGroupKind.Review: return "Zu prüfen – nicht weitergeben";
                case CatalogGroupKind.Internal: return "Intern – nicht weitergeben";
                case CatalogGroupKind.Confirmation: return "Meldebestätigungen und Fehlerprotokolle";
                default: return "Sonstige Rückmeldungen";
            }
        }

        /// <summary>
        /// The employer line of the PDF footer, "Beitragskonto &lt;BKNr&gt; · &lt;carrier name&gt;
        /// (&lt;code&gt;)", so the account filter also finds the carrier's name.
        /// </summary>
        public static string AccountLabel(string carrierCode, string accountNumber)
        {
            return "Beitragskonto " + accountNumber + " · "
                + GermanFormat.WithCode(SocialInsuranceCodes.CarrierName(carrierCode), carrierCode);
        }

        /// <summary>German document type of an entry, from its source reply.</summary>
        public static string KindLabel(CatalogEntry entry)
        {
            if (entry.Group == CatalogGroupKind.Confirmation)
            {
                return "Meldebestätigung/Fehlerprotokoll";
            }
            if (!entry.SourceKindKnown)
            {
                return "Rückmeldung unbekannter Art";
            }
            switch (entry.SourceKind)
            {
                case ReplyContentKind.SickLeaveCertificate: return SocialInsuranceCodes.StockName("KB");
                case ReplyContentKind.ClearingList: return "Clearingmeldung";
                case ReplyContentKind.Notice: return "Mitteilung";
                default: return "Sonstige Rückmeldung";
            }
        }

        /// <summary>Order of the search groups: KB, clearing, confirmations, notices, other, unknown.</summary>
        public static int KindRank(CatalogEntry entry)
        {
            if (entry.Group == CatalogGroupKind.Confirmation)
            {
                return 2;
            }
            if (!entry.SourceKindKnown)
            {
                return 5;
            }
            switch (entry.SourceKind)
            {
                case ReplyContentKind.SickLeaveCertificate: return 0;
                case ReplyContentKind.ClearingList: return 1;
                case ReplyContentKind.Notice: return 3;
                default: return 4;
            }
        }
    }

    /// <summary>One print-ready PDF with its source reply and journal state.</summary>
    internal sealed class CatalogEntry
    {
        public string PdfPath { get; set; }
        public string FileName { get; set; }
        /// <summary>Canonical "CC-BKNR" of an account copy; empty otherwise.</summary>
        public string Key { get; set; }
        public string CarrierCode { get; set; }
        public string AccountNumber { get; set; }
        /// <summary>One of <see cref="CatalogReviewReasons"/>, or empty.</summary>
        public string ReviewReason { get; set; }
        public CatalogGroupKind Group { get; set; }
        public string SourcePath { get; set; }
        public ReplyContentKind SourceKind { get; set; }
        public bool SourceKindKnown { get; set; }
        public bool IsRecent { get; set; }
        public bool ChangedSinceDone { get; set; }
        /// <summary>MinValue when unknown.</summary>
        public DateTime ReceivedAt { get; set; }
        /// <summary>Null while the journal has no line for this file.</summary>
        public JournalState Journal { get; set; }

        public string KindToken
        {
            get { return SourceKindKnown ? ReceivedReplyClassifier.ToToken(SourceKind) : "unknown"; }
        }

        /// <summary>The part of the source this copy was rendered from, as ReadablePart.FileNameTail names it.</summary>
        public string PartTail
        {
            get
            {
                if (Group == CatalogGroupKind.Internal)
                {
                    return ReadablePart.UnassignedFileNameTail;
                }
                return string.IsNullOrEmpty(Key) ? string.Empty : "_" + Key;
            }
        }

        public bool IsDone
        {
            get { return Journal != null && Journal.IsDone; }
        }

        public bool IsExported
        {
            get { return Journal != null && Journal.ExportedAt != DateTime.MinValue; }
        }

        /// <summary>Review and internal copies are never handed on, so they are never open.</summary>
        public bool IsOpen
        {
            get { return IsMarkableGroup(Group) && !IsDone; }
        }

        /// <summary>A file still being written (recent) is not marked, printed or exported.</summary>
        public bool CanMark
        {
            get { return IsMarkableGroup(Group) && !IsRecent; }
        }

        public bool CanPrint
        {
            get { return Group != CatalogGroupKind.Review && !IsRecent; }
        }

        public bool CanExport
        {
            get { return Group == CatalogGroupKind.Account && !string.IsNullOrEmpty(Key) && !IsRecent; }
        }

        public PrintCopyRequest ToPrintRequest()
        {
            return new PrintCopyRequest(PdfPath, SourcePath);
        }

        internal static bool IsMarkableGroup(CatalogGroupKind kind)
        {
            return kind == CatalogGroupKind.Account
                || kind == CatalogGroupKind.Confirmation
                || kind == CatalogGroupKind.Other;
        }
    }

    /// <summary>A row of the group list: one account, or one of the fixed groups.</summary>
    internal sealed class CatalogGroup
    {
        public CatalogGroup(CatalogGroupKind kind, string key, string label)
        {
            Kind = kind;
            Key = key;
            Label = label;
            Entries = new List<CatalogEntry>();
        }

        public CatalogGroupKind Kind { get; private set; }
        public string Key { get; private set; }
        public string Label { get; private set; }
        public List<CatalogEntry> Entries { get; private set; }

        public int OpenCount
        {
            get
            {
                int open = 0;
                for (int i = 0; i < Entries.Count; i++)
                {
                    if (Entries[i].IsOpen) { open++; }
                }
                return open;
            }
        }

        public bool IsMarkable
        {
            get { return CatalogEntry.IsMarkableGroup(Kind); }
        }
    }
}
