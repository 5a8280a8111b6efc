/*
 * Keeps the StoreManagerInfo table in step with store settings held in GlobalFileConfig and with
 * store numbers found in imported POS data. The matchup sync reads the STOREMATCHUP, STORERSC and
 * ZONE_OVERRIDE settings once and builds lookup maps from them. It then either matches rows by POS
 * character ordinal or, for the Generic POS type, hands the same maps to a matcher that keys on
 * vendor or POS number. Both matchers only fill empty columns or insert rows, and both return how
 * many rows they touched. The DiscoverStores command picks one of three discovery paths by
 * POS-type flags; the Generic path sorts stores into adds, reactivations, SKU-count updates and
 * removals before writing anything, asks the user about removals, then applies each write on its
 * own and reports totals. A separate helper drops a legacy table and only logs a warning if that
 * fails.
 */
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Database;
using AlveTro.DataImport.Services;
using AlveTro.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Docking;
using Dapper;
using Dapper.FastCrud;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Helper;
using System.Data;
using StoreManagerInfo = AlveTro.Common.Models.EntitiesOld.StoreManagerInfo;

namespace AlveTro.ViewModels
{
    public partial class StoreManagerViewModel : ViewModelBase, IDocumentContent
    {
        /// <summary>
        /// Syncs the current STOREMATCHUP values from GlobalFileConfig into StoreManagerInfo.
        /// Safe to call on every import — only inserts rows that don't exist yet and fills
        /// in vendor numbers on rows that are still missing one.
        /// </summary>
        private async Task<int> UpsertMissingStorematchupEntriesAsync()
        {
            // A null query result becomes an empty list, so when no STOREMATCHUP settings exist
            // the method returns 0 before any further query. Each row's Key is read as the vendor
            // store number and its Value as the POS store.
            var matchups = ((await _databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STOREMATCHUP'")) ?? new List<GlobalFileConfig>()).ToList();
            if (matchups.Count == 0)
                return 0;

            // Only rows without a DeleteDate take part, so a soft-deleted store does not block a
            // new row for the same vendor number or ordinal.
            var existingRows = ((await _databaseService.QueryAsync<StoreManagerInfo>(
                "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL")) ?? new List<StoreManagerInfo>()).ToList();
            // Vendor numbers compare case-sensitively here with the default string comparer,
            // unlike the case-insensitive maps in the Generic path.
            var existingVendorNums = new HashSet<string>(existingRows
                .Where(r => !string.IsNullOrEmpty(r.VendorStoreNumber))
                .Select(r => r.VendorStoreNumber));
            // When several live rows share an ordinal, the first one returned by the query is the
            // one matched against.
            var existingByOrdinal = existingRows
                .Where(r => r.PosStoreCharOrdinal.HasValue)
                .GroupBy(r => r.PosStoreCharOrdinal.Value)
                .ToDictionary(g => g.Key, g => g.First());
            var excludeSet = new HashSet<string>(_databaseService.StoresToExclude);

            var rscRows = (await _databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STORERSC'")) ?? new List<GlobalFileConfig>();
            // Blank STORERSC keys are dropped and duplicate keys keep their first value, so rscMap
            // maps each vendor number to one RSC code.
            var rscMap = rscRows
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .GroupBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.First().Value);

            // Zone override keys look like "<vendor #>_<n>"; the "_1" entry wins,
            // otherwise the first one seen is kept.
            var zoneOverrideMap = new Dictionary<string, int>();
            var zoneRows = (await _databaseService.QueryAsync<GlobalFileConfig>(
                "SELECT * FROM GlobalFileConfig WHERE Section='ZONES' AND Name='ZONE_OVERRIDE'")) ?? new List<GlobalFileConfig>();
            // Example: keys "1234_2"=5 then "1234_1"=7 give 1234→7. In the reverse order, "1234_1"
            // sets 7 and "1234_2" is ignored because the key already exists. A key "12_34_1"
            // splits at the last underscore, giving vendor "12_34".
            foreach (var zone in zoneRows)
            {
                // Non-numeric, zero or negative zone values are skipped, so every stored override
                // is positive.
                if (string.IsNullOrEmpty(zone.Key) || !int.TryParse(zone.Value, out var zoneNumber) || zoneNumber <= 0) continue;
                int separator = zone.Key.LastIndexOf('_');
                // A key with no underscore (index -1) or one that starts with an underscore (index
                // 0) has no vendor part and is skipped.
                if (separator <= 0) continue;
                string zoneVendorNum = zone.Key.Substring(0, separator);
                if (zone.Key.Substring(separator + 1) == "1" || !zoneOverrideMap.ContainsKey(zoneVendorNum))
                    zoneOverrideMap[zoneVendorNum] = zoneNumber;
            }

            // The Generic path reuses all the maps built above but none of the char and ordinal
            // logic below.
            if (IsGenericPosType)
                return await UpsertGenericMatchupsAsync(matchups, existingRows, rscMap, zoneOverrideMap, excludeSet);

            // count ends up as rows inserted plus rows whose vendor number was filled in; a
            // matchup skipped for any reason adds nothing.
            int count = 0;
            foreach (var gf in matchups)
            {
                string vendorNum = gf.Key ?? string.Empty;
                if (string.IsNullOrEmpty(vendorNum)) continue;

                // Matchups whose value the helper cannot turn into a POS character are skipped
                // entirely.
                string posChar = PosStoreCharHelper.OrdinalToChar(gf.Value);
                if (posChar == null) continue;

                // A numeric value from 1 to 255 is used directly as the ordinal, so "65" gives 65.
                // Anything else, including "0" or "300", falls back to the helper's ordinal for
                // the first character returned by OrdinalToChar.
                int ordinal = int.TryParse(gf.Value, out var parsed) && parsed > 0 && parsed <= 255
                    ? parsed
                    : PosStoreCharHelper.CharToWin1252Ordinal(posChar[0]);

                // "99999" marks a POS store with no vendor store behind it.
                if (vendorNum == "99999")
                {
                    // A placeholder is added only when no live row holds this ordinal yet, so
                    // repeat imports don't duplicate it. It gets no vendor number, RSC code or
                    // zone override.
                    if (!existingByOrdinal.ContainsKey(ordinal))
                    {
                        var placeholder = new StoreManagerInfo
                        {
                            PosStoreNumber = PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                            PosStoreCharOrdinal = ordinal,
                            StoreName = posChar,
                            CreateDate = DateTime.Now,
                            LastUpdate = DateTime.Now
                        };
                        await _databaseService.InsertAsync(placeholder);
                        // Recording the new row lets later matchups with the same ordinal see it
                        // within this same pass.
                        existingByOrdinal[ordinal] = placeholder;
                        count++;
                    }
                    continue;
                }

                // A vendor number already present on any live row is never applied again, which is
                // why repeated calls add nothing new.
                if (existingVendorNums.Contains(vendorNum)) continue;

                // Exclusion can be configured by vendor number or by POS character.
                bool shouldExclude = excludeSet.Contains(vendorNum) || excludeSet.Contains(posChar);
                rscMap.TryGetValue(vendorNum, out var rscCode);
                // A missing zone entry leaves zoneOverride at 0, which is stored below as null.
                zoneOverrideMap.TryGetValue(vendorNum, out var zoneOverride);

                // A live row for this ordinal that still lacks a vendor number is completed in
                // place rather than duplicated. Its RSC code and zone override are kept when
                // already set, and Excluded is only ever switched on here, never cleared.
                if (existingByOrdinal.TryGetValue(ordinal, out var existing) && string.IsNullOrEmpty(existing.VendorStoreNumber))
                {
                    existing.VendorStoreNumber = vendorNum;
                    if (existing.RSCCode == null)
                        existing.RSCCode = rscCode;
                    if (existing.ZoneNumberOverride == null)
                        existing.ZoneNumberOverride = zoneOverride > 0 ? zoneOverride : (int?)null;
                    if (shouldExclude)
                        existing.Excluded = true;
                    existing.LastUpdate = DateTime.Now;
                    _databaseService.Update(existing);
                    // Adding the vendor number stops a later duplicate matchup for it from
                    // touching another row.
                    existingVendorNums.Add(vendorNum);
                }
                else
                {
                    // The ordinal already belongs to a row with a different vendor number, so this
                    // matchup is dropped and not counted.
                    if (existingByOrdinal.ContainsKey(ordinal)) continue;

                    // Unlike the placeholder, this row uses the POS character itself as
                    // PosStoreNumber.
                    var newRow = new StoreManagerInfo
                    {
                        PosStoreNumber = posChar,
                        PosStoreCharOrdinal = ordinal,
                        VendorStoreNumber = vendorNum,
                        StoreName = posChar,
                        RSCCode = rscCode,
                        ZoneNumberOverride = zoneOverride > 0 ? zoneOverride : (int?)null,
                        Excluded = shouldExclude,
                        CreateDate = DateTime.Now,
                        LastUpdate = DateTime.Now
                    };
                    await _databaseService.InsertAsync(newRow);
                    existingByOrdinal[ordinal] = newRow;
                    existingVendorNums.Add(vendorNum);
                }
                count++;
            }
            return count;
        }

        // Generic-flow analogue of UpsertMissingStorematchupEntriesAsync. Same
        // matchups shape (key = vendor #, value = POS #), but no chars/RSC/exclusions.
        // Match by vendor number first, then POS number — Generic imports may key
        // off either, so existing rows can carry one without the other; we fill in
        // whichever is missing.
        private async Task<int> UpsertGenericMatchupsAsync(
            List<GlobalFileConfig> matchups,
            List<Common.Models.EntitiesOld.StoreManagerInfo> existingRows,
            Dictionary<string, string> rscMap,
            Dictionary<string, int> zoneOverrideMap,
            HashSet<string> excludeSet)
        {
            // Both lookups ignore case, and TryAdd keeps the first row seen per key, so with
            // duplicates the earliest row in existingRows is the one matched.
            var byVendor = new Dictionary<string, StoreManagerInfo>(StringComparer.OrdinalIgnoreCase);
            var byPos = new Dictionary<string, StoreManagerInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in existingRows)
            {
                if (!string.IsNullOrEmpty(r.VendorStoreNumber)) byVendor.TryAdd(r.VendorStoreNumber, r);
                if (!string.IsNullOrEmpty(r.PosStoreNumber)) byPos.TryAdd(r.PosStoreNumber, r);
            }

            int count = 0;
            foreach (var gf in matchups)
            {
                // Keys and values are trimmed and "99999" becomes empty, so a pair may carry only
                // a vendor number or only a POS number. Pairs that are empty on both sides are
                // skipped.
                string vendorNum = CleanStoreValue(gf.Key);
                string posNum = CleanStoreValue(gf.Value);
                if (string.IsNullOrEmpty(vendorNum) && string.IsNullOrEmpty(posNum)) continue;

                // Locate the existing row by either identifier — same store can
                // legitimately appear under either key.
                StoreManagerInfo existing = null;
                // The vendor number is tried first; the POS number is only used when that finds
                // nothing.
                if (!string.IsNullOrEmpty(vendorNum)) byVendor.TryGetValue(vendorNum, out existing);
                if (existing == null && !string.IsNullOrEmpty(posNum)) byPos.TryGetValue(posNum, out existing);

                // RSC code and zone override are looked up by vendor number only, so a pair with
                // just a POS number gets neither. Exclusion can match either number.
                string rscCode = (!string.IsNullOrEmpty(vendorNum) && rscMap.TryGetValue(vendorNum, out var r)) ? r : null;
                int zoneOverride = (!string.IsNullOrEmpty(vendorNum) && zoneOverrideMap.TryGetValue(vendorNum, out var z)) ? z : 0;
                bool shouldExclude = (!string.IsNullOrEmpty(vendorNum) && excludeSet.Contains(vendorNum))
                                  || (!string.IsNullOrEmpty(posNum) && excludeSet.Contains(posNum));

                // New rows get no char ordinal. Each non-empty number is indexed, so a later pair
                // in the same loop finds this row instead of inserting another.
                if (existing == null)
                {
                    var row = new StoreManagerInfo
                    {
                        VendorStoreNumber = string.IsNullOrEmpty(vendorNum) ? null : vendorNum,
                        PosStoreNumber = string.IsNullOrEmpty(posNum) ? null : posNum,
                        PosStoreCharOrdinal = null,
                        RSCCode = rscCode,
                        ZoneNumberOverride = zoneOverride > 0 ? zoneOverride : (int?)null,
                        Excluded = shouldExclude,
                        CreateDate = DateTime.Now,
                        LastUpdate = DateTime.Now
                    };
                    await _databaseService.InsertAsync(row);
                    if (!string.IsNullOrEmpty(vendorNum)) byVendor[vendorNum] = row;
                    if (!string.IsNullOrEmpty(posNum)) byPos[posNum] = row;
                    count++;
                    continue;
                }

                // Fill in any totally-empty columns from this matchup pair.
                // Existing non-empty values always win — we don't want a stale
                // matchup row to silently overwrite a user-renamed PosStoreNumber.
                bool modified = false;
                // The vendor number is written only when the row has none and
                // StoreManagerInfoWriter.VendorOnAnotherPosStore returns false for this vendor
                // number and row. byVendor is then pointed at this row.
                if (string.IsNullOrEmpty(existing.VendorStoreNumber)
                    && !string.IsNullOrEmpty(vendorNum)
                    && !StoreManagerInfoWriter.VendorOnAnotherPosStore(byVendor, vendorNum, existing))
                {
                    existing.VendorStoreNumber = vendorNum;
                    byVendor[vendorNum] = existing;
                    modified = true;
                }
                if (string.IsNullOrEmpty(existing.PosStoreNumber) && !string.IsNullOrEmpty(posNum))
                {
                    existing.PosStoreNumber = posNum;
                    byPos[posNum] = existing;
                    modified = true;
                }
                // RSC and zone are filled only when empty. Unlike the ordinal path, Excluded is
                // not changed on existing rows here.
                if (string.IsNullOrEmpty(existing.RSCCode) && !string.IsNullOrEmpty(rscCode))
                {
                    existing.RSCCode = rscCode;
                    modified = true;
                }
                if (existing.ZoneNumberOverride == null && zoneOverride > 0)
                {
                    existing.ZoneNumberOverride = zoneOverride;
                    modified = true;
                }
                // Only rows that actually received a value are updated and counted, so a pair that
                // matches an already complete row contributes 0.
                if (modified)
                {
                    existing.LastUpdate = DateTime.Now;
                    _databaseService.Update(existing);
                    count++;
                }
            }
            return count;
        }

        // Trims a matchup store value and treats the bare placeholder "99999" as empty.
        private static string CleanStoreValue(string v)
        {
            // Example: null or "  " gives "", " 99999 " gives "", and " 042 " gives "042".
            if (string.IsNullOrWhiteSpace(v)) return string.Empty;
            if (v.Trim() == "99999") return string.Empty;
            return v.Trim();
        }

        /// <summary>
        /// Drops the legacy MySqlStoreManagerInfo table once it has been migrated.
        /// Best-effort: a failed drop is logged and it gets cleaned up on the next launch.
        /// </summary>
        private async Task DropLegacyMySqlStoreManagerInfoTableAsync()
        {
            try
            {
                // The IF EXISTS guard against sysobjects (xtype 'U' marks a user table) makes this
                // a no-op when the table is already gone, so repeated calls are harmless.
                await _databaseService.ExecuteAsync(
                    "IF EXISTS (SELECT * FROM sysobjects WHERE name='MySqlStoreManagerInfo' AND xtype='U') " +
                    "DROP TABLE MySqlStoreManagerInfo");
                _logger.LogInformation("Dropped legacy MySqlStoreManagerInfo table after migration");
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so callers carry on whether or not the
                // drop succeeded.
                _logger.LogWarning(ex, "Could not drop MySqlStoreManagerInfo table — it will be cleaned up on next launch");
            }
        }

        //////////////////////////////////////////////// C O M M A N D S ////////////////////
        [Command]
        public async Task DiscoverStores()
        {
            // IsINDecoded is checked first, so when both flags are true the IN-decoded path runs.
            // The Generic path is the fallback when neither flag is set.
            if (IsINDecoded)
                await DiscoverINDecodedStoresAsync();
            else if (IsEpicorCharBased)
                await DiscoverMySqlStoresAsync();
            else
                await DiscoverGenericStoresAsync();
        }

        // Builds StoreManagerInfo for the Generic flow from the store numbers found
        // in the imported data. New stores are inserted, soft-deleted stores that
        // show up again are reactivated, SKU counts are refreshed, and stores no
        // longer present are soft-deleted after the user confirms.
        private async Task DiscoverGenericStoresAsync()
        {
            IsBusy = true;
            try
            {
                // Generic store list = stores actually present in imported Pos data
                // (Unique_PosDataLayout) unioned with anything already in StoreManagerInfo.
                // STOREMATCHUP is intentionally not used as the source of truth.
                var discovered = await GetImportedStoreNumbersAsync();

                // There is no DeleteDate filter here, so soft-deleted rows are loaded too and can
                // be reactivated instead of inserted again.
                var existingRows = (await _databaseService.QueryAsync<StoreManagerInfo>("SELECT * FROM StoreManagerInfo")) ?? new List<StoreManagerInfo>();
                // found is the raw count returned, including any blank store numbers skipped
                // below; it is used only in the summary.
                var found = discovered.Count;

                // seen collects every non-blank discovered number, case-insensitively, and decides
                // the removals below.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var toAdd = new List<(string storeNumber, int skuCount)>();
                var toReactivate = new List<(StoreManagerInfo row, int skuCount)>();
                var toUpdate = new List<(StoreManagerInfo row, int skuCount)>();

                foreach (var (storeNumber, skuCount) in discovered)
                {
                    if (string.IsNullOrWhiteSpace(storeNumber)) continue;
                    seen.Add(storeNumber);
                    // OrderBy on DeleteDate.HasValue sorts false before true, so a live row is
                    // picked over a soft-deleted one. Example: with a deleted "12" row and a live
                    // "12" row, the live row is the one checked for an SKU change.
                    var existing = existingRows
                        .Where(x => string.Equals(x.PosStoreNumber, storeNumber, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.DeleteDate.HasValue)
                        .FirstOrDefault();
                    if (existing == null)
                    {
                        toAdd.Add((storeNumber, skuCount));
                        continue;
                    }

                    // A live row whose SKU count is unchanged lands in no list and is left
                    // untouched.
                    if (existing.DeleteDate.HasValue)
                        toReactivate.Add((existing, skuCount));
                    else if (existing.LastCheckSkuCount != skuCount)
                        toUpdate.Add((existing, skuCount));
                }

                // "Don't Remove" = soft-delete. Anything StoreManagerInfo knew about that no longer
                // appears in the imported data gets DeleteDate stamped rather than dropped, so re-opening
                // Store Manager won't resurrect it and any joined config/item rows stay intact.
                var toRemove = existingRows.Where(r => r.DeleteDate == null
                    && !string.IsNullOrEmpty(r.PosStoreNumber)
                    && !seen.Contains(r.PosStoreNumber)).ToList();
                var applyRemovals = false;
                // When nothing needs removing, no prompt appears. Otherwise Yes applies the
                // removals, No keeps those rows, and Cancel leaves the method before any write.
                if (toRemove.Count > 0)
                {
                    var names = string.Join(", ", toRemove.Select(r => r.PosStoreNumber));
                    var answer = MessageBoxService.ShowMessage(
                        $"These {toRemove.Count} store(s) are no longer in the imported data and will be removed from Store Manager:\n\n" +
                        $"    {names}\n\nRemove them? (No keeps them; Cancel aborts the refresh.)",
                        "Stores To Remove",
                        MessageButton.YesNoCancel, MessageIcon.Question);
                    // Returning here passes through finally to clear IsBusy, but it skips the
                    // InitializeAsync call at the end of the method.
                    if (answer == MessageResult.Cancel) return;
                    applyRemovals = answer == MessageResult.Yes;
                }

                // The counters grow only after a successful write, so the summary reports
                // successes, not attempts.
                int added = 0, reactivated = 0, updated = 0, removed = 0;

                foreach (var (storeNumber, sku) in toAdd)
                {
                    // Each write has its own try/catch, so one failing store is logged and the
                    // rest still go ahead.
                    try
                    {
                        await _databaseService.InsertAsync(new StoreManagerInfo
                        {
                            PosStoreNumber = storeNumber,
                            PosStoreCharOrdinal = null,
                            LastCheckSkuCount = sku,
                            LastCheckSkuDate = DateTime.Now,
                            CreateDate = DateTime.Now,
                            LastUpdate = DateTime.Now
                        });
                        added++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "DiscoverGenericStores: failed to insert store {StoreNumber}", storeNumber);
                    }
                }

                foreach (var (row, sku) in toReactivate)
                {
                    try
                    {
                        // Reactivation clears DeleteDate and refreshes the SKU count and check
                        // date in the same update.
                        row.DeleteDate = null;
                        row.LastCheckSkuCount = sku;
                        row.LastCheckSkuDate = DateTime.Now;
                        row.LastUpdate = DateTime.Now;
                        _databaseService.Update(row);
                        reactivated++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "DiscoverGenericStores: failed to reactivate store {StoreNumber}", row.PosStoreNumber);
                    }
                }

                foreach (var (row, sku) in toUpdate)
                {
                    try
                    {
                        row.LastCheckSkuCount = sku;
                        row.LastCheckSkuDate = DateTime.Now;
                        row.LastUpdate = DateTime.Now;
                        _databaseService.Update(row);
                        updated++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "DiscoverGenericStores: failed to update store {StoreNumber}", row.PosStoreNumber);
                    }
                }

                // Removal only stamps DeleteDate, and only after the user chose Yes.
                if (applyRemovals)
                {
                    foreach (var row in toRemove)
                    {
                        try
                        {
                            row.DeleteDate = DateTime.Now;
                            row.LastUpdate = DateTime.Now;
                            _databaseService.Update(row);
                            removed++;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "DiscoverGenericStores: failed to remove store {StoreNumber}", row.PosStoreNumber);
                        }
                    }
                }

                var summary = $"Found {found} store(s) in imported data.\n" +
                              $"Added: {added}, Reactivated: {reactivated}, Updated: {updated}, Removed: {removed}.";
                // Newlines are replaced so the summary logs as a single line.
                _logger.LogInformation("DiscoverGenericStores: {Summary}", summary.Replace("\n", " | "));
                MessageBoxService.ShowMessage(summary, "Refresh Stores", MessageButton.OK, MessageIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure outside the per-row catches, such as in discovery or the initial
                // query, lands here and is stored on Exception rather than rethrown.
                Exception = ex;
                _logger.LogError(ex, "DiscoverGenericStoresAsync failed");
            }
            finally
            {
                IsBusy = false;
            }
            // Runs after success or a caught failure, once IsBusy is cleared; only the Cancel
            // return skips it.
            await InitializeAsync(null);
        }
    }
}
