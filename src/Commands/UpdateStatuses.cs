/*
 * Status tokens for the update command. Is compares them ordinally and case-sensitively, unlike
 * PrintStatuses.Is, which ignores case.
 */
using System;

namespace BrataDex.Commands
{
    internal static class UpdateStatuses
    {
        public const string UpToDate = "up-to-date";
        public const string Available = "available";
        public const string Updated = "updated";
        public const string Failed = "failed";
        public const string Incomplete = "incomplete";

        public static bool Is(string status, string expected)
        {
            return string.Equals(status, expected, StringComparison.Ordinal);
        }
    }
}
