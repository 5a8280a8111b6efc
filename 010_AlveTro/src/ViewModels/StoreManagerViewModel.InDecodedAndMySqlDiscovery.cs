/*
 * Keeps the StoreManagerInfo table in step with store identifiers from two sources: a decoded
 * inventory file reused locally or fetched over FTP, and a grouped query on a MySQL `IN` table.
 * Both discovery paths load the records that have a character ordinal, match incoming stores by
 * that ordinal, insert new rows, refresh SKU counts and soft-delete vanished rows by stamping
 * DeleteDate, then reload the grid through InitializeAsync. The MySQL path plans every change
 * first and asks before removing stores; it relies on GetStoreSkuCountsFromMySqlAsync marking the
 * connection unavailable when its query fails. Both paths raise IsBusy around their writes and put
 * failures in Exception. The row delete commands also soft-delete and then reload.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Dialogs;
using Dapper;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models.EntitiesOld;
using Newtonsoft.Json;
using AlveTro.DataImport.Services;
using AlveTro.Ftp;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using AlveTro.Common.Models;
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using System;


namespace AlveTro.ViewModels
{
    public partial class StoreManagerViewModel : ViewModelBase, IDocumentContent
    {
    /// <summary>
    /// Gets the set of StoreNumbers with their SKU counts from the current import data.
    /// </summary>
    private async Task<List<(string StoreNumber, int SkuCount)>> GetImportedStoreNumbersAsync()
    {
        // Keys are case-insensitive, so store numbers that differ only in case collapse into one
        // entry, and the later row's count overwrites the earlier one.
        var byStore = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Try the temporary import [Store] table first.
        var importedStoreTableId = await _databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('Store')");

        if (importedStoreTableId != null)
        {
            // Blank and null store numbers are filtered in SQL, and a null result becomes an empty
            // list so the loop needs no null check.
            var rows = await _databaseService.QueryAsync<(string StoreNumber, int SkuCount)>(
                "SELECT StoreNumber, COUNT(*) AS SkuCount FROM [Store] " +
                "WHERE StoreNumber IS NOT NULL AND LEN(LTRIM(RTRIM(StoreNumber))) > 0 " +
                "GROUP BY StoreNumber", null, 600) ?? new List<(string, int)>();

            foreach (var (storeNum, count) in rows)
            {
                // Keys are trimmed, so padded and unpadded forms of the same number land on one
                // entry.
                if (!string.IsNullOrWhiteSpace(storeNum))
                    byStore[storeNum.Trim()] = count;
            }
        }

        // Fallback: no import data — use the store numbers from the import history.
        if (byStore.Count == 0)
        {
            // The fallback runs only when the import table is missing or gave no usable rows.
            // History stores get a count of 0, and their numbers are used as keys without
            // trimming.
            var historyStoreNumbers = await StoreManagerInfoWriter.ImportHistoryStoreNumbersAsync(_databaseService, _applicationSettings.PointOfSaleSystemTypeName);
            foreach (var storeNumber in historyStoreNumbers)
                byStore[storeNumber] = 0;
        }

        // The order is the dictionary's enumeration order, not sorted by store number.
        return byStore.Select(kv => (kv.Key, kv.Value)).ToList();
    }

        /// <summary>
        /// Rescans the store characters from the INDecoded file and updates StoreManagerInfo records.
        /// </summary>
        private async Task DiscoverINDecodedStoresAsync()
        {
            // A null result means no local decoded file was found, which forces the download
            // branch below.
            var existingFilePath = _epicorFTPFileExtractorService.FindMostRecentINDecodedFilePath();
            // Check FTP connectivity before offering a download.
            var ftpAvailable = await _epicorFTPFileExtractorService.CanConnectToFtpAsync();

            string filePath;
            if (existingFilePath != null)
            {
                // Show when the local file is from so the user can make an informed choice.
                var folderName = Path.GetFileName(Path.GetDirectoryName(existingFilePath) ?? string.Empty)
                                      .Replace("Downloads_", string.Empty);
                // The label comes from the parent folder name with its "Downloads_" prefix
                // removed. An eight-digit yyyyMMdd name is shown as month name, day and year; any
                // other name is shown as it stands.
                var fileDateLabel = DateTime.TryParseExact(folderName, "yyyyMMdd", null,
                            System.Globalization.DateTimeStyles.None, out var fileDate)
                    ? fileDate.ToString("MMMM d, yyyy")
                    : folderName;

                if (ftpAvailable)
                {
                    // Server reachable — offer Scan (use local file) vs Download (grab fresh copy).
                    var choice = MessageBoxService.ShowMessage(
                        $"A scanned file is available from {fileDateLabel}.\n\nClick 'Yes' to use this file, or 'No' to download a fresh copy from the Epicor server.",
                        "Rescan INDecoded File",
                        MessageButton.YesNoCancel,
                        MessageIcon.Question);

                    // Cancel returns before IsBusy is set, so nothing needs resetting and no
                    // reload happens.
                    if (choice == MessageResult.Cancel) return;

                    if (choice == MessageResult.No) // No = Download
                    {
                        // A null path means the download or decode failed, and the user is told
                        // before returning.
                        filePath = await _epicorFTPFileExtractorService.DownloadAndDecodeINFileAsync();
                        if (filePath == null)
                        {
                            MessageBoxService.ShowMessage(
                                "Failed to download a fresh file from the Epicor server. Check FTP settings and try again.",
                                "Download Failed", MessageButton.OK, MessageIcon.Warning);
                            return;
                        }
                    }
                    else // Yes = use existing
                    {
                        filePath = existingFilePath;
                    }
                }
                else
                {
                    // Server unavailable — only offer to use the existing local file, no download option.
                    var bothNo = MessageBoxService.ShowMessage(
                        $"A scanned file is available from {fileDateLabel}.\n\n(Cannot connect to the Epicor server — download is not available.)\n\nRescan using the existing file?",
                        "Rescan INDecoded File",
                        MessageButton.YesNo,
                        MessageIcon.Question);

                    // Only an explicit Yes continues with the local file; any other result ends
                    // the method with no changes.
                    if (bothNo != MessageResult.Yes) return; // Yes = proceed with existing
                    filePath = existingFilePath;
                }
            }
            else
            {
                // No local file — need to download, but only if server is reachable.
                if (!ftpAvailable)
                {
                    MessageBoxService.ShowMessage(
                        "No local file was found and the Epicor server is not reachable.\n\nPlease run a full import when connected to the server.",
                        "Rescan INDecoded File",
                        MessageButton.OK,
                        MessageIcon.Warning);
                    return;
                }
                // With no local file and the server reachable, a fresh download is the only
                // source.
                filePath = await _epicorFTPFileExtractorService.DownloadAndDecodeINFileAsync();
                if (filePath == null)
                {
                    MessageBoxService.ShowMessage(
                        "Failed to download a file from the Epicor server. Check FTP settings and try again.",
                        "Download Failed", MessageButton.OK, MessageIcon.Warning);
                    return;
                }
            }

            // IsBusy is raised only once a file path is settled, so every early return above
            // leaves it untouched.
            IsBusy = true;

            try
            {
                // The callback may be null, so progress is reported only when one is attached.
                progressCallback?.Invoke(10, "Scanning INDecoded file...");

                // Yields (ordinal, count) pairs, one per store character found in the file.
                var ordinalCounts = await _epicorFTPFileExtractorService.ScanStoreCharactersAsync(filePath);

                // Load existing StoreManagerInfo records
                var existingList = await _databaseService.QueryAsync<StoreManagerInfo>(
                    "SELECT * FROM StoreManagerInfo WHERE PosStoreCharOrdinal IS NOT NULL", null, 600) ?? new List<StoreManagerInfo>();
                var existing = existingList.ToList();

                // Build lookup: old int ordinal → vendor number (for back-filling entity matching)
                var oldOrdinalToVendor = existing
                    .Where(r => r.PosStoreCharOrdinal.HasValue && !string.IsNullOrEmpty(r.VendorStoreNumber))
                    .ToDictionary(r => r.PosStoreCharOrdinal!.Value, r => r.VendorStoreNumber!);

                // Records every ordinal present in the file so the soft-delete pass can find
                // records that are absent.
                var seenOrdinals = new HashSet<int>();

                foreach (var (ordinal, count) in ordinalCounts)
                {
                    seenOrdinals.Add(ordinal);

                    // Match by ordinal value
                    var matchedRecord = existing.FirstOrDefault(x => x.PosStoreCharOrdinal == ordinal);

                    // A new row stores the character itself as PosStoreNumber. Vendor back-fill
                    // example: ordinal 55 is the character '7', which parses to 7, so a row whose
                    // old ordinal is 7 lends its VendorStoreNumber; a non-digit character leaves
                    // it null.
                    if (matchedRecord == null)
                    {
                        // New store found in INDecoded — insert
                        var newStore = new StoreManagerInfo
                        {
                            PosStoreNumber = ((char)ordinal).ToString(),
                            PosStoreCharOrdinal = ordinal,
                            // Find vendor number by searching: is there an old ordinal with the same int value?
                            VendorStoreNumber = (int.TryParse(((char)ordinal).ToString(), out int asInt)
                                && oldOrdinalToVendor.TryGetValue(asInt, out var vn)) ? vn : null,
                            LastCheckSkuCount = count,
                            LastCheckSkuDate = DateTime.Now,
                            CreateDate = DateTime.Now,
                            LastUpdate = DateTime.Now,
                        };
                        // Inserts are awaited one at a time, and a failure here jumps to the catch
                        // block and skips the remaining stores.
                        await _databaseService.InsertAsync(newStore);
                    }
                    else
                    {
                        // Existing store — update SKU count and back-fill VendorStoreNumber if missing
                        bool changed = false;
                        // An existing vendor number is never overwritten; only a missing one is
                        // filled.
                        if (string.IsNullOrEmpty(matchedRecord.VendorStoreNumber))
                        {
                            if (int.TryParse(((char)ordinal).ToString(), out int asInt)
                                && oldOrdinalToVendor.TryGetValue(asInt, out var vn2))
                            {
                                matchedRecord.VendorStoreNumber = vn2;
                                changed = true;
                            }
                        }
                        // LastCheckSkuDate moves only when the count changes, so it records the
                        // last change rather than the last scan.
                        if (matchedRecord.LastCheckSkuCount != count)
                        {
                            matchedRecord.LastCheckSkuCount = count;
                            matchedRecord.LastCheckSkuDate = DateTime.Now;
                            changed = true;
                        }
                        // Unchanged records are not written, so their LastUpdate keeps its earlier
                        // value. A matched soft-deleted record keeps its DeleteDate even when its
                        // count is refreshed.
                        if (changed)
                        {
                            matchedRecord.LastUpdate = DateTime.Now;
                            _databaseService.Update(matchedRecord);
                        }
                    }
                }

                // Soft-delete stores that are no longer in the file
                foreach (var existing2 in existing)
                {
                    // Rows already soft-deleted are skipped, so their DeleteDate keeps the time of
                    // the first removal.
                    if (!seenOrdinals.Contains(existing2.PosStoreCharOrdinal ?? -1) && !existing2.DeleteDate.HasValue)
                    {
                        existing2.DeleteDate = DateTime.Now;
                        existing2.LastUpdate = DateTime.Now;
                        _databaseService.Update(existing2);
                    }
                }

                progressCallback?.Invoke(100, "Scan complete.");
            }
            catch (Exception ex)
            {
                // The error is exposed through Exception and logged; no dialog is shown from here.
                Exception = ex;
                _logger.LogError(ex, "DiscoverINDecodedStoresAsync failed");
            }
            finally
            {
                IsBusy = false;
            }

            // Reload runs after success or failure of the scan, but not after the early returns
            // before the try block.
            await InitializeAsync(null);
        }

        /// <summary>
        /// Queries MySQL [in] table to resolve store ordinals and adds any new StoreManagerInfo records.
        /// </summary>
        private async Task DiscoverMySqlStoresAsync()
        {
            // This is checked before IsBusy is raised, so an unavailable connection leaves the
            // view untouched.
            if (!_mySqlConnectionAvailabilityService.IsAvailable)
            {
                MessageBoxService.ShowMessage(
                    "Unable to refresh store data — no connection to MySQL.\nPlease ensure the MySQL Compass connection is available and try again.",
                    "No MySQL Connection",
                    MessageButton.OK,
                    MessageIcon.Warning);
                return;
            }

            IsBusy = true;

            try
            {
                // On a query failure this returns an empty list and marks the connection
                // unavailable, so the refresh stops here before planning any change.
                var storeCounts = await GetStoreSkuCountsFromMySqlAsync();
                // A failed query returns an empty list, which would otherwise look like "every
                // store removed", so availability is checked again before planning.
                if (!_mySqlConnectionAvailabilityService.IsAvailable)
                {
                    MessageBoxService.ShowMessage(
                        "Unable to refresh store data — the MySQL query failed.\nPlease ensure the MySQL Compass connection is available and try again.",
                        "No MySQL Connection",
                        MessageButton.OK,
                        MessageIcon.Warning);
                    // Returning inside try still runs finally, which clears IsBusy, but the reload
                    // after the try block is skipped.
                    return;
                }
                var existingList = await _databaseService.QueryAsync<StoreManagerInfo>(
                    "SELECT * FROM StoreManagerInfo WHERE PosStoreCharOrdinal IS NOT NULL", null, 600) ?? new List<StoreManagerInfo>();
                var existing = existingList.ToList();
                // Counts every MySQL row, including any skipped below for having no positive
                // ordinal.
                int found = storeCounts.Count;
                var seenOrdinals = new HashSet<int>();

                // The plan lists are filled first and nothing is written until the removal prompt
                // has been answered.
                var toAdd = new List<StoreSkuCount>();
                var toReactivate = new List<(StoreManagerInfo Rec, StoreSkuCount Sc)>();
                var toUpdate = new List<(StoreManagerInfo Rec, StoreSkuCount Sc)>();

                // UnicodeNumber wins when positive. For example 218 stays 218, a zero with Store
                // "A" converts 'A' through PosStoreCharHelper, and an empty Store gives 0.
                static int Ordinal(StoreSkuCount sc) =>
                    sc.UnicodeNumber > 0 ? sc.UnicodeNumber
                        : (sc.Store.Length > 0 ? PosStoreCharHelper.CharToWin1252Ordinal(sc.Store[0]) : 0);

                foreach (var sc in storeCounts)
                {
                    var ordinal = Ordinal(sc);
                    // Rows without a positive ordinal are neither planned nor added to
                    // seenOrdinals.
                    if (ordinal <= 0) continue;

                    seenOrdinals.Add(ordinal);

                    // Matching includes soft-deleted records, which is what lets the next branch
                    // reactivate them.
                    var existingRec = existing.FirstOrDefault(x => x.PosStoreCharOrdinal == ordinal);

                    if (existingRec == null)
                    {
                        toAdd.Add(sc);
                    }
                    else if (existingRec.DeleteDate.HasValue)
                    {
                        toReactivate.Add((existingRec, sc));
                    }
                    else if (existingRec.LastCheckSkuCount != sc.SkuCount)
                    {
                        toUpdate.Add((existingRec, sc));
                    }
                }

                // Active stores no longer present in MySQL — confirm before removing from Store Manager.
                var toRemove = existing
                    .Where(r => !r.DeleteDate.HasValue && !seenOrdinals.Contains(r.PosStoreCharOrdinal ?? -1))
                    .ToList();
                // Removals stay off unless the user explicitly answers Yes.
                var applyRemovals = false;
                if (toRemove.Count > 0)
                {
                    // A null ordinal would be labelled as 0.
                    var list = StoreLabels(toRemove.Select(r => r.PosStoreCharOrdinal ?? 0));
                    var answer = MessageBoxService.ShowMessage(
                        $"These {toRemove.Count} store(s) are no longer in MySQL and will be removed from Store Manager:\n\n" +
                        $"    {list}\n\nRemove them? (No keeps them; Cancel aborts the refresh.)",
                        "Stores To Remove", MessageButton.YesNoCancel, MessageIcon.Question);
                    // Returns before any insert, update or removal; finally clears IsBusy and the
                    // reload is skipped.
                    if (answer == MessageResult.Cancel) return;   // abort the whole refresh, apply nothing
                    // No keeps the stale stores active while the additions, reactivations and
                    // updates still go ahead.
                    applyRemovals = (answer == MessageResult.Yes);
                }

                int added = 0, reactivated = 0, updated = 0, removed = 0;

                // Each insert has its own try block, so one failure is logged and the remaining
                // stores are still processed.
                foreach (var sc in toAdd)
                {
                    var ordinal = Ordinal(sc);
                    try
                    {
                        // Unlike the file scan, the store number comes from PosStoreCharHelper and
                        // no vendor number is back-filled.
                        var newStore = new StoreManagerInfo
                        {
                            PosStoreNumber = PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                            PosStoreCharOrdinal = ordinal,
                            LastCheckSkuCount = sc.SkuCount,
                            LastCheckSkuDate = DateTime.Now,
                            CreateDate = DateTime.Now,
                            LastUpdate = DateTime.Now,
                        };
                        await _databaseService.InsertAsync(newStore);
                        added++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "DiscoverMySqlStores: failed to insert store ordinal {Ordinal}", ordinal);
                    }
                }

                foreach (var (rec, sc) in toReactivate)
                {
                    try
                    {
                        // Clearing DeleteDate brings the record back, and its count is refreshed
                        // in the same write.
                        rec.DeleteDate = null;
                        rec.LastCheckSkuCount = sc.SkuCount;
                        rec.LastCheckSkuDate = DateTime.Now;
                        rec.LastUpdate = DateTime.Now;
                        _databaseService.Update(rec);
                        reactivated++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "DiscoverMySqlStores: failed to reactivate store ordinal {Ordinal}", rec.PosStoreCharOrdinal);
                    }
                }

                // Only records whose stored count differed from MySQL reach this loop.
                foreach (var (rec, sc) in toUpdate)
                {
                    try
                    {
                        rec.LastCheckSkuCount = sc.SkuCount;
                        rec.LastCheckSkuDate = DateTime.Now;
                        rec.LastUpdate = DateTime.Now;
                        _databaseService.Update(rec);
                        updated++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "DiscoverMySqlStores: failed to update store ordinal {Ordinal}", rec.PosStoreCharOrdinal);
                    }
                }

                // Removal is a soft delete that stamps DeleteDate; the row stays in the table.
                if (applyRemovals)
                {
                    foreach (var rec in toRemove)
                    {
                        try
                        {
                            rec.DeleteDate = DateTime.Now;
                            rec.LastUpdate = DateTime.Now;
                            _databaseService.Update(rec);
                            removed++;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "DiscoverMySqlStores: failed to remove store ordinal {Ordinal}", rec.PosStoreCharOrdinal);
                        }
                    }
                }

                // The summary is built from the planned lists. An empty removal list is passed
                // when removals were declined, so no Removed line appears then.
                var message = BuildRefreshSummary(found, toAdd, toReactivate, toUpdate, applyRemovals ? toRemove : new List<StoreManagerInfo>());
                // Newlines are replaced so the summary fits on one log line.
                _logger.LogInformation("DiscoverMySqlStores: {Summary}", message.Replace("\n", " | "));
                MessageBoxService.ShowMessage(message, "Refresh from MySQL", MessageButton.OK, MessageIcon.Information);
            }
            catch (Exception ex)
            {
                // Unexpected errors outside the per-record blocks are exposed through Exception
                // and logged.
                Exception = ex;
                _logger.LogError(ex, "DiscoverMySqlStoresAsync failed");
            }
            finally
            {
                IsBusy = false;
            }

            // Reached only when no early return happened inside the try block.
            await InitializeAsync(null);
        }

        /// <summary>Formats ordinals as "Store 39 (218), Store 40 (219)…" for clear labelling.</summary>
        private static string StoreLabels(IEnumerable<int> ordinals) =>
            string.Join(", ", ordinals.Select(PosStoreCharHelper.ToDisplayLabel));

        /// <summary>Builds the refresh-results message (found + Added/Reactivated/Updated/Removed breakdown).</summary>
        private static string BuildRefreshSummary(
            int found,
            List<StoreSkuCount> toAdd,
            List<(StoreManagerInfo Rec, StoreSkuCount Sc)> toReactivate,
            List<(StoreManagerInfo Rec, StoreSkuCount Sc)> toUpdate,
            List<StoreManagerInfo> removed)
        {
            // Repeats the ordinal rule from DiscoverMySqlStoresAsync, because that local function
            // is not visible in this method.
            static int Ordinal(StoreSkuCount sc) => sc.UnicodeNumber > 0 ? sc.UnicodeNumber
                : (sc.Store.Length > 0 ? PosStoreCharHelper.CharToWin1252Ordinal(sc.Store[0]) : 0);

            var sb = new StringBuilder();
            // Example first line: "Refreshed stores from MySQL — found 12." followed by one line
            // per non-empty category.
            sb.AppendLine($"Refreshed stores from MySQL — found {found}.");

            // When all four lists are empty, a single "already current" line replaces the
            // breakdown.
            if (toAdd.Count == 0 && toReactivate.Count == 0 && toUpdate.Count == 0 && removed.Count == 0)
            {
                sb.Append($"\nNo changes — all {found} store(s) already current.");
                return sb.ToString();
            }

            // Added stores have no record yet, so their labels come from the MySQL row ordinal
            // rather than a stored one.
            if (toAdd.Count > 0) sb.Append($"\nAdded ({toAdd.Count}): {StoreLabels(toAdd.Select(Ordinal))}");
            if (toReactivate.Count > 0) sb.Append($"\nReactivated ({toReactivate.Count}): {StoreLabels(toReactivate.Select(t => t.Rec.PosStoreCharOrdinal ?? 0))}");
            if (toUpdate.Count > 0) sb.Append($"\nUpdated ({toUpdate.Count}): {StoreLabels(toUpdate.Select(t => t.Rec.PosStoreCharOrdinal ?? 0))}");
            if (removed.Count > 0) sb.Append($"\nRemoved ({removed.Count}): {StoreLabels(removed.Select(r => r.PosStoreCharOrdinal ?? 0))}");

            return sb.ToString();
        }

        /// <summary>
        /// Single [in] table query for store IDs and counts. Used for "Refresh from MySQL".
        /// </summary>
        private async Task<List<StoreSkuCount>> GetStoreSkuCountsFromMySqlAsync()
        {
            try
            {
                // `using var` disposes the connection when the method exits, including on the
                // error path.
                using var conn = _connectionFactory.CreateConnection(_mySqlConnectionDetail.MySqlConnectionString);
                await conn.OpenAsync();

                // Dapper returns dynamic rows; a round trip through JSON maps the aliases Store,
                // SkuCount and UnicodeNumber onto StoreSkuCount. ORD gives the code of the
                // leftmost character, so ORD > 0 drops empty store values.
                var json = JsonConvert.SerializeObject(await conn.QueryAsync<dynamic>(
                    @"SELECT in_store as Store, COUNT(in_item_number) as SkuCount, ORD(in_store) as UnicodeNumber FROM `IN` WHERE ORD(in_store) > 0 GROUP BY in_store"));
                // A null deserialization result becomes an empty list.
                return JsonConvert.DeserializeObject<List<StoreSkuCount>>(json) ?? new List<StoreSkuCount>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetStoreSkuCountsFromMySqlAsync failed");
                // Marking the connection unavailable is how callers tell a failed query from an
                // empty result, since both return an empty list.
                _mySqlConnectionAvailabilityService.MarkUnavailable(ex.Message);
                return new List<StoreSkuCount>();
            }
        }

        /// <summary>
        /// Pairs with the DeleteRow command as its can-execute check, so deletion is blocked in
        /// demo mode.
        /// </summary>
        public bool CanDeleteRow(StoreManagerInfoViewModel vm)
        {
            return IsNotDemoMode;
        }

        [Command]
        public async Task DeleteRow(StoreManagerInfoViewModel vm)
        {
            // Deletion is a soft delete that stamps DeleteDate and LastUpdate, followed by a full
            // reload.
            if (MessageBoxService.ShowMessage("Are you sure you want to delete this row?", "Attention!", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
            {
                vm.StoreManagerInfo.DeleteDate = DateTime.Now;
                vm.StoreManagerInfo.LastUpdate = DateTime.Now;
                await _databaseService.UpdateAsync(vm.StoreManagerInfo);
                await InitializeAsync(null);
            }
        }

        public bool CanDeleteSelectedRows()
        {
            // A null SelectedStores yields a null comparison, which is false and disables the
            // command.
            return SelectedStores?.Count > 0;
        }

        [Command]
        public async Task DeleteSelectedRows()
        {
            if (MessageBoxService.ShowMessage("Are you sure you want to delete this row(s)?", "Attention!", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
            {
                // The loop runs over a copy, so a change to SelectedStores during the awaits
                // cannot break the enumeration.
                foreach (StoreManagerInfoViewModel vm in SelectedStores.ToList())
                {
                    vm.StoreManagerInfo.DeleteDate = DateTime.Now;
                    vm.StoreManagerInfo.LastUpdate = DateTime.Now;
                    await _databaseService.UpdateAsync(vm.StoreManagerInfo);
                }

                // Reloads once after all the selected rows are written, rather than after each
                // row.
                await InitializeAsync(null);
            }
        }

        public bool CanRemoveNotFoundStores()
        {
            // Mirrors HasNotFoundStores, which enables the command only while such stores exist.
            return HasNotFoundStores;
        }
    }
}
