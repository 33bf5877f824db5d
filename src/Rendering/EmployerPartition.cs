/*
 * Groups parsed cases into per-employer EmployerGroup lists, keyed by a normalized carrier code
 * and BKNr in the form CARRIER-DIGITS. Both Split overloads feed the generic Group with three
 * converters. Group keeps first-seen order, puts a single empty-key group last for cases whose key
 * cannot be formed, and then calls Verify, which throws rather than return a broken partition. For
 * clearing cases the key is also withdrawn when a Beitragskontonummer subject entry disagrees with
 * the container BKNr.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BrataDex.Rendering
{
    // Splits case lists into one group per employer, identified by Traegercode and BKNr.
    internal static class EmployerPartition
    {
        /// <summary>
        /// Compared, trimmed and case-insensitively, with each SubjectInfo key.
        /// </summary>
        private const string SubjectInfoBknrType = "Beitragskontonummer";
        /// <summary>
        /// Checked before leading zeros are removed, so a 13-character value such as 0000000000012
        /// fails even though 12 would fit.
        /// </summary>
        private const int MaxBknrLength = 10;

        /// <summary>
        /// Cases from all datasets are flattened in dataset order first, so an employer that
        /// appears in several datasets ends up in one group.
        /// </summary>
        public static IList<EmployerGroup<KbCase>> Split(KbFile file)
        {
            List<KbCase> cases = new List<KbCase>();
            for (int index = 0; index < file.Datasets.Count; index++) cases.AddRange(file.Datasets[index].Cases);

            return Group(cases,
                kbCase => KeyOf(kbCase),
                kbCase => CarrierOf(kbCase),
                kbCase => BknrOf(kbCase));
        }

        public static IList<EmployerGroup<ClearingCase>> Split(ClearingFile file)
        {
            return Group(file.Cases,
                clearingCase => KeyOf(clearingCase),
                clearingCase => CarrierOf(clearingCase),
                clearingCase => BknrOf(clearingCase));
        }

        // Normalizes a Traegercode and BKNr to the employer identity, or returns false when
        // either is not usable: an employer identity is non-empty and leading zeros must not
        // split the same identity into two groups.
        public static bool TryNormalizeKey(string carrierCode, string bknr, out string key)
        {
            // Example: carrier " ab " with BKNr "0012345" gives AB-12345. A carrier of any length
            // other than two, or one that contains a character outside A-Z and 0-9, returns false
            // with an empty key.
            string carrier = (carrierCode == null ? String.Empty : carrierCode.Trim()).ToUpperInvariant();
            key = String.Empty;
            if (carrier.Length != 2 || !IsPlainAlphanumeric(carrier)) return false;
            string digits;
            if (!TryNormalizeBknr(bknr, out digits)) return false;
            key = carrier + "-" + digits;
            return true;
        }

        /// <summary>
        /// Trims and uppercases the value. Leading zeros are stripped only from an all-digit value,
        /// so 00123 becomes 123 while 00A12 stays as it is. An all-zero value such as 000 becomes
        /// empty and is rejected.
        /// </summary>
        public static bool TryNormalizeBknr(string bknr, out string normalized)
        {
            string value = (bknr ?? String.Empty).Trim().ToUpperInvariant();
            normalized = String.Empty;
            if (value.Length == 0 || value.Length > MaxBknrLength || !IsPlainAlphanumeric(value)) return false;
            if (IsAllDigits(value)) value = value.TrimStart('0');
            if (value.Length == 0) return false;
            normalized = value;
            return true;
        }

        /// <summary>
        /// Any failure to normalize maps to the empty key, which Group treats as unassigned.
        /// </summary>
        private static string KeyOf(KbCase kbCase)
        {
            string key;
            return TryNormalizeKey(kbCase.CarrierCode, kbCase.Bknr, out key) ? key : String.Empty;
        }

        private static string CarrierOf(KbCase kbCase)
        {
            return kbCase.CarrierCode;
        }

        private static string BknrOf(KbCase kbCase)
        {
            return kbCase.Bknr;
        }

        // A case whose subject information names a different BKNr than its container has no
        // usable identity and joins the unassigned group.
        private static string KeyOf(ClearingCase clearingCase)
        {
            // The container key is checked first; only then is each non-blank Beitragskontonummer
            // entry normalized and compared. Example: container 0012345 with subject 12345
            // matches, since both normalize to 12345, while a subject of 99 or A-1 returns empty.
            string key;
            if (!TryNormalizeKey(clearingCase.CarrierCode, clearingCase.Bknr, out key)) return String.Empty;

            string containerBknr;
            // The result can be ignored here because TryNormalizeKey already normalized this same
            // BKNr successfully.
            TryNormalizeBknr(clearingCase.Bknr, out containerBknr);
            for (int index = 0; index < clearingCase.SubjectInfo.Count; index++)
            {
                KeyValuePair<string, string> subject = clearingCase.SubjectInfo[index];
                string value = (subject.Value ?? String.Empty).Trim();
                if (value.Length == 0) continue;
                if (!String.Equals((subject.Key ?? String.Empty).Trim(), SubjectInfoBknrType, StringComparison.OrdinalIgnoreCase)) continue;

                string subjectBknr;
                if (!TryNormalizeBknr(value, out subjectBknr) || !String.Equals(subjectBknr, containerBknr, StringComparison.Ordinal)) return String.Empty;
            }
            return key;
        }

        private static string CarrierOf(ClearingCase clearingCase)
        {
            return clearingCase.CarrierCode;
        }

        private static string BknrOf(ClearingCase clearingCase)
        {
            return clearingCase.Bknr;
        }

        /// <summary>
        /// Groups follow the order in which their first case appears, and cases keep their input
        /// order within each group. The group's CarrierCode and Bknr come from its first case, as
        /// the trimmed uppercase carrier and the normalized BKNr.
        /// </summary>
        private static IList<EmployerGroup<T>> Group<T>(
            IList<T> cases,
            Converter<T, string> keyOf,
            Converter<T, string> carrierOf,
            Converter<T, string> bknrOf) where T : class
        {
            List<EmployerGroup<T>> groups = new List<EmployerGroup<T>>();
            Dictionary<string, EmployerGroup<T>> byKey = new Dictionary<string, EmployerGroup<T>>(StringComparer.Ordinal);
            // Every unusable identity joins this one group, which carries an empty key.
            EmployerGroup<T> invalidIdentity = null;

            for (int index = 0; index < cases.Count; index++)
            {
                T item = cases[index];
                string key = keyOf(item);
                if (key.Length == 0)
                {
                    if (invalidIdentity == null) invalidIdentity = new EmployerGroup<T>(String.Empty, String.Empty, String.Empty);
                    invalidIdentity.Cases.Add(item);
                    continue;
                }

                EmployerGroup<T> group;
                if (!byKey.TryGetValue(key, out group))
                {
                    string bknrDigits;
                    TryNormalizeBknr(bknrOf(item), out bknrDigits);
                    // carrierOf cannot be null here, because a non-empty key requires a valid
                    // two-character carrier.
                    group = new EmployerGroup<T>(key, carrierOf(item).Trim().ToUpperInvariant(), bknrDigits);
                    byKey.Add(key, group);
                    groups.Add(group);
                }
                group.Cases.Add(item);
            }

            // Added after the loop, so the unassigned group always comes after every employer
            // group.
            if (invalidIdentity != null) groups.Add(invalidIdentity);

            // Verify throws InvalidOperationException instead of returning a partial partition, so
            // a broken grouping never reaches the readable parts.
            Verify(cases, groups, keyOf);
            return groups;
        }

        // Checks the partition contract that the case counts rely on: every case is in
        // exactly one employer group, and a group only holds cases of its own employer.
        private static void Verify<T>(
            IList<T> cases,
            IList<EmployerGroup<T>> groups,
            Converter<T, string> keyOf) where T : class
        {
            // Identity comparison is used whatever equality T defines, so the same object listed
            // twice in the input fails here as "grouped twice".
            Dictionary<T, bool> seen = new Dictionary<T, bool>(ReferenceComparer<T>.Instance);
            int counted = 0;

            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                EmployerGroup<T> group = groups[groupIndex];
                if (group.Cases.Count == 0)
                    throw new InvalidOperationException("An employer group without cases was built.");

                for (int index = 0; index < group.Cases.Count; index++)
                {
                    T item = group.Cases[index];
                    // keyOf is called a second time here, so it must return the same key for a
                    // case on every call.
                    if (!String.Equals(keyOf(item), group.Key, StringComparison.Ordinal))
                        throw new InvalidOperationException("A case was grouped under another employer.");
                    if (seen.ContainsKey(item))
                        throw new InvalidOperationException("A case was grouped twice.");

                    seen.Add(item, true);
                    counted++;
                }
            }

            // Together with the duplicate check, this proves that every input case was placed
            // exactly once.
            if (counted != cases.Count)
                throw new InvalidOperationException("Not every case was grouped.");
        }

        /// <summary>
        /// Hashes by object identity through RuntimeHelpers.GetHashCode, ignoring any GetHashCode
        /// override on T.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            public static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();

            public bool Equals(T x, T y) { return Object.ReferenceEquals(x, y); }
            public int GetHashCode(T obj) { return RuntimeHelpers.GetHashCode(obj); }
        }

        /// <summary>
        /// Accepts only ASCII 0-9 and A-Z; callers uppercase first, so lowercase letters pass but
        /// spaces or hyphens fail. An empty string returns true, which is why callers check length
        /// separately.
        /// </summary>
        private static bool IsPlainAlphanumeric(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if ((character < '0' || character > '9') && (character < 'A' || character > 'Z')) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true for an empty string; TryNormalizeBknr only calls it with a non-empty value.
        /// </summary>
        private static bool IsAllDigits(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (value[index] < '0' || value[index] > '9') return false;
            }
            return true;
        }
    }
}
