namespace BrataDex.Gui
{
    /// <summary>
    /// Grouping of the form catalog into the operator's catalog window: every entry
    /// sits in exactly one of these groups, and each group gets its own list of the window.
    /// </summary>
    internal enum CatalogGroupKind
    {
        /// <summary>Actively usable according to the resolved TORVOZA profile.</summary>
        Account,

        /// <summary>Must be human-reviewed before it may be imported as a profile.</summary>
        Review,

        /// <summary>Program-internal prints; not sendable.</summary>
        Internal,

        /// <summary>No sendable profile and no help/internal marker.</summary>
        Other,

        /// <summary>Receipt confirmation of a submission.</summary>
        Confirmation,
    }

    /// <summary>
    /// Reasons an initial-import entry needs review.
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
