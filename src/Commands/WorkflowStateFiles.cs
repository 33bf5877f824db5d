/*
 * Lists the state files to read, in order: the effective state file first, then the
 * send-confirmation and receive-all files in the output folder, each listed once.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrataDex.Commands
{
    internal static class WorkflowStateFiles
    {
        public const string SendConfirmationFileName = "send-confirmation-state.jsonl";
        public const string ReceiveAllFileName = "receive-all-state.jsonl";

        public const string PrintReadyJournalFileName = "print-ready-journal.jsonl";

        public static IList<string> ResolveReadPaths(string effectiveStateFilePath, string outputPath)
        {
            List<string> paths = new List<string>();
            AddIfNew(paths, effectiveStateFilePath);
            if (!string.IsNullOrEmpty(outputPath))
            {
                AddIfNew(paths, Path.Combine(outputPath, SendConfirmationFileName));
                AddIfNew(paths, Path.Combine(outputPath, ReceiveAllFileName));
            }

            return paths;
        }

        private static void AddIfNew(IList<string> paths, string candidate)
        {
            if (string.IsNullOrEmpty(candidate))
            {
                return;
            }

            string full;
            try
            {
                // GetFullPath throws on malformed paths, and such a candidate is skipped without
                // any report.
                full = Path.GetFullPath(candidate);
            }
            catch (Exception)
            {
                return;
            }

            for (int index = 0; index < paths.Count; index++)
            {
                // Duplicates are compared as full paths ignoring case, so an effective path equal
                // to one of the output folder files is listed only once.
                if (string.Equals(paths[index], full, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            paths.Add(full);
        }
    }
}
