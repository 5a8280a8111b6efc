namespace AlveTro.Common.Helper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using AlveTro.Common.Models.DapperModels;

    public static class ZonePricingScopeZones
    {
        /// <summary>
        /// Every distinct <c>ZoneToUse</c> for rows matching the scope being evaluated, with placeholder
        /// zones ("-NA-" and the legacy 99999 sentinel) filtered out. A rule can target any of these zones
        /// — e.g. "RTJ -> Home Fixtures (HOF)" while "RTJ -> Holiday (HOL)" also exists, so the runner
        /// must index prices against every zone in the scope rather than just one.
        ///
        /// In store mode the lookup is keyed by the resolved MM store number (PLM/SP already mapped
        /// through SybefenStore->MMStore upstream); in group mode it is keyed by the scope key, matched
        /// against the SYBEFEN group or the MM group depending on how the rows are keyed. Returns a list
        /// because zones-to-use is multi-valued per (store, group, dept) and the per-zone Materials
        /// prices must cover every zone a rule could target.
        /// </summary>
        public static List<string> Select(
            IEnumerable<Sybefen_StoreDeptZone> rows,
            bool isGroup,
            bool groupRowsKeyedByGroupName,
            string scopeKey,
            string? resolvedMMStoreNumber)
        {
            IEnumerable<Sybefen_StoreDeptZone> scoped;

            // Only group mode with rows not keyed by group name compares SybefenStoreNumber; every
            // other combination compares MMStoreNumber.
            if (isGroup && !groupRowsKeyedByGroupName)
            {
                // Group-mode where the rows are indexed by SYBEFEN group (the mass-upload shape) rather than MM group (the pair-based shape). The legacy fallback expands "grp:RTJ" to every MM group in the SYBEFEN group; we collapse that to a direct SybefenStoreNumber match against the scope key, which is what the rows actually contain, so the per-group zones-to-use list is complete instead of being a half-arbitrary suffix of the MM-group expansion.
                scoped = rows.Where(x =>
                    x.SybefenStoreNumber != null
                    && x.SybefenStoreNumber.Equals(scopeKey, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Store-mode, or pair-based group-mode: rows are indexed by MM store/group.
                var key = isGroup ? scopeKey : resolvedMMStoreNumber ?? string.Empty;

                scoped = rows.Where(x =>
                    x.MMStoreNumber != null
                    && x.MMStoreNumber.Equals(key, StringComparison.OrdinalIgnoreCase));
            }

            return scoped.Select(x => x.ZoneToUse)
                .Where(z => !string.IsNullOrWhiteSpace(z)
                         && !z.Equals("-NA-", StringComparison.OrdinalIgnoreCase)
                         && !z.Equals(99999.ToString(), StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }
    }
}
