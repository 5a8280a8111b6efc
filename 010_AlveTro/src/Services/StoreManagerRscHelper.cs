using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Services
{
    /// <summary>
    /// Pure helpers for RSC reconciliation in Store Manager.
    /// </summary>
    public static class StoreManagerRscHelper
    {
        /// <summary>
        /// Returns null for an empty or all-blank input. Grouping ignores case, and ties on count
        /// go to the key that sorts first ordinally, so the result is deterministic; e.g.
        /// {"5","5","7","7"} gives "5".
        /// </summary>
        public static string ComputeMajorityRsc(IEnumerable<string> rscValues) =>
            rscValues
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .GroupBy(r => r, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key)
                .FirstOrDefault();

        /// <summary>
        /// A null existing value is always written, but an empty string counts as an existing value
        /// and is only replaced when overwriteExisting is true.
        /// </summary>
        public static bool ShouldWriteMapping(string existingValue, string newValue, bool overwriteExisting)
        {
            if (string.IsNullOrWhiteSpace(newValue))
                return false;

            if (existingValue == null)
                return true;

            return overwriteExisting && !string.Equals(existingValue, newValue, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolve the list of RSC values (each zero-padded to two digits) to query the API for, in this order:
        ///   1. <paramref name="applicationRsc"/> — the configured distributor code (primary scope).
        ///   2. The RSC values found on stores, only when they hold more than one distinct value.
        /// Empty/whitespace entries are dropped on both sides, and duplicates after zero-padding are
        /// removed while preserving the first occurrence so the resulting URLs are stable.
        /// </summary>
        public static System.Collections.Generic.List<string> ResolveSyncRscScope(
            string applicationRsc,
            System.Collections.Generic.IEnumerable<string> storeRscValues)
        {
            // The configured code comes first so it stays first after Distinct, even when it is
            // blank and then dropped.
            var scoped = new System.Collections.Generic.List<string> { applicationRsc };
            var storeValues = storeRscValues?.ToList() ?? new System.Collections.Generic.List<string>();
            // Store values count as several only when they hold two or more distinct trimmed
            // values, compared case-sensitively; one shared value adds nothing beyond the
            // configured code.
            var distinctStoreCount = storeValues
                .Select(v => v?.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct()
                .Count();
            if (distinctStoreCount > 1)
                scoped.AddRange(storeValues);

            return scoped
                .Select(r => r?.Trim())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.PadLeft(2, '0'))
                .Distinct()
                .ToList();
        }
    }
}
