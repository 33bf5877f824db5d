using System;
using System.Collections.Generic;
using System.IO;
using BrataDex.Logging;
using BrataDex.Rendering;
using BrataDex.Status;

namespace BrataDex.Commands
{
    /// <summary>
    /// Recreates the print-ready copies of a reply archive without contacting the service.
    /// <para>
    /// A received KV message mixes the cases of several Dienstgeber. This command uses the
    /// classification (<see cref="ReceivedReplyClassifier"/>) and the per-Dienstgeber layout
    /// (<see cref="ReadableReplyRenderer"/>) to write one print-ready copy per part of a reply.</para>
    /// <para>
    /// Files are only recognised by the layout of their content; a file that does not carry one is
    /// left exactly as it is. A copy is written only when it does not already exist or when its
    /// content differs, and only when it does not take the name of another file's copy.</para>
    /// <para>
    /// Every file is processed independently: a write failure on one file is reported, recorded and
    /// logged, and the remaining files are still rebuilt.</para>
    /// </summary>
    internal sealed class PrintReadyRebuilder
    {
        /// <summary>
        /// A file written within the last two minutes could still be worked on by a receive run,
        /// so it is skipped and the operator is told to run the recovery again later.
        /// </summary>
        public const int RecentWriteSeconds = 120;

        /// <summary>
        /// The layout of a reply is taken from its beginning. Reading that prefix instead of the
        /// whole file keeps a recovery pass over a large reply archive from reading every file
        /// completely.
        /// </summary>
        private const int ClassificationPrefixLength = 4096;

        private readonly Logger logger;

        /// <summary>Creates the command; <paramref name="logger"/> may be null.</summary>
        public PrintReadyRebuilder(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Scans <paramref name="inputPath"/>, recreates every missing or outdated print-ready copy and
        /// reports the counters. With <paramref name="dryRun"/> nothing is written or removed.
        /// </summary>
        /// <exception cref="OperatorDataException">
        /// <paramref name="inputPath"/> is neither an existing file nor an existing directory.
        /// </exception>
        public PrintReadyRebuildResult Execute(string inputPath, bool dryRun)
        {
            PrintReadyRebuildResult result = new PrintReadyRebuildResult();
            // Claims are compared without regard to case, matching Windows file names. This keeps
            // two replies from writing to the same copy in one run.
            HashSet<string> claimedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string resolvedPath;
            IList<string> entries;
            Dictionary<string, int> stemOwners;

            resolvedPath = ResolveInputPath(inputPath);
            result.InputPath = resolvedPath;
            result.IsDryRun = dryRun;

            entries = ListFiles(resolvedPath);
            // Stems are counted over the whole containing folder, even when a single file is
            // given. A clash with a neighbouring file is therefore still detected.
            stemOwners = CountStems(resolvedPath);
            for (int index = 0; index < entries.Count; index++)
            {
                // Files are handled one at a time in sorted order. When two replies would claim
                // the same copy, the first one in that order gets it.
                ProcessFile(entries[index], dryRun, claimedTargets, stemOwners, result);
            }

            result.Status = DecideStatus(result);
            Log("event=rebuild-print-ready-complete status=" + result.Status
                + " scanned=" + result.ScannedFileCount.ToString()
                + " found=" + result.FoundFileCount.ToString()
                + " rebuilt=" + result.RebuiltFileCount.ToString()
                + " unchanged=" + result.UnchangedFileCount.ToString()
                + " removed=" + result.RemovedFileCount.ToString()
                + " skipped=" + result.SkippedFileCount.ToString()
                + " fallback=" + result.FallbackFileCount.ToString()
                + " failed=" + result.FailedFileCount.ToString()
                + " dryRun=" + (dryRun ? "true" : "false") + ".");
            return result;
        }

        private void ProcessFile(
            string rawPath,
            bool dryRun,
            HashSet<string> claimedTargets,
            Dictionary<string, int> stemOwners,
            PrintReadyRebuildResult result)
        {
            string fileName = Path.GetFileName(rawPath);
            ReplyContentKind kind;
            string diagnostic;
            IList<ReadablePart> readableParts;
            List<KeyValuePair<string, byte[]>> targets = new List<KeyValuePair<string, byte[]>>();
            List<string> stale = new List<string>();
            string fallbackPath = ReceivedFileStorage.PrintReadyPartPathFor(rawPath, "_INTERN");
            bool hasFallback = false;
            FileInfo rawFile;
            byte[] rawContent;

            // Every entry is counted as scanned before any check, including files that are later
            // skipped or fail.
            result.ScannedFileCount++;

            try
            {
                rawFile = new FileInfo(rawPath);
                // Only the prefix is read to decide the kind. A read error here skips the file
                // rather than failing it.
                kind = ReceivedReplyClassifier.Classify(fileName, ReadPrefix(rawPath, ClassificationPrefixLength));
            }
            catch (IOException ex)
            {
                SkipLocked(rawPath, ex, result);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                SkipLocked(rawPath, ex, result);
                return;
            }

            // Files without a readable layout are left untouched and only counted as skipped.
            // FoundFileCount is not raised for them.
            if (!ReceivedReplyClassifier.HasReadableLayout(kind))
            {
                result.SkippedFileCount++;
                return;
            }

            result.FoundFileCount++;
            // The last-write check comes after the file is counted as found, so a recently written
            // reply still keeps the status from becoming nothing-found.
            if ((DateTime.UtcNow - rawFile.LastWriteTimeUtc).TotalSeconds < RecentWriteSeconds)
            {
                result.SkippedFileCount++;
                result.AddWarning("Skipped a reply written in the last " + RecentWriteSeconds.ToString()
                    + " seconds; a receive run may still be working on it, run again later: " + rawPath);
                Log("event=rebuild-print-ready-skipped reason=recent kind="
                    + ReceivedReplyClassifier.ToToken(kind) + " file=" + rawPath + ".");
                return;
            }

            // The renderer's limit is 32 MiB. A larger reply is recorded as a fallback without
            // being read, and its existing copies are left unchanged.
            if (rawFile.Length > ReadableReplyRenderer.MaxPayloadBytes)
            {
                RecordFallback(rawPath, kind, "too-large", result);
                result.AddWarning("A reply too large to read was left as it is; an earlier print-ready copy"
                    + " of it may hold the cases of several Dienstgeber: " + rawPath);
                return;
            }

            try
            {
                rawContent = ReadShared(rawPath);
            }
            catch (IOException ex)
            {
                SkipLocked(rawPath, ex, result);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                SkipLocked(rawPath, ex, result);
                return;
            }

            // This overwrites the kind taken from the prefix, so later log lines use the kind
            // found in the full content.
            readableParts = ReadableReplyRenderer.TryBuildPdfParts(fileName, rawContent, out kind, out diagnostic);
            if (readableParts != null)
            {
                for (int part = 0; part < readableParts.Count; part++)
                {
                    targets.Add(new KeyValuePair<string, byte[]>(
                        ReceivedFileStorage.PrintReadyPartPathFor(rawPath, readableParts[part].FileNameTail),
                        readableParts[part].Pdf));
                    // If any part is unassigned, the internal fallback copy is treated as still
                    // current and is not removed.
                    hasFallback = hasFallback || readableParts[part].IsUnassigned;
                }
            }
            else
            {
                bool isText;
                byte[] fallback = PrintReadyPdfFormatter.Build(
                    rawContent,
                    "INTERN – NICHT WEITERGEBEN: enthält die Fälle aller Dienstgeber dieser Datei",
                    out isText);
                // Every unsplittable reply counts as a fallback, whether or not an internal copy
                // can be made.
                RecordFallback(rawPath, kind, diagnostic, result);
                // A reply that is not text returns before any claim, write or removal, so its
                // earlier copies stay as they are.
                if (!isText)
                {
                    result.AddWarning("A reply that cannot be listed was left as it is; an earlier print-ready"
                        + " copy of it may hold the cases of several Dienstgeber: " + rawPath);
                    return;
                }
                targets.Add(new KeyValuePair<string, byte[]>(fallbackPath, fallback));
                hasFallback = true;
            }

            // The undivided print-ready copy is always outdated once a reply has been through this
            // step.
            stale.Add(ReceivedFileStorage.PrintReadyPathFor(rawPath));
            if (!hasFallback)
            {
                // Without an unassigned part, an earlier internal copy of the whole reply is outdated.
                stale.Add(fallbackPath);
            }

            // The order is claim, then write, then remove. Outdated copies are deleted only after
            // every new copy was written, so a failed write never leaves a reply without any copy.
            if (!ClaimTargets(rawPath, targets, stale, stemOwners, claimedTargets, result))
            {
                return;
            }
            if (!WriteTargets(rawPath, targets, kind, dryRun, result))
            {
                return;
            }
            RemoveStale(rawPath, stale, dryRun, result);
        }

        /// <summary>
        /// Reserves the files this reply's copies will be written to, or records that the name
        /// would clash.
        /// </summary>
        /// <remarks>
        /// A reply is skipped when its print-ready stem is shared by another file in the folder, or
        /// when one of its copies would carry the stem of a file in the folder or has already been
        /// claimed by another reply in this run.
        ///
        /// The reservation is kept even if writing the copies fails later.</remarks>
        private bool ClaimTargets(
            string rawPath,
            IList<KeyValuePair<string, byte[]>> targets,
            IList<string> stale,
            Dictionary<string, int> stemOwners,
            HashSet<string> claimedTargets,
            PrintReadyRebuildResult result)
        {
            string ownStem = ReceivedFileStorage.PrintReadyStemFor(Path.GetFileName(rawPath));
            string undividedPath = ReceivedFileStorage.PrintReadyPathFor(rawPath);
            int owners;
            int index;

            // The reply's own stem is counted once for the reply itself. A count above 1 means
            // another file in the folder has the same stem.
            if (stemOwners.TryGetValue(ownStem, out owners) && owners > 1)
            {
                SkipNameConflict(rawPath, result);
                return false;
            }

            for (index = 0; index < targets.Count; index++)
            {
                string stem = Path.GetFileNameWithoutExtension(targets[index].Key);
                // A target whose stem matches any file in the folder could overwrite or be taken
                // for that file, so the whole reply is skipped.
                if (stemOwners.ContainsKey(stem) || claimedTargets.Contains(targets[index].Key))
                {
                    SkipNameConflict(rawPath, result);
                    return false;
                }
            }

            for (index = 0; index < stale.Count; index++)
            {
                // The undivided copy carries the reply's own stem, which is always in stemOwners.
                // Checking it here would therefore skip every reply.
                if (string.Equals(stale[index], undividedPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (stemOwners.ContainsKey(Path.GetFileNameWithoutExtension(stale[index]))
                    || claimedTargets.Contains(stale[index]))
                {
                    SkipNameConflict(rawPath, result);
                    return false;
                }
            }

            // Targets are claimed only after every check has passed. A reply that is skipped
            // claims nothing.
            for (index = 0; index < targets.Count; index++)
            {
                claimedTargets.Add(targets[index].Key);
            }

            return true;
        }

        private bool WriteTargets(
            string rawPath,
            IList<KeyValuePair<string, byte[]>> targets,
            ReplyContentKind kind,
            bool dryRun,
            PrintReadyRebuildResult result)
        {
            bool allWritten = true;
            string failures = string.Empty;

            for (int index = 0; index < targets.Count; index++)
            {
                string targetPath = targets[index].Key;
                byte[] content = targets[index].Value;

                // An identical copy is counted as unchanged and is not rewritten. This check also
                // runs in a dry run, so the dry-run counts match a real run.
                if (HasSameContent(targetPath, content))
                {
                    result.UnchangedFileCount++;
                    continue;
                }

                if (dryRun)
                {
                    result.RebuiltFileCount++;
                    result.RebuiltFiles.Add(targetPath);
                    continue;
                }

                try
                {
                    bool replaced = WriteReplacing(targetPath, content);
                    // The counters are raised only after the write succeeded. A failed target is
                    // reported through RecordFailure instead.
                    result.RebuiltFileCount++;
                    result.RebuiltFiles.Add(targetPath);
                    Log("event=rebuild-print-ready-file kind=" + ReceivedReplyClassifier.ToToken(kind)
                        + " replaced=" + (replaced ? "true" : "false") + " file=" + targetPath + ".");
                }
                catch (IOException ex)
                {
                    allWritten = false;
                    failures = WarningAccumulator.Append(failures, "Could not write " + targetPath + ": " + ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    allWritten = false;
                    failures = WarningAccumulator.Append(failures, "Could not write " + targetPath + ": " + ex.Message);
                }
            }

            // All write errors of one reply are recorded as one failure, so FailedFileCount counts
            // replies, not copies.
            if (!allWritten)
            {
                RecordFailure(rawPath, failures, result);
            }
            return allWritten;
        }

        private void RemoveStale(
            string rawPath,
            IList<string> stale,
            bool dryRun,
            PrintReadyRebuildResult result)
        {
            string failures = string.Empty;

            for (int index = 0; index < stale.Count; index++)
            {
                string stalePath = stale[index];
                // A missing outdated copy is neither counted nor reported.
                if (!File.Exists(stalePath))
                {
                    continue;
                }

                if (dryRun)
                {
                    result.RemovedFileCount++;
                    result.RemovedFiles.Add(stalePath);
                    continue;
                }

                try
                {
                    File.Delete(stalePath);
                    result.RemovedFileCount++;
                    result.RemovedFiles.Add(stalePath);
                    Log("event=rebuild-print-ready-removed file=" + stalePath + ".");
                }
                catch (IOException ex)
                {
                    failures = WarningAccumulator.Append(failures, "Could not remove " + stalePath + ": " + ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    failures = WarningAccumulator.Append(failures, "Could not remove " + stalePath + ": " + ex.Message);
                }
            }

            // A removal failure marks the reply as failed, even though its new copies were already
            // written.
            if (failures.Length > 0)
            {
                RecordFailure(rawPath, failures, result);
            }
        }

        private void SkipNameConflict(string rawPath, PrintReadyRebuildResult result)
        {
            result.SkippedFileCount++;
            result.AddWarning("Skipped a reply whose print-ready copies would have the same name as another"
                + " reply's: " + rawPath);
            Log("event=rebuild-print-ready-skipped reason=name-conflict file=" + rawPath + ".");
        }

        private void RecordFallback(string rawPath, ReplyContentKind kind, string reason,
            PrintReadyRebuildResult result)
        {
            result.FallbackFileCount++;
            result.FallbackFiles.Add(rawPath);
            Log("event=rebuild-print-ready-fallback kind=" + ReceivedReplyClassifier.ToToken(kind)
                + " reason=" + reason + " file=" + rawPath + ".");
        }

        private void RecordFailure(string rawPath, string failures, PrintReadyRebuildResult result)
        {
            result.FailedFileCount++;
            result.FailedFiles.Add(rawPath);
            result.AddWarning(failures);
            Log("event=rebuild-print-ready-failed file=" + rawPath + " message=" + failures + ".");
        }

        private void SkipLocked(string rawPath, Exception ex, PrintReadyRebuildResult result)
        {
            result.SkippedFileCount++;
            result.AddWarning("Skipped a reply that could not be read now, run again later: " + rawPath
                + " (" + ex.Message + ")");
            Log("event=rebuild-print-ready-skipped reason=unreadable file=" + rawPath + " message=" + ex.Message + ".");
        }

        /// <summary>
        /// Decides the outcome from the counters: a dry run has priority, then a failure, then
        /// whether anything was found at all, then whether any reply had to fall back to the
        /// unassigned rendering.
        /// </summary>
        private static string DecideStatus(PrintReadyRebuildResult result)
        {
            // A dry run always reports dry-run-completed. In a dry run nothing is written or
            // deleted, so no write or delete can fail.
            if (result.IsDryRun)
            {
                return PrintReadyRebuildStatuses.DryRunCompleted;
            }
            if (result.FailedFileCount > 0)
            {
                return PrintReadyRebuildStatuses.Failed;
            }
            // Replies that were found but then skipped or fell back still count as found.
            if (result.FoundFileCount == 0)
            {
                return PrintReadyRebuildStatuses.NothingFound;
            }
            return result.FallbackFileCount > 0
                ? PrintReadyRebuildStatuses.CompletedWithFallbacks
                : PrintReadyRebuildStatuses.Completed;
        }

        private static IList<string> ListFiles(string inputPath)
        {
            List<string> files = new List<string>();
            string[] entries;

            if (File.Exists(inputPath))
            {
                files.Add(inputPath);
                return files;
            }

            entries = Directory.GetFiles(inputPath, "*", SearchOption.TopDirectoryOnly);
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
            files.AddRange(entries);
            return files;
        }

        /// <summary>
        /// Counts how many of the <paramref name="inputPath"/> files carry each print-ready stem, so a
        /// stem shared by two replies can be recognised before either of them writes a copy.
        /// </summary>
        private static Dictionary<string, int> CountStems(string inputPath)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // For a single file the counts come from its containing folder, which the stem-clash
            // checks need.
            string folder = File.Exists(inputPath) ? Path.GetDirectoryName(inputPath) : inputPath;
            string[] entries = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly);

            for (int index = 0; index < entries.Length; index++)
            {
                string stem = ReceivedFileStorage.PrintReadyStemFor(Path.GetFileName(entries[index]));
                int count;
                // A missed lookup leaves count at 0, so the first file with a stem stores 1.
                counts.TryGetValue(stem, out count);
                counts[stem] = count + 1;
            }

            return counts;
        }

        private static string ResolveInputPath(string inputPath)
        {
            string resolvedPath = Path.IsPathRooted(inputPath)
                ? Path.GetFullPath(inputPath)
                : Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, inputPath));

            if (!File.Exists(resolvedPath) && !Directory.Exists(resolvedPath))
            {
                throw new OperatorDataException(
                    FailureAdvice.ForMissingRebuildInput(resolvedPath),
                    "The rebuild-print-ready input path was not found: " + resolvedPath);
            }

            return resolvedPath;
        }

        /// <summary>
        /// Returns the first <paramref name="length"/> bytes of a file (or the whole file when it is
        /// shorter). The layout of a reply is decided from these, so there is no need to read the rest
        /// of a large reply archive.
        /// </summary>
        internal static byte[] ReadPrefix(string path, int length)
        {
            // Sharing read, write and delete lets the prefix be read while another process still
            // holds the file open.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                // The buffer is capped at the current file length, so the cast to int cannot
                // overflow when length is an int.
                byte[] content = new byte[(int)Math.Min(length, stream.Length)];
                int offset = 0;
                while (offset < content.Length)
                {
                    int read = stream.Read(content, offset, content.Length - offset);
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }
                // If the file shrank while it was being read, the result is trimmed to the bytes
                // actually read.
                if (offset < content.Length)
                {
                    Array.Resize(ref content, offset);
                }
                return content;
            }
        }

        /// <summary>
        /// Reads a whole file while allowing other readers to open it as well.
        /// </summary>
        private static byte[] ReadShared(string path)
        {
            // Only read sharing is allowed. A file that another process has open for writing
            // throws an IOException here, and the reply is skipped as unreadable.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (MemoryStream buffer = new MemoryStream())
            {
                byte[] block = new byte[81920];
                int read;
                while ((read = stream.Read(block, 0, block.Length)) > 0)
                {
                    buffer.Write(block, 0, read);
                }
                return buffer.ToArray();
            }
        }

        private static bool HasSameContent(string path, byte[] content)
        {
            byte[] existing;
            int index;

            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                // An unreadable existing copy is treated as different, so a write is attempted and
                // any error is reported there.
                existing = File.ReadAllBytes(path);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            // The lengths are compared first, so the byte loop never runs past the end of either
            // array.
            if (existing.Length != content.Length)
            {
                return false;
            }

            for (index = 0; index < existing.Length; index++)
            {
                if (existing[index] != content[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces an existing copy by writing the new content under a temporary name and
        /// swapping it in.
        /// </summary>
        /// <returns><c>true</c> if an existing copy was replaced, <c>false</c> if the copy is new.</returns>
        private static bool WriteReplacing(string target, byte[] content)
        {
            string directory = Path.GetDirectoryName(target);
            string temporaryPath;
            bool replaced = false;

            Directory.CreateDirectory(directory);
            // The temporary file sits in the target's folder, so the replace or move stays on one
            // volume. The GUID keeps parallel runs from colliding.
            temporaryPath = Path.Combine(directory, "~" + Path.GetFileNameWithoutExtension(target)
                + "." + Guid.NewGuid().ToString("N") + ".tmp");

            try
            {
                // CreateNew never overwrites an existing file. Flush(true) pushes the bytes to
                // disk before the swap.
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    stream.Write(content, 0, content.Length);
                    stream.Flush(true);
                }

                if (File.Exists(target))
                {
                    replaced = true;
                    try
                    {
                        // No backup is kept. Passing true ignores metadata merge errors.
                        File.Replace(temporaryPath, target, null, true);
                    }
                    catch (IOException)
                    {
                        // If Replace throws an IOException, the target is deleted and then moved
                        // into place. Between those two steps the copy briefly does not exist.
                        File.Delete(target);
                        File.Move(temporaryPath, target);
                    }
                }
                else
                {
                    File.Move(temporaryPath, target);
                }

                return replaced;
            }
            finally
            {
                // On any failure the temporary file is removed, and errors during that cleanup are
                // ignored so the original exception is kept.
                if (File.Exists(temporaryPath))
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        private void Log(string message)
        {
            // The logger may be null, in which case messages are dropped.
            if (logger != null)
            {
                logger.Info(message);
            }
        }
    }

    /// <summary>Counters and details of one print-ready recovery run.</summary>
    internal sealed class PrintReadyRebuildResult
    {
        public PrintReadyRebuildResult()
        {
            Status = string.Empty;
            InputPath = string.Empty;
            WarningMessage = string.Empty;
            RebuiltFiles = new List<string>();
            RemovedFiles = new List<string>();
            FallbackFiles = new List<string>();
            FailedFiles = new List<string>();
        }

        /// <summary>One of the <see cref="PrintReadyRebuildStatuses"/> constants.</summary>
        public string Status { get; set; }

        /// <summary>The absolute path that was scanned.</summary>
        public string InputPath { get; set; }

        /// <summary>True for a run that wrote nothing.</summary>
        public bool IsDryRun { get; set; }

        /// <summary>Number of files considered, printable or not.</summary>
        public int ScannedFileCount { get; set; }

        /// <summary>Number of received replies that carry a readable layout.</summary>
        public int FoundFileCount { get; set; }

        /// <summary>Number of copies written, or that would be written by a dry run.</summary>
        public int RebuiltFileCount { get; set; }

        /// <summary>Number of copies that already exist with the expected content.</summary>
        public int UnchangedFileCount { get; set; }

        /// <summary>Number of outdated copies removed, or that would be removed by a dry run.</summary>
        public int RemovedFileCount { get; set; }

        /// <summary>Number of files left without a new copy.</summary>
        public int SkippedFileCount { get; set; }

        /// <summary>Number of replies that could not be split by Dienstgeber.</summary>
        public int FallbackFileCount { get; set; }

        /// <summary>Number of files where a write or delete failed.</summary>
        public int FailedFileCount { get; set; }

        /// <summary>Copies that were written or would be written.</summary>
        public IList<string> RebuiltFiles { get; private set; }

        /// <summary>Copies that were removed or would be removed.</summary>
        public IList<string> RemovedFiles { get; private set; }

        /// <summary>Replies that could not be split by Dienstgeber.</summary>
        public IList<string> FallbackFiles { get; private set; }

        /// <summary>Replies whose copies could not be updated.</summary>
        public IList<string> FailedFiles { get; private set; }

        /// <summary>The accumulated warning text, or an empty string.</summary>
        public string WarningMessage { get; private set; }

        /// <summary>Appends a warning, keeping the messages already collected.</summary>
        public void AddWarning(string message)
        {
            WarningMessage = WarningAccumulator.Append(WarningMessage, message);
        }
    }

    /// <summary>Status strings of a print-ready recovery run, for the console output.</summary>
    internal static class PrintReadyRebuildStatuses
    {
        public const string Completed = "completed";
        public const string CompletedWithFallbacks = "completed-with-fallbacks";
        public const string NothingFound = "nothing-found";
        public const string Failed = "failed";
        public const string DryRunCompleted = "dry-run-completed";

        /// <summary>True when <paramref name="status"/> equals <paramref name="expected"/>.</summary>
        public static bool Is(string status, string expected)
        {
            // The comparison is ordinal and case-sensitive, unlike the case-insensitive status
            // check used for printing.
            return string.Equals(status, expected, StringComparison.Ordinal);
        }
    }
}
