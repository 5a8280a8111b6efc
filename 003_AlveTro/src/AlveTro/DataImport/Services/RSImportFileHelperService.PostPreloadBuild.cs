/*
 * Builds per-store staging, Store and main tables from BisTrack data that is already bulk-loaded
 * into preload tables, and adds helpers for reading BisTrack CSVs and finding purchase-order
 * files. The two post-preload builders follow one flow. They copy MMVendorData into an indexed
 * staging table, then walk their file-to-store map. For each store they register it, rebuild its
 * _current table through an SQL script, refresh its Store rows, gate on its RSC and fill its
 * _mainTable, and at the end they drop the staging table. Each builder needs its preload flag set
 * and its map filled, and sets its completion flag and BuiltMainTablesDuringIngest only when the
 * loop ends without a SqlException.
 */
using FileHelpers;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using Microsoft.Extensions.Logging;
using nietras.SeparatedValues;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Services
{
    public partial class RSImportFileHelperService : IRSImportFileHelperService
    {
        /// <summary>
        /// Called after the preload. Materializes MMVendorData into an indexed staging table,
        /// then builds the current, Store and main tables for every store sequentially.
        /// </summary>
        public async Task<bool> PostPreloadBuildAllStoresAsync()
        {
            // The preload must have run and recorded at least one CSV-to-store entry; otherwise
            // nothing is built, and false tells the caller that no work happened.
            if (!_bisTrackBcpPreloaded || _fileToStoreMap.Count == 0)
                return false;

            // The import type's name prefixes every per-store table and is recorded as the mapping
            // and POS name, so without it nothing can be named and the method gives up.
            Type type = GetAssemblyType();
            if (type == null)
                return false;

            string typeName = type.Name;
            // SQL scripts are loaded from the layout folder of the configured point-of-sale
            // system.
            string importDir = Path.Combine(PathHelper.PathToImportFileLayouts, settingsProvider.PointOfSaleSystemTypeName);

            List<string> excludeStores = databaseService.StoresToExclude;
            List<GlobalFileConfig> storeMatchUps = await zonePricingService.GetStoreMatchUpsAsync();
            // One timestamp is taken for the whole run, so every store gets the same CurrentDate
            // when its stores-to-process entry is updated.
            DateTime importDate = DateTime.Now;
            // Counts every map entry, skipped ones included, so progress shows the position in the
            // map rather than the number of stores built.
            int storeIndex = 0;

            SetProgressUpdate("Preparing vendor catalog data...", 0);
            // Dropping first lets SELECT INTO succeed when a staging table is left from an earlier
            // run, because SELECT INTO fails if its target already exists.
            await databaseService.ExecuteAsync("DROP TABLE IF EXISTS [BisTrackVendorDataStaging]");
            await databaseService.ExecuteAsync(
                "SELECT * INTO [BisTrackVendorDataStaging] FROM [MMVendorData]");
            // The SKU-then-RSC index serves the main-table script, which gets this table as its
            // vendor data source and compares its RSC column when a filter applies.
            await databaseService.ExecuteAsync(
                "CREATE NONCLUSTERED INDEX [IX_BisTrackVendorDataStaging_SKU_RSC] ON [BisTrackVendorDataStaging] ([SKU] ASC, [RSC] ASC)");
            logger.LogInformation("PostPreloadBuildAllStoresAsync: MMVendorData materialized into [{Table}]", "BisTrackVendorDataStaging");

            // The finally block drops the staging table whether the loop finishes or a
            // SqlException escapes it.
            try
            {
                foreach ((string csvPath, (string store, int rowCount)) in _fileToStoreMap)
                {
                    storeIndex++;

                    // Entries with no detected store or no rows are counted in storeIndex but
                    // otherwise skipped.
                    if (string.IsNullOrEmpty(store) || rowCount == 0) continue;

                    // Strips whitespace and leading zeros, then pads an empty result back to "0":
                    // "0042" becomes "42" and "000" becomes "0".
                    string rawStoreNumber = store.Trim().TrimStart('0').PadLeft(1, '0');
                    // The exclusion list is checked against both the raw and the normalized store
                    // number, so either form excludes the store.
                    if (excludeStores.Contains(store) || excludeStores.Contains(rawStoreNumber))
                    {
                        StatusUpdate($"Skipping store {rawStoreNumber} (exclusion list) [{storeIndex}/{_fileToStoreMap.Count}]");
                        continue;
                    }
                    string storeLabel = $"Store {rawStoreNumber} [{storeIndex}/{_fileToStoreMap.Count}]";
                    // Percent complete by map position: the third of four entries reports 75.
                    SetProgressUpdate(storeLabel, (double)storeIndex / _fileToStoreMap.Count * 100);


                    // Per-store table names come from the type name and the normalized store, so
                    // type name Pos and store 42 give Pos_42_current and Pos_42_mainTable.
                    string prefix = typeName + "_" + rawStoreNumber;
                    string currentTable = prefix + "_current";
                    string mainTable = prefix + "_mainTable";

                    try
                    {
                        // A STOREMATCHUP row with key 99999 is stored only when store-manager info
                        // is off and no existing match-up equals either form of the store number.
                        // Adding it to the local list as well keeps a second file for the same
                        // normalized store from inserting a duplicate in this run.
                        if (!storeMatchUps.Any(x => x.Value == store || x.Value == rawStoreNumber) && !databaseService.UseStoreManagerInfo)
                        {
                            GlobalFileConfig matchUp = new GlobalFileConfig { Section = "SETTINGS", Name = "STOREMATCHUP", Key = "99999", Value = rawStoreNumber };
                            await databaseService.InsertAsync(matchUp);
                            storeMatchUps.Add(matchUp);
                        }

                        // Marks the store as processed with the run date and mapping name, using
                        // the SQL that MeltaNex supplies.
                        await databaseService.ExecuteAsync(
                            MeltaNex.UpdateStoresToProcessSQL(),
                            new { StoreNumber = rawStoreNumber, CurrentDate = importDate, MappingName = typeName });

                        // Manual catalog entries for this store or for ALL are deleted when their
                        // SKU appears in this store's preload rows, so the preloaded data replaces
                        // them. The step is skipped when that table does not exist.
                        if (await databaseService.TableExistsAsync("ManualCatalogItems"))
                        {
                            await databaseService.ExecuteAsync(
                                $"DELETE FROM ManualCatalogItems WHERE (Store = @store OR Store = 'ALL') AND SKU IN (SELECT [Sku] FROM [{BisTrackPosDataTable}] WHERE [Store] = @store)",
                                new { store = rawStoreNumber });
                        }

                        // Non-clustered indexes on the main table are dropped before its create
                        // statement and the fill below. The current table is then always dropped
                        // and recreated from the import type so it starts empty.
                        await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(mainTable));
                        await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(SQLOperationEnum.Create, MM2TableEnum.MainTable, mainTable));
                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentTable));
                        await databaseService.ExecuteAsync(MeltaNex.CreateImportTableFromTypeSQL(type, currentTable));

                        // Placeholders in the script are replaced with the preload table, the new
                        // current table and the normalized store number; the count the script
                        // returns is reported as rows loaded.
                        string buildCurrentSQL = await sqlScriptService.LoadScriptAsync(
                            "BisTrackPreloadToCurrent.sql", importDir,
                            new List<ScriptVariable>
                            {
                                new() { Variable = "{preloadTableName}", Value = BisTrackPosDataTable },
                                new() { Variable = "{currentTableName}", Value = currentTable },
                                new() { Variable = "{StoreNumber}",      Value = rawStoreNumber }
                            });
                        int currentRows = await databaseService.ExecuteAsync(buildCurrentSQL);
                        SetSplashScreenState($"{storeLabel} — {currentRows:N0} rows loaded, building Store table...");

                        // The store's existing Store rows are deleted first, so running the insert
                        // script again does not add them a second time.
                        await databaseService.ExecuteAsync("DELETE FROM Store WHERE StoreNumber = @store", new { store = rawStoreNumber });
                        string buildStoreSQL = await sqlScriptService.LoadScriptAsync(
                            "BisTrackInsertIntoStore.sql", importDir,
                            new List<ScriptVariable>
                            {
                                new() { Variable = "{PosStoreCurrentTableName}", Value = currentTable },
                                new() { Variable = "{PosStoreStoreTableName}",   Value = "Store" }
                            });
                        int storeRows = await databaseService.ExecuteAsync(buildStoreSQL);
                        SetSplashScreenState($"{storeLabel} — {storeRows:N0} rows in Store, building main table...");

                        // The store's RSC lookup decides whether a main table can be built and
                        // whether vendor rows are limited to one RSC.
                        GetSpecificRSCResponse rscResult = await databaseService.GetSpecificRSCAsync(rawStoreNumber);
                        RscGateResult rscGate = GateOnRsc(rawStoreNumber, rscResult);
                        // When the gate refuses, both per-store tables are dropped and the store
                        // is skipped, but the Store rows just written stay.
                        if (!rscGate.CanBuild)
                        {
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(mainTable));
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentTable));
                            SetSplashScreenState(storeLabel + " — not built: " + rscGate.Issue);
                            continue;
                        }
                        // With no filter RSC the script gets an empty condition and matches vendor
                        // rows of every RSC. Otherwise single quotes are doubled for the SQL
                        // literal, so the RSC N'W becomes = 'N''W'.
                        string rscCondition = rscGate.FilterRsc == null ? "" : $" AND [BisTrackVendorDataStaging].[RSC] = '{rscGate.FilterRsc.Replace("'", "''")}'";

                        string buildMainSQL = await sqlScriptService.LoadScriptAsync(
                            "BisTrackInsertIntoMainTable.sql", importDir,
                            new List<ScriptVariable>
                            {
                                new() { Variable = "{posStoreCurrentTableName}", Value = currentTable },
                                new() { Variable = "{mainTable}",                Value = mainTable },
                                new() { Variable = "{storeNumber}",              Value = rawStoreNumber },
                                new() { Variable = "{rscCondition}",             Value = rscCondition },
                                new() { Variable = "{vendorDataTable}",          Value = "BisTrackVendorDataStaging" }
                            });
                        int mainRows = await databaseService.ExecuteAsync(buildMainSQL);
                        // Duplicates are removed after the fill, so the count shown next is rows
                        // inserted, not rows left.
                        await RemoveDuplicatesFromMainTable(mainTable);
                        SetSplashScreenState($"{storeLabel} — {mainRows:N0} rows in main table, cleaning up...");

                        // History is written inside its own try, so a failure here only logs a
                        // warning and the store still counts as built.
                        try
                        {
                            // The CSV's last write time stands in as the file date, or the current
                            // time if the file no longer exists.
                            DateTime fileDate = File.Exists(csvPath) ? File.GetLastWriteTime(csvPath) : DateTime.Now;
                            // Deleting and then inserting keeps one ImportProcessing row per POS
                            // name and store. RecordsImported takes the row count from the file
                            // map, not the rows that reached the current table.
                            await databaseService.ExecuteAsync(
                                "DELETE FROM ImportProcessing WHERE POSName = @pos AND POSStoreNumber = @store",
                                new { pos = typeName, store = rawStoreNumber });
                            await databaseService.InsertAsync(new ImportProcessing
                            {
                                POSName = typeName, DLLName = typeName, POSStoreNumber = rawStoreNumber,
                                BaseImportFileName = Path.GetFileName(csvPath),
                                RecordsImported = rowCount, CreateDate = fileDate
                            });
                        }
                        catch (Exception histEx)
                        {
                            logger.LogWarning(histEx, "Could not record ImportProcessing history for store {Store}", rawStoreNumber);
                        }

                        // The current table is only an intermediate step, so it is dropped once
                        // the main table is built.
                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentTable));
                    }
                    catch (Microsoft.Data.SqlClient.SqlException oraEx)
                    {
                        // An SQL error ends the whole run: it is logged and rethrown, the finally
                        // drops the staging table, and the completion flags below stay unset.
                        logger.LogError(oraEx, "PostPreloadBuildAllStoresAsync: SQL error on store {Store}", rawStoreNumber);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is kept in Exception and the loop moves on to the next
                        // store. A later failure overwrites an earlier one, and the method still
                        // returns true.
                        logger.LogError(ex, "PostPreloadBuildAllStoresAsync: error on store {Store}", rawStoreNumber);
                        Exception = ex;
                    }
                }
            }
            finally
            {
                await databaseService.ExecuteAsync("DROP TABLE IF EXISTS [BisTrackVendorDataStaging]");
            }

            // Reached even if some stores were skipped, refused by the RSC gate or failed with a
            // non-SQL error.
            _postPreloadBuildComplete = true;
            BuiltMainTablesDuringIngest = true;
            // The logged count is the number of map entries, not the number of stores built.
            logger.LogInformation("PostPreloadBuildAllStoresAsync complete: {Count} stores", _fileToStoreMap.Count);
            return true;
        }

        /// <summary>
        /// Normalizes a BisTrack store number: trims whitespace and quotes and strips
        /// leading zeros. Single-character values are kept as-is; all-zero values become "0".
        /// </summary>
        private static string NormalizeBisTrackStore(string raw)
        {
            // Null or empty input gives "0".
            if (string.IsNullOrEmpty(raw)) return "0";
            string t = raw.Trim().Trim('"');
            // Whitespace is trimmed before double quotes, and values of zero or one character are
            // returned unchanged. A whitespace-only input therefore gives an empty string, and "5"
            // stays "5".
            if (t.Length <= 1) return t;
            string trimmed = t.TrimStart('0');
            // Leading zeros are stripped, so a quoted 007 gives "7", while "00" strips to nothing
            // and falls back to "0".
            return trimmed.Length > 0 ? trimmed : "0";
        }

        /// <summary>
        /// Reads a BisTrack CSV using the nietras.SeparatedValues reader.
        /// Splits by comma, maps each column via the setter delegate stored per-column.
        /// Empty values are skipped to preserve defaults. The row model's header map and setter
        /// lookup choose the columns.
        /// </summary>
        private (List<TRow> Rows, string Store) ReadBisTrackCsv<TRow>(string csvPath,
            Dictionary<string, string> headerToSqlColumn, Func<string, Action<TRow, string?>?> getSetter) where TRow : new()
        {
            // Sep treats the first line of the file as the header and yields each later line as a
            // row.
            using var reader = nietras.SeparatedValues.Sep.New(',').Reader().FromFile(csvPath);
            var headerNames = reader.Header.ColNames.ToList();

            var colMappings = new List<(int ColIdx, Action<TRow, string?> Setter)>();
            int storeColIdx = -1;

            // Each header is normalized and looked up in the map. A column is kept only when it
            // maps to a property and getSetter returns a setter for it, so any other column is
            // ignored.
            for (int c = 0; c < headerNames.Count; c++)
            {
                string normalized = NormalizeBisTrackHeader(headerNames[c]);
                if (!headerToSqlColumn.TryGetValue(normalized, out string sqlProp)) continue;
                var setter = getSetter(sqlProp);
                if (setter == null) continue;
                colMappings.Add((c, setter));
                // storeColIdx indexes colMappings, not the CSV columns; if several headers map to
                // Store, the last one wins.
                if (sqlProp == "Store")
                    storeColIdx = colMappings.Count - 1;
            }

            // With no usable column no rows are read, and the caller gets an empty list and a null
            // store.
            if (colMappings.Count == 0)
            {
                logger.LogWarning("ReadBisTrackCsv: no column mappings found for {File}",
                    Path.GetFileName(csvPath));
                return (new List<TRow>(), null);
            }

            var rows = new List<TRow>();
            string firstStoreNorm = null;

            foreach (var csvRow in reader)
            {
                // Each row starts from new TRow(), so properties whose cells are empty keep the
                // model's defaults.
                var row = new TRow();
                for (int m = 0; m < colMappings.Count; m++)
                {
                    // Mappings are applied in header order, so when two columns map to the same
                    // property the later non-empty cell wins.
                    string val = csvRow[colMappings[m].ColIdx].ToString().Trim();
                    if (val.Length > 0)
                        colMappings[m].Setter(row, val);
                }
                // The store comes from the first row only, trimmed of whitespace and quotes but
                // not of leading zeros. An empty first cell gives "", and because that is not null
                // the later rows are never consulted.
                if (firstStoreNorm == null && storeColIdx >= 0)
                    firstStoreNorm = csvRow[colMappings[storeColIdx].ColIdx].ToString().Trim().Trim('"');
                rows.Add(row);
            }
            return (rows, firstStoreNorm);
        }

        /// <summary>
        /// DRAVEZA6828 post-preload. Same shape as <see cref="PostPreloadBuildAllStoresAsync"/>,
        /// but uses <c>BisTrackDraveza6828PreloadToCurrent.sql</c>,
        /// <c>BisTrackInsertIntoStoreDRAVEZA6828.sql</c> and the DRAVEZA6828 preload table.
        /// </summary>
        public async Task<bool> PostPreloadBuildAllStoresFromDraveza6828Async()
        {
            // Unlike the other builder, this one posts no initial vendor-preparation progress,
            // reports through StatusUpdate instead of the splash screen and writes no
            // ImportProcessing history.
            if (!_bisTrackDraveza6828BcpPreloaded || _draveza6828FileToStoreMap.Count == 0)
                return false;

            Type type = GetAssemblyType();
            if (type == null) return false;

            string typeName = type.Name;
            string importDir = Path.Combine(PathHelper.PathToImportFileLayouts, settingsProvider.PointOfSaleSystemTypeName);

            List<string> excludeStores = databaseService.StoresToExclude;
            List<GlobalFileConfig> storeMatchUps = await zonePricingService.GetStoreMatchUpsAsync();
            DateTime importDate = DateTime.Now;
            int storeIndex = 0;

            // Both builders drop and recreate this same staging table name, so running them at
            // once against one database would have each drop the table the other is reading.
            await databaseService.ExecuteAsync("DROP TABLE IF EXISTS [BisTrackVendorDataStaging]");
            await databaseService.ExecuteAsync(
                "SELECT * INTO [BisTrackVendorDataStaging] FROM [MMVendorData]");
            await databaseService.ExecuteAsync(
                "CREATE NONCLUSTERED INDEX [IX_BisTrackVendorDataStaging_SKU_RSC] ON [BisTrackVendorDataStaging] ([SKU] ASC, [RSC] ASC)");
            logger.LogInformation("PostPreloadBuildAllStoresFromDraveza6828Async: MMVendorData materialized into [{Table}]", "BisTrackVendorDataStaging");

            try
            {
                foreach ((string csvPath, (string store, int rowCount)) in _draveza6828FileToStoreMap)
                {
                    storeIndex++;

                    if (string.IsNullOrEmpty(store) || rowCount == 0) continue;

                    // Same normalization as the other builder, so "0007" becomes "7" and "000"
                    // becomes "0".
                    string rawStoreNumber = store.Trim().TrimStart('0').PadLeft(1, '0');
                    if (excludeStores.Contains(store) || excludeStores.Contains(rawStoreNumber))
                    {
                        StatusUpdate($"Skipping store {rawStoreNumber} (exclusion list) [{storeIndex}/{_draveza6828FileToStoreMap.Count}]");
                        continue;
                    }

                    // Reports the file map's row count before any table work starts.
                    StatusUpdate($"Building DRAVEZA6828 store {rawStoreNumber} [{storeIndex}/{_draveza6828FileToStoreMap.Count}] ({rowCount:N0} rows)...");
                    SetProgressUpdate($"Store {rawStoreNumber} [{storeIndex}/{_draveza6828FileToStoreMap.Count}]", (double)storeIndex / _draveza6828FileToStoreMap.Count * 100);

                    string prefix = typeName + "_" + rawStoreNumber;
                    string currentTable = prefix + "_current";
                    string mainTable = prefix + "_mainTable";

                    try
                    {
                        // Same match-up registration as the other builder; updating the local list
                        // means one run inserts at most one row per normalized store.
                        if (!storeMatchUps.Any(x => x.Value == store || x.Value == rawStoreNumber) && !databaseService.UseStoreManagerInfo)
                        {
                            GlobalFileConfig matchUp = new GlobalFileConfig { Section = "SETTINGS", Name = "STOREMATCHUP", Key = "99999", Value = rawStoreNumber };
                            await databaseService.InsertAsync(matchUp);
                            storeMatchUps.Add(matchUp);
                        }

                        await databaseService.ExecuteAsync(
                            MeltaNex.UpdateStoresToProcessSQL(),
                            new { StoreNumber = rawStoreNumber, CurrentDate = importDate, MappingName = typeName });

                        if (await databaseService.TableExistsAsync("ManualCatalogItems"))
                        {
                            // Uses the DRAVEZA6828 preload table to decide which manual catalog
                            // SKUs this store's data replaces.
                            await databaseService.ExecuteAsync(
                                $"DELETE FROM ManualCatalogItems WHERE (Store = @store OR Store = 'ALL') AND SKU IN (SELECT [Sku] FROM [{BisTrackDraveza6828PosDataTable}] WHERE [Store] = @store)",
                                new { store = rawStoreNumber });
                        }

                        await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(mainTable));
                        await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(SQLOperationEnum.Create, MM2TableEnum.MainTable, mainTable));
                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentTable));
                        await databaseService.ExecuteAsync(MeltaNex.CreateImportTableFromTypeSQL(type, currentTable));

                        // Only this script and the Store script differ from the other builder; the
                        // main-table script and its variables are the same.
                        string buildCurrentSQL = await sqlScriptService.LoadScriptAsync(
                            "BisTrackDraveza6828PreloadToCurrent.sql", importDir,
                            new List<ScriptVariable>
                            {
                                new() { Variable = "{preloadTableName}", Value = BisTrackDraveza6828PosDataTable },
                                new() { Variable = "{currentTableName}", Value = currentTable },
                                new() { Variable = "{StoreNumber}",      Value = rawStoreNumber }
                            });
                        int currentRows = await databaseService.ExecuteAsync(buildCurrentSQL);
                        StatusUpdate($"DRAVEZA6828 store {rawStoreNumber}: {currentRows:N0} rows into _current");

                        await databaseService.ExecuteAsync("DELETE FROM Store WHERE StoreNumber = @store", new { store = rawStoreNumber });
                        string buildStoreSQL = await sqlScriptService.LoadScriptAsync(
                            "BisTrackInsertIntoStoreDRAVEZA6828.sql", importDir,
                            new List<ScriptVariable>
                            {
                                new() { Variable = "{PosStoreCurrentTableName}", Value = currentTable },
                                new() { Variable = "{PosStoreStoreTableName}",   Value = "Store" }
                            });
                        int storeRows = await databaseService.ExecuteAsync(buildStoreSQL);
                        StatusUpdate($"DRAVEZA6828 store {rawStoreNumber}: {storeRows:N0} rows into Store");

                        GetSpecificRSCResponse rscResult = await databaseService.GetSpecificRSCAsync(rawStoreNumber);
                        RscGateResult rscGate = GateOnRsc(rawStoreNumber, rscResult);
                        // A refused RSC gate drops both per-store tables and skips the store,
                        // leaving its new Store rows in place.
                        if (!rscGate.CanBuild)
                        {
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(mainTable));
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentTable));
                            StatusUpdate("DRAVEZA6828 store " + rawStoreNumber + ": not built — " + rscGate.Issue);
                            continue;
                        }
                        // Same quote doubling as the other builder; a null filter RSC leaves the
                        // condition empty so every RSC matches.
                        string rscCondition = rscGate.FilterRsc == null ? "" : $" AND [BisTrackVendorDataStaging].[RSC] = '{rscGate.FilterRsc.Replace("'", "''")}'";

                        string buildMainSQL = await sqlScriptService.LoadScriptAsync(
                            "BisTrackInsertIntoMainTable.sql", importDir,
                            new List<ScriptVariable>
                            {
                                new() { Variable = "{posStoreCurrentTableName}", Value = currentTable },
                                new() { Variable = "{mainTable}",                Value = mainTable },
                                new() { Variable = "{storeNumber}",              Value = rawStoreNumber },
                                new() { Variable = "{rscCondition}",             Value = rscCondition },
                                new() { Variable = "{vendorDataTable}",          Value = "BisTrackVendorDataStaging" }
                            });
                        int mainRows = await databaseService.ExecuteAsync(buildMainSQL);
                        await RemoveDuplicatesFromMainTable(mainTable);
                        StatusUpdate($"DRAVEZA6828 store {rawStoreNumber}: {mainRows:N0} rows into main table");

                        // No ImportProcessing history is written here; the current table is
                        // dropped as soon as the main table is built.
                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentTable));
                    }
                    catch (Microsoft.Data.SqlClient.SqlException oraEx)
                    {
                        // As in the other builder, an SQL error aborts the run after the finally
                        // drops the staging table, so the completion flag stays unset.
                        logger.LogError(oraEx, "PostPreloadBuildAllStoresFromDraveza6828Async: SQL error on store {Store}", rawStoreNumber);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "PostPreloadBuildAllStoresFromDraveza6828Async: error on store {Store}", rawStoreNumber);
                        // Other errors are kept in Exception, overwriting any earlier one, and the
                        // next store is tried.
                        Exception = ex;
                    }
                }
            }
            finally
            {
                await databaseService.ExecuteAsync("DROP TABLE IF EXISTS [BisTrackVendorDataStaging]");
            }

            // This variant has its own completion flag, but BuiltMainTablesDuringIngest is the
            // same property the other builder sets.
            _postPreloadDraveza6828BuildComplete = true;
            BuiltMainTablesDuringIngest = true;
            logger.LogInformation("PostPreloadBuildAllStoresFromDraveza6828Async complete: {Count} stores", _draveza6828FileToStoreMap.Count);
            return true;
        }

        /// <summary>
        /// Returns the filename of <paramref name="poFilePath"/> without its extension,
        /// with a leading <c>PO</c> (any case) removed and surrounding whitespace trimmed.
        /// </summary>
        public static string? PoNumberFromFileName(string poFilePath)
        {
            // The directory and extension are dropped first, so only the bare file name is
            // examined.
            string fileName = Path.GetFileNameWithoutExtension(poFilePath);
            // The prefix check ignores case, so "PO123.csv", "po123.csv" and "Po 123.csv" all give
            // "123" after trimming. A name without the prefix comes back whole, so "Order5.csv"
            // gives "Order5".
            string normalized = fileName.StartsWith("PO", StringComparison.OrdinalIgnoreCase) ? fileName[2..] : fileName;
            return normalized.Trim();
        }

        /// <summary>
        /// Enumerates the <c>PO*.csv</c> files in <paramref name="importFolder"/> (recursively),
        /// distinct and sorted by full path, ignoring case.
        /// Returns an empty array when the folder is blank or missing.
        /// </summary>
        public static string[] FindPurchaseOrderFiles(string importFolder)
        {
            // A blank or missing folder returns an empty array instead of letting
            // Directory.GetFiles throw.
            if (string.IsNullOrWhiteSpace(importFolder) || !Directory.Exists(importFolder))
                return Array.Empty<string>();

            // Searches every subfolder, removes paths that differ only in case, and sorts the rest
            // case-insensitively by full path so callers get a stable order.
            return Directory.GetFiles(importFolder, "PO*.csv", SearchOption.AllDirectories)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
