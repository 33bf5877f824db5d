namespace BrataDex.Gui
{
    /// <summary>
    /// Grouping of the print-ready catalog in the overview window: every entry sits in
    /// exactly one of these groups, and each group gets its own row in the group list.
    /// </summary>
    internal enum CatalogGroupKind
    {
        /// <summary>Copies for one contribution account, rendered from a KB or clearing reply.</summary>
        Account,

        /// <summary>Must be reviewed by a person before it may be handed on.</summary>
        Review,

        /// <summary>Internal copies (_INTERN): cases without a sure employer, or a reply that could not be read; never handed on.</summary>
        Internal,

        /// <summary>Protocols and other replies that belong to no single employer.</summary>
        Other,

        /// <summary>Receipt confirmation of a submission.</summary>
        Confirmation,
    }

    /// <summary>
    /// Reasons a print-ready copy goes to review.
    /// </summary>
    internal static class CatalogReviewReasons
    {
        public const string LegacyCombined = "legacy-combined";
        public const string SourceMissing = "source-missing";
        public const string SourceAmbiguous = "source-ambiguous";
        public const string SourceNotKbOrCm = "source-not-kb-cm";
        public const string SourceUnreadable = "source-unreadable";
        public const string NonCanonicalKey = "non-canonical-key";
    }
}
