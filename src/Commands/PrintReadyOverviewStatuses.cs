using System;

namespace BrataDex.Commands
{
    // Outcome tokens emitted by `PrintReadyOverviewLauncher.Launch`.
    // Exposed as constants so call sites can reference a single source
    // of truth.
    //
    // - `Opened`     overview GUI is up (or has been signalled to come up).
    // - `Suppressed` Current user is non-interactive or a
    //                dialog-suppression switch is set; no GUI was spawned.
    // - `Failed`     spawn / lock setup failed.
    internal static class PrintReadyOverviewStatuses
    {
        /// <summary>
        /// These literals match the strings Launch returns; change both together.
        /// </summary>
        public const string Opened = "opened";
        public const string Suppressed = "suppressed";
        public const string Failed = "failed";

        /// <summary>
        /// Comparison is case-sensitive, unlike PrintStatuses.Is.
        /// </summary>
        public static bool Is(string status, string expected)
        {
            return string.Equals(status, expected, StringComparison.Ordinal);
        }
    }
}
