/*
 * Builds a catalog of the PDFs in a reply folder's print-ready subfolder and sorts each one into a
 * group by its filename and by the classified kind of the received source file it came from. Build
 * lists the folder's top-level files and maps each stem to its owning source files. It describes
 * and classifies every PDF, overlays the journal state, and then assembles ordered groups. The
 * classification and hash caches, and the set of sources trusted as complete, live on the
 * instance, so a reused builder skips re-reading files whose size and write time have not changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BrataDex.Commands;
using BrataDex.Rendering;

namespace BrataDex.Gui
{
    /* Folder-backed scan. Groups are derived from filenames alone; each PDF is
     * classified from its SOURCE (the parked received file). */
    internal sealed class PrintReadyCatalogBuilder
    {
        /// <summary>
        /// Size of the source prefix handed to the classifier, so classification never needs to
        /// read a whole file.
        /// </summary>
        private const int ClassificationPrefixLength = 4096;
        /// <summary>
        /// A key is exactly two alphanumerics, a dash, then one or more alphanumerics, e.g.
        /// "AA-123"; so "bar-2" does not match because its first part has three characters.
        /// </summary>
        private static readonly Regex KeyShape = new Regex("^[0-9A-Za-z]{2}-[0-9A-Za-z]+$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The match is greedy, so "A-1-2" splits into base "A-1" and counter "2", and only the
        /// last dash-number suffix is stripped.
        /// </summary>
        private static readonly Regex CounterSuffix = new Regex("^(.+)-([0-9]+)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Classification results keyed case-insensitively by source path; an entry is reused only
        /// while the file's length and last-write ticks still match, and nothing here ever removes
        /// entries.
        /// </summary>
        private readonly Dictionary<string, CachedKind> cache =
            new Dictionary<string, CachedKind>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SHA-256 results keyed by PDF path, with the same length and write-tick validity check as
        /// the classification cache.
        /// </summary>
        private readonly Dictionary<string, CachedHash> hashes =
            new Dictionary<string, CachedHash>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full paths of sources that must not be marked recent even when recently written; Finish
        /// looks them up by GetFullPath, so they are stored in that form.
        /// </summary>
        private HashSet<string> completeSources =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Merges the given paths into the trusted set and replaces the set reference instead of
        /// changing it in place; any path that GetFullPath rejects is silently skipped.
        /// </summary>
        public void TrustAsComplete(IList<string> sourcePaths)
        {
            HashSet<string> merged = new HashSet<string>(completeSources, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < sourcePaths.Count; i++)
            {
                try { merged.Add(Path.GetFullPath(sourcePaths[i])); }
                catch (Exception) { }
            }
            completeSources = merged;
        }

        /// <summary>
        /// Scans only the top level of the folder; a later Build call reuses the caches but rescans
        /// the filesystem from scratch.
        /// </summary>
        public PrintReadyCatalog Build(string replyFolder)
        {
            PrintReadyCatalog catalog = new PrintReadyCatalog();
            catalog.ReplyFolder = replyFolder;
            catalog.PrintReadyFolder = Path.Combine(replyFolder, "print-ready");
            catalog.PrintReadyFolderExists = Directory.Exists(catalog.PrintReadyFolder);
            catalog.ScannedAt = DateTime.Now;
            // Defaults to readable so an early return, which never consults the journal, does not
            // report an unreadable journal.
            catalog.JournalReadable = true;

            // With no print-ready folder, the catalog carries only the names of subfolders that do
            // have one, and no entries or groups.
            if (!catalog.PrintReadyFolderExists)
            {
                catalog.PrintReadySubfolders.AddRange(FindPrintReadySubfolders(replyFolder));
                return catalog;
            }

            // The stem map comes from the reply folder itself, not print-ready, so each PDF can be
            // traced back to the received file it was made from.
            Dictionary<string, List<string>> owners = CollectStemOwners(replyFolder);
            string[] pdfFiles = Directory.GetFiles(catalog.PrintReadyFolder, "*", SearchOption.TopDirectoryOnly);
            // Sorting fixes the entry order, and the later group sorts rely on a stable input when
            // times and names tie.
            Array.Sort(pdfFiles, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pdfFiles.Length; i++)
            {
                string name = Path.GetFileName(pdfFiles[i]);
                // Names beginning with "~" are skipped before the extension check; the extension
                // match ignores case, so ".PDF" is also included.
                if (name.StartsWith("~", StringComparison.Ordinal)) { continue; }
                if (!string.Equals(Path.GetExtension(name), ".pdf", StringComparison.OrdinalIgnoreCase)) { continue; }
                catalog.Entries.Add(Describe(pdfFiles[i], owners));
            }

            // The journal must be applied before grouping, though grouping itself only reads each
            // entry's Group, Key and ReceivedAt.
            ApplyJournal(catalog);
            BuildGroups(catalog);
            return catalog;
        }

        private void ApplyJournal(PrintReadyCatalog catalog)
        {
            Dictionary<string, JournalState> states;
            int skipped;
            // The load result sets JournalReadable; the loop then reads the states dictionary and
            // matches entries by bare file name.
            catalog.JournalReadable = new PrintReadyJournal(catalog.ReplyFolder).TryLoad(out states, out skipped);
            catalog.JournalSkippedLines = skipped;
            for (int i = 0; i < catalog.Entries.Count; i++)
            {
                CatalogEntry entry = catalog.Entries[i];
                JournalState state;
                if (!states.TryGetValue(entry.FileName, out state)) { continue; }
                entry.Journal = state;
                // Only done entries that recorded a hash are rehashed; a failed hash yields an
                // empty string, which leaves ChangedSinceDone false rather than flagging a change.
                if (state.IsDone && !string.IsNullOrEmpty(state.DoneSha256))
                {
                    string current = CurrentHash(entry.PdfPath);
                    entry.ChangedSinceDone = current.Length > 0
                        && !string.Equals(current, state.DoneSha256, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Returns the cached hash while the file's length and UTC write ticks are unchanged,
        /// otherwise rehashes and stores the result; any exception yields an empty string.
        /// </summary>
        private string CurrentHash(string pdfPath)
        {
            try
            {
                FileInfo info = new FileInfo(pdfPath);
                CachedHash hit;
                if (hashes.TryGetValue(pdfPath, out hit) && hit.Length == info.Length
                    && hit.WriteTicks == info.LastWriteTimeUtc.Ticks)
                {
                    return hit.Hash;
                }
                string hash = PrintReadyJournal.HashOf(pdfPath);
                hashes[pdfPath] = new CachedHash(info.Length, info.LastWriteTimeUtc.Ticks, hash);
                return hash;
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Tries the rules in fixed order and stops at the first that applies: exact stem owner,
        /// "_INTERN" suffix, account-key suffix, counter suffix, and finally review with the source
        /// missing.
        /// </summary>
        private CatalogEntry Describe(string pdfPath, Dictionary<string, List<string>> owners)
        {
            CatalogEntry entry = new CatalogEntry();
            string stem = Path.GetFileNameWithoutExtension(pdfPath);
            entry.PdfPath = pdfPath;
            entry.FileName = Path.GetFileName(pdfPath);
            // Empty strings rather than nulls, because later code calls Length and ordinal
            // comparisons on these fields without null checks.
            entry.Key = string.Empty;
            entry.CarrierCode = string.Empty;
            entry.AccountNumber = string.Empty;
            entry.ReviewReason = string.Empty;

            List<string> sources;
            if (owners.TryGetValue(stem, out sources))
            {
                DescribeSingleCopy(entry, sources);
                return Finish(entry, pdfPath);
            }

            // Internal copies stay in the Internal group even when no source resolves: the scratch
            // overload swallows the review reason, and AttachSource ignores a null path.
            if (stem.EndsWith("_INTERN", StringComparison.OrdinalIgnoreCase))
            {
                entry.Group = CatalogGroupKind.Internal;
                AttachSource(entry, ResolveSource(stem.Substring(
                    0, stem.Length - "_INTERN".Length), owners));
                return Finish(entry, pdfPath);
            }

            // For "Reply_AA-123", the separator is the last underscore, the stem is "Reply" and
            // the tail is "AA-123"; a tail such as "bar-2" fails KeyShape and falls through to the
            // counter rule.
            int separator = stem.LastIndexOf('_');
            if (separator > 0 && KeyShape.IsMatch(stem.Substring(separator + 1)))
            {
                DescribeAccountCopy(entry, stem.Substring(0, separator), stem.Substring(separator + 1), owners);
                return Finish(entry, pdfPath);
            }

            // For "Report-2", with no exact owner for "Report-2", this looks up "Report" in the
            // stem map.
            Match counter = CounterSuffix.Match(stem);
            if (counter.Success && owners.TryGetValue(counter.Groups[1].Value, out sources))
            {
                DescribeSingleCopy(entry, sources);
                return Finish(entry, pdfPath);
            }

            entry.Group = CatalogGroupKind.Review;
            entry.ReviewReason = CatalogReviewReasons.SourceMissing;
            return Finish(entry, pdfPath);
        }

        /// <summary>
        /// Zero or several owners means review as ambiguous; a source that cannot be read or
        /// classified means review as unreadable.
        /// </summary>
        private void DescribeSingleCopy(CatalogEntry entry, List<string> sources)
        {
            if (sources.Count != 1)
            {
                entry.Group = CatalogGroupKind.Review;
                entry.ReviewReason = CatalogReviewReasons.SourceAmbiguous;
                return;
            }
            AttachSource(entry, sources[0]);
            if (!entry.SourceKindKnown)
            {
                entry.Group = CatalogGroupKind.Review;
                entry.ReviewReason = CatalogReviewReasons.SourceUnreadable;
                return;
            }
            // A single-copy file whose source has a readable layout is routed to review as legacy
            // combined instead of being grouped.
            if (ReceivedReplyClassifier.HasReadableLayout(entry.SourceKind))
            {
                entry.Group = CatalogGroupKind.Review;
                entry.ReviewReason = CatalogReviewReasons.LegacyCombined;
                return;
            }
            entry.Group = ReplyMatcher.IsMeldebestaetigungPriorityFile(entry.SourcePath)
                ? CatalogGroupKind.Confirmation
                : CatalogGroupKind.Other;
        }

        /// <summary>
        /// The tail reaching this point always contains a dash at index 2 because KeyShape matched,
        /// so the split below cannot fail.
        /// </summary>
        private void DescribeAccountCopy(CatalogEntry entry, string stem, string tail, Dictionary<string, List<string>> owners)
        {
            int dash = tail.IndexOf('-');
            string carrier = tail.Substring(0, dash);
            string account = tail.Substring(dash + 1);
            string canonical;
            // The normalized key must equal the tail ordinally, so any tail the normalizer would
            // rewrite is sent to review instead of being grouped under a different key.
            if (!EmployerPartition.TryNormalizeKey(carrier, account, out canonical) || !string.Equals(canonical, tail, StringComparison.Ordinal))
            {
                entry.Group = CatalogGroupKind.Review;
                entry.ReviewReason = CatalogReviewReasons.NonCanonicalKey;
                return;
            }
            // ResolveSource reports failure only by setting entry.ReviewReason, which Describe
            // started as empty, so a non-empty reason here means the source was missing or
            // ambiguous.
            string sourcePath = ResolveSource(stem, owners, entry);
            if (entry.ReviewReason.Length > 0) { entry.Group = CatalogGroupKind.Review; return; }
            AttachSource(entry, sourcePath);
            if (!entry.SourceKindKnown)
            {
                entry.Group = CatalogGroupKind.Review;
                entry.ReviewReason = CatalogReviewReasons.SourceUnreadable;
                return;
            }
            // Only a KB+CM reply gets an account group: an account filename
            // next to a source whose layout is unknown stays reviewable rather
            // than being silently confirmed.
            if (!ReceivedReplyClassifier.HasReadableLayout(entry.SourceKind))
            {
                entry.Group = CatalogGroupKind.Review;
                entry.ReviewReason = CatalogReviewReasons.SourceNotKbOrCm;
                return;
            }
            entry.Group = CatalogGroupKind.Account;
            entry.Key = canonical;
            entry.CarrierCode = carrier;
            entry.AccountNumber = account;
        }

        private static string ResolveSource(string stem, Dictionary<string, List<string>> owners)
        {
            CatalogEntry scratch = new CatalogEntry();
            scratch.ReviewReason = string.Empty;
            return ResolveSource(stem, owners, scratch);
        }

        /// <summary>
        /// An exact stem match takes priority over the counter-stripped base, and the two candidate
        /// sets are never combined; more than one candidate is ambiguous rather than resolved to a
        /// first pick.
        /// </summary>
        private static string ResolveSource(string stem, Dictionary<string, List<string>> owners, CatalogEntry entry)
        {
            List<string> candidates = new List<string>();
            List<string> direct;
            Match counter = CounterSuffix.Match(stem);
            if (owners.TryGetValue(stem, out direct)) { candidates.AddRange(direct); }
            else if (counter.Success && owners.TryGetValue(counter.Groups[1].Value, out direct)) { candidates.AddRange(direct); }
            if (candidates.Count == 0) { entry.ReviewReason = CatalogReviewReasons.SourceMissing; return null; }
            if (candidates.Count > 1) { entry.ReviewReason = CatalogReviewReasons.SourceAmbiguous; return null; }
            return candidates[0];
        }

        /// <summary>
        /// Sets SourceKindKnown only when classification succeeds, so callers can tell an
        /// unreadable source from one that classified as Other.
        /// </summary>
        private void AttachSource(CatalogEntry entry, string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath)) { return; }
            entry.SourcePath = sourcePath;
            ReplyContentKind kind;
            if (TryClassify(sourcePath, out kind)) { entry.SourceKind = kind; entry.SourceKindKnown = true; }
        }

        /// <summary>
        /// Fills the recency and received time from the source when there is one, otherwise from
        /// the PDF; any failure sets ReceivedAt to MinValue, which sorts last in newest-first
        /// order.
        /// </summary>
        private CatalogEntry Finish(CatalogEntry entry, string pdfPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(entry.SourcePath))
                {
                    DateTime modified = File.GetLastWriteTimeUtc(entry.SourcePath);
                    // Recent means the source was written within RecentWriteSeconds of now and is
                    // not in the trusted-complete set.
                    entry.IsRecent = (DateTime.UtcNow - modified).TotalSeconds < PrintReadyRebuilder.RecentWriteSeconds
                        && !completeSources.Contains(Path.GetFullPath(entry.SourcePath));
                    entry.ReceivedAt = modified.ToLocalTime();
                }
                else
                {
                    entry.ReceivedAt = File.GetLastWriteTime(pdfPath);
                }
            }
            catch (Exception) { entry.ReceivedAt = DateTime.MinValue; }
            return entry;
        }

        /* Cached by source size/time. */
        private bool TryClassify(string path, out ReplyContentKind kind)
        {
            // Other is only a placeholder; callers must check the return value, which is false on
            // IO or access errors, and any other exception propagates.
            kind = ReplyContentKind.Other;
            try
            {
                FileInfo info = new FileInfo(path);
                CachedKind cached;
                if (cache.TryGetValue(path, out cached) && cached.Length == info.Length && cached.WriteTicks == info.LastWriteTimeUtc.Ticks)
                {
                    kind = cached.Kind;
                    return true;
                }
                // A cache miss reads a prefix of the file and classifies it together with the file
                // name, then records the result against the current length and write ticks.
                kind = ReceivedReplyClassifier.Classify(info.Name, PrintReadyRebuilder.ReadPrefix(path, ClassificationPrefixLength));
                cache[path] = new CachedKind(info.Length, info.LastWriteTimeUtc.Ticks, kind);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Cache record for a classification; any change in length or write ticks makes it stale.
        /// </summary>
        private sealed class CachedKind
        {
            public CachedKind(long length, long writeTicks, ReplyContentKind kind)
            { Length = length; WriteTicks = writeTicks; Kind = kind; }
            public long Length { get; private set; }
            public long WriteTicks { get; private set; }
            public ReplyContentKind Kind { get; private set; }
        }

        /// <summary>
        /// Cache record for a PDF hash, validated the same way as CachedKind.
        /// </summary>
        private sealed class CachedHash
        {
            public CachedHash(long length, long writeTicks, string hash)
            { Length = length; WriteTicks = writeTicks; Hash = hash; }
            public long Length { get; private set; }
            public long WriteTicks { get; private set; }
            public string Hash { get; private set; }
        }

        /// <summary>
        /// Every top-level file, including non-PDFs, is mapped through PrintReadyStemFor; stems
        /// compare case-insensitively, so several files may share one stem and make it ambiguous.
        /// </summary>
        private static Dictionary<string, List<string>> CollectStemOwners(string replyFolder)
        {
            Dictionary<string, List<string>> owners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            string[] files = Directory.GetFiles(replyFolder, "*", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < files.Length; i++)
            {
                string stem = ReceivedFileStorage.PrintReadyStemFor(Path.GetFileName(files[i]));
                List<string> names;
                if (!owners.TryGetValue(stem, out names))
                {
                    names = new List<string>();
                    owners[stem] = names;
                }
                names.Add(files[i]);
            }
            return owners;
        }

        /// <summary>
        /// Returns bare subfolder names sorted case-insensitively; if the directory cannot be
        /// listed, it returns an empty list instead of throwing.
        /// </summary>
        private static List<string> FindPrintReadySubfolders(string replyFolder)
        {
            List<string> found = new List<string>();
            string[] dirs;
            try { dirs = Directory.GetDirectories(replyFolder, "*", SearchOption.TopDirectoryOnly); }
            catch (Exception) { return found; }
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < dirs.Length; i++)
            {
                if (Directory.Exists(Path.Combine(dirs[i], "print-ready")))
                {
                    found.Add(Path.GetFileName(dirs[i]));
                }
            }
            return found;
        }

        /* Order inside groups: newest first. Accounts: carrier, then numeric /
         * ordinal account ("AA-9" before "AA-10", "AA-2ABC" after "AA-10"). */
        private static void BuildGroups(PrintReadyCatalog catalog)
        {
            // Account groups are keyed by the canonical key with ordinal comparison, so every
            // group holds entries with identical carrier and account.
            Dictionary<string, CatalogGroup> byKey = new Dictionary<string, CatalogGroup>(StringComparer.Ordinal);
            List<CatalogGroup> accounts = new List<CatalogGroup>();
            CatalogGroup confirmation = new CatalogGroup(CatalogGroupKind.Confirmation,
                PrintReadyCatalog.GroupToken(CatalogGroupKind.Confirmation), PrintReadyCatalog.GroupLabel(CatalogGroupKind.Confirmation));
            CatalogGroup review = new CatalogGroup(CatalogGroupKind.Review,
                PrintReadyCatalog.GroupToken(CatalogGroupKind.Review), PrintReadyCatalog.GroupLabel(CatalogGroupKind.Review));
            CatalogGroup internalGroup = new CatalogGroup(CatalogGroupKind.Internal,
                PrintReadyCatalog.GroupToken(CatalogGroupKind.Internal), PrintReadyCatalog.GroupLabel(CatalogGroupKind.Internal));
            CatalogGroup other = new CatalogGroup(CatalogGroupKind.Other,
                PrintReadyCatalog.GroupToken(CatalogGroupKind.Other), PrintReadyCatalog.GroupLabel(CatalogGroupKind.Other));

            // Anything not matched by the explicit cases, including Other, lands in the Other
            // group.
            for (int i = 0; i < catalog.Entries.Count; i++)
            {
                CatalogEntry entry = catalog.Entries[i];
                switch (entry.Group)
                {
                    case CatalogGroupKind.Account:
                        CatalogGroup group;
                        if (!byKey.TryGetValue(entry.Key, out group))
                        {
                            group = new CatalogGroup(CatalogGroupKind.Account, entry.Key,
                                PrintReadyCatalog.AccountLabel(entry.CarrierCode, entry.AccountNumber));
                            byKey[entry.Key] = group;
                            accounts.Add(group);
                        }
                        group.Entries.Add(entry);
                        break;
                    case CatalogGroupKind.Review: review.Entries.Add(entry); break;
                    case CatalogGroupKind.Internal: internalGroup.Entries.Add(entry); break;
                    case CatalogGroupKind.Confirmation: confirmation.Entries.Add(entry); break;
                    default: other.Entries.Add(entry); break;
                }
            }

            // CompareAccounts reads Entries[0], which is safe because an account group is only
            // created when its first entry is added.
            accounts.Sort(CompareAccounts);
            for (int i = 0; i < accounts.Count; i++) { accounts[i].Entries.Sort(CompareNewestFirst); }
            confirmation.Entries.Sort(CompareNewestFirst);
            review.Entries.Sort(CompareNewestFirst);
            internalGroup.Entries.Sort(CompareNewestFirst);
            other.Entries.Sort(CompareNewestFirst);

            // Output order is confirmation, accounts, review, internal and other; empty fixed
            // groups are left out.
            if (confirmation.Entries.Count > 0) { catalog.Groups.Add(confirmation); }
            catalog.Groups.AddRange(accounts);
            if (review.Entries.Count > 0) { catalog.Groups.Add(review); }
            if (internalGroup.Entries.Count > 0) { catalog.Groups.Add(internalGroup); }
            if (other.Entries.Count > 0) { catalog.Groups.Add(other); }
        }

        /// <summary>
        /// Since every entry in a group shares its carrier and account, the first entry stands for
        /// the whole group.
        /// </summary>
        private static int CompareAccounts(CatalogGroup left, CatalogGroup right)
        {
            CatalogEntry a = left.Entries[0];
            CatalogEntry b = right.Entries[0];
            int carrier = string.CompareOrdinal(a.CarrierCode, b.CarrierCode);
            if (carrier != 0) { return carrier; }
            // Numeric accounts ("AA-9" before "AA-10").
            if (a.AccountNumber.Length != b.AccountNumber.Length && IsAllDigits(a.AccountNumber) && IsAllDigits(b.AccountNumber))
            {
                return a.AccountNumber.Length.CompareTo(b.AccountNumber.Length);
            }
            // Digit strings of equal length sort correctly under ordinal comparison, so only
            // unequal lengths need the length rule.
            return string.CompareOrdinal(a.AccountNumber, b.AccountNumber);
        }

        /// <summary>
        /// Descending by ReceivedAt, with ties broken by file name ignoring case so the order is
        /// deterministic.
        /// </summary>
        private static int CompareNewestFirst(CatalogEntry left, CatalogEntry right)
        {
            int byTime = right.ReceivedAt.CompareTo(left.ReceivedAt);
            return byTime != 0 ? byTime : string.Compare(left.FileName, right.FileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ASCII digits only; an empty string returns false, so an empty account never takes the
        /// numeric path.
        /// </summary>
        private static bool IsAllDigits(string value)
        {
            for (int i = 0; i < value.Length; i++) { if (value[i] < '0' || value[i] > '9') { return false; } }
            return value.Length > 0;
        }
    }
}
