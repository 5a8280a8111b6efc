using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.DataImport.Helpers;
using AlveTro.Extensions;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;



namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    #region Importers
    private async Task ProcessImport_VelleRexAsync()
    {

        // If the store master holds only the legacy 0 placeholder, prune orphaned stores and main tables.
        if (await StoreTableIsSingleStoreZeroAsync())
        {
            // This must run before the store list is read, so that pruned stores are not processed
            // in the loop.
            await PruneOrphanedStoresForSingleStorePOSAsync();
        }

        // Get the Unique List of StoreNumbers
        List<object> storeList = await uniqueListService.CreateUniqueStoreNumberListStoreTableAsync();
        foreach (object storeRow in storeList)
        {
            // Get the current StoreNumber
            string storeNumber = storeRow.ToString() ?? string.Empty;

            // Stores rejected by SkipProcessingThisEpicorStoreNumber get no updates at all, and no
            // progress update is shown for them.
            if (SkipProcessingThisEpicorStoreNumber(storeNumber))
            {
                continue;
            }

            try
            {

                //Update the Splashscreen
                ShowSplashScreen();
                // The label uses the position from IndexOf on the raw list row, while the progress
                // total is Count + 1, so the bar never reaches its maximum inside this loop.
                SetSplashScreenState($"Updating Store {storeNumber}  [{storeList.IndexOf(storeNumber) + 1} of {storeList.Count}]");
                SetSplashScreenProgress(storeList.IndexOf(storeNumber) + 1, storeList.Count + 1);
                // The table name is built from the POS type name and the store number, e.g.
                // "Epicor_12_mainTable". This is the same pattern the prune and purge steps match
                // against.
                string storemainTableName = $"{applicationSettingsService.PointOfSaleSystemTypeName}_{storeNumber}_mainTable";

                // Remove duplicates from the main table for this store before case-sensitive SKU comparisons.
                await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.MeltaNex.MainTableRemoveDuplicates(storemainTableName));

                // UseMySqlCompassImportAsync uses a shared StagingImportedPosData table, which Epicor imports never fill.
                bool useLegacyMySqlCompassImport = (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor
                    && await UseMySqlCompassImportAsync());
                // This throws inside the try, so the catch logs it and skips only the remaining
                // steps for this store.
                if (useLegacyMySqlCompassImport)
                {
                    throw new Exception("UseMySqlCompassImportAsync is not supported for Epicor using ProcessImport_VelleRexAsync");
                }

                // Update the store mainTable with Main Table Required Field changes.
                await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(SQLOperationEnum.Update, MM2TableEnum.Main_Table, storemainTableName));


                //Insert Products from the Sybefen Corporate Products Table
                string sql = await sqlScriptService.SybefenInsertIntoMainTableFromStoreAndSybefenCurrentAsync(storeNumber, "Store", storemainTableName);
                await databaseService.ExecuteAsync(sql);

                //Backfill empty PrimeVendor and ProductGroup values.

                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.CompassMySQL)
                {
                    // Only blank or whitespace-only values are replaced, so fields that already
                    // hold data are kept.
                    string updateSqlSybefen = $"""
UPDATE [{storemainTableName}]
SET PrimeVendor = CASE WHEN ISNULL(LTRIM(RTRIM(PrimeVendor)), '') = '' THEN LTRIM(RTRIM(VendorName)) ELSE PrimeVendor END,
    ProductGroup = CASE WHEN ISNULL(LTRIM(RTRIM(ProductGroup)), '') = '' THEN ProductGroup2 ELSE ProductGroup END
""";
                    await databaseService.ExecuteAsync(updateSqlSybefen);
                }

                if (applicationSettingsService.PrimaryVendorType is VendorTypeEnum.VelleRex or VendorTypeEnum.Sybefen)

                {
                    if (applicationSettingsService.GetValue<bool>(ApplicationSettingKey.SybefenRemove_D_SkusFromInventory))
                    {
                        // Run this first. It moves a D-suffixed AltSku back into SKU and clears
                        // UserE1, so the next statement can reprocess that SKU.
                        string sqlRemoveDSku10Digit = $"UPDATE [{storemainTableName}] SET SKU = AltSku, AltSku = NULL, UserE1 = NULL WHERE(AltSKU LIKE '_____D' OR AltSKU LIKE '_______D') AND(ISNUMERIC(SUBSTRING(AltSKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(AltSKU, 1, 7)) = 1)";
                        await databaseService.ExecuteAsync(sqlRemoveDSku10Digit);

                        // A 6- or 8-character SKU ending in D loses the D: "12345D" becomes
                        // "12345". The original goes into AltSku, and UserE1 = 'Y' marks the row
                        // as converted.
                        string sqlRemoveDSku12Digit = $"UPDATE [{storemainTableName}] SET SKU = CASE WHEN LEN(SKU) = 6 THEN SUBSTRING(SKU,1,5) WHEN LEN(SKU) = 8 THEN SUBSTRING(SKU,1,7) END, " +
                                                        $"AltSku = Sku, UserE1 = 'Y' " +
                                                        $"WHERE(SKU LIKE '_____D' OR SKU LIKE '_______D') AND (ISNUMERIC(SUBSTRING(SKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(SKU, 1, 7)) = 1) ";
                        await databaseService.ExecuteAsync(sqlRemoveDSku12Digit);

                        // This runs after the conversion so that rows just flagged 'Y' keep that
                        // value. Rows with a NULL UserE1 are set to 'N' too.
                        string sqlSetUserE1 = $"UPDATE [{storemainTableName}] SET UserE1 = 'N' WHERE VendorOwned = 'VEND' AND (UserE1 IS NULL OR UserE1 <> 'Y')";
                        await databaseService.ExecuteAsync(sqlSetUserE1);

                    }

                    //Get Sybefen Map Pricing Data and Update the storemainTableName
                    SetSplashScreenState($"Updating Sybefen MAP Pricing for Store {storeNumber}");

                    // This runs after the D-SKU conversion, so MAP pricing sees the final SKU
                    // values.
                    string sqlSybefenMap = MeltaNex.UpdateSybefenMapPricing(storemainTableName);

                    await databaseService.ExecuteAsync(sqlSybefenMap);

                }


            }
            catch (Exception ex)
            {
                // A failure for one store is logged and the loop moves on to the next store. The
                // import itself is not failed.
                logger.LogError(ex, ex.Message);
            }


        }//foreach

        //Update the Post Import Process Flags
        PostUpdateProcessingStep(new(PostUpdateProcessingStepType.UpdateCostFromCostCalculator, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
        // These steps are removed from the post-import processing only after every store has been
        // handled.
        PostUpdateProcessingStep(new(PostUpdateProcessingStepType.UpdatePriceFromVendItemPriceCode, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
        PostUpdateProcessingStep(new(PostUpdateProcessingStepType.CreateProductSets, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
        PostUpdateProcessingStep(new(PostUpdateProcessingStepType.ImportItemTransferAdjustments, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));

    }
        #endregion

        #region RinggoldImportProcessing

        private async Task ProcessImport_OTHERPOS_Async()
        {

            await Task.Delay(0);
        }

        #endregion

        #region Private|PropelloServiceInstance

        private IPropelloImportService _propelloImportService => propelloImportService ??= DI.Get<IPropelloImportService>();

        #endregion

        // ---------------------------------------------------------------------
        // Sentinel pruning (single-store POS only)
        // ---------------------------------------------------------------------
        // When the store master holds only the legacy "0" placeholder, every other [Store] row and every
        // other {POSType}_*_mainTable is an orphan and is removed.

        /// <summary>
        /// Returns true when the <c>[Store]</c> table holds exactly one distinct store number and it is the legacy <c>0</c> placeholder.
        /// </summary>
        private async Task<bool> StoreTableIsSingleStoreZeroAsync()
        {
            // A store master holding only the legacy 0 placeholder is the sentinel shape.
            List<string> distinctStoreNumbers = await databaseService.QueryAsync<string>(
                "SELECT DISTINCT [StoreNumber] FROM [Store] WHERE [StoreNumber] IS NOT NULL",
                commandTimeout: 600);

            // This is true only when exactly one distinct non-null store number exists and it is
            // "0". An empty [Store] table returns false, so nothing is pruned.
            return distinctStoreNumbers is { Count: 1 }
                && string.Equals(distinctStoreNumbers[0], "0", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops every <c>[Store]</c> row other than the single-store value <c>0</c> and every
        /// <c>{POSType}_*_mainTable</c> other than <c>{POSType}_0_mainTable</c>.
        /// </summary>
        private async Task PruneOrphanedStoresForSingleStorePOSAsync()
        {
            string posTypeName = applicationSettingsService.PointOfSaleSystemTypeName;

            // 1. Orphan Store rows: anything other than the single-store value.
            List<string> orphanStoreNumbers = await databaseService.QueryAsync<string>(
                "SELECT DISTINCT [StoreNumber] FROM [Store] WHERE [StoreNumber] IS NOT NULL AND [StoreNumber] <> @ValidStore",
                new { ValidStore = "0" },
                commandTimeout: 600) ?? new();

            foreach (string orphanStoreNumber in orphanStoreNumbers)
            {
                // Every row for this store number is deleted, not just one of them.
                await databaseService.ExecuteAsync(
                    "DELETE FROM [Store] WHERE [StoreNumber] = @StoreNumber",
                    new { StoreNumber = orphanStoreNumber },
                    commandTimeout: 300);

                logger.LogInformation(
                    "Pruned orphaned [Store] rows for StoreNumber='{StoreNumber}' (single-store POS: {PosType})",
                    orphanStoreNumber, posTypeName);
            }

            // 2. Leftover {POSType}_*_mainTable tables. Never drops the single-store value's own table.
            List<string> tableNames = await databaseService.QueryAsync<string>(
                "SELECT name FROM sys.tables",
                commandTimeout: 600) ?? new();

            // This is the table the "0" store itself uses, so it must survive the prune.
            string sentinelMainTable = $"{posTypeName}_0_mainTable";
            string tablePrefix = $"{posTypeName}_";
            foreach (string tableName in tableNames)
            {
                // A table qualifies only if it carries this POS type's prefix and the _mainTable
                // suffix, and is not the "0" table. Main tables of other POS types are left alone.
                if (tableName.StartsWith(tablePrefix, StringComparison.OrdinalIgnoreCase)
                    && tableName.EndsWith("_mainTable", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(tableName, sentinelMainTable, StringComparison.OrdinalIgnoreCase))
                {
                    await databaseService.ExecuteAsync(
                        MeltaNex.DropTableIfExistsSQL(tableName),
                        commandTimeout: 300);

                    logger.LogInformation(
                        "Dropped orphaned mainTable '{TableName}' (single-store POS: {PosType})",
                        tableName, posTypeName);
                }
            }
        }

        /// <summary>
        /// Normalizes a store number the way the per-store import does (trim + TrimStart('0') + PadLeft(1, '0')),
        /// so the purge's "still importing" check compares the same normalized value the import writes into the <c>[Store]</c> table.
        /// </summary>
        private static string NormalizeImportStoreNumber(string? storeNumber)
        {
            if (string.IsNullOrWhiteSpace(storeNumber))
                return string.Empty;

            // Strips leading zeros but keeps at least one digit: " 007 " becomes "7", and "000"
            // becomes "" and is then padded back to "0".
            return storeNumber.Trim().TrimStart('0').PadLeft(1, '0');
        }

        ///<summary>
        /// Purges dead store data after an import completes.
        /// A store is kept if the import is still producing tables for it (its number is in the current <c>[Store]</c> table,
        /// OR it is a recorded Store Manager store with a live POS number). Everything else is orphaned data and is removed via
        /// <see cref="IRSImportFileHelperService.DeleteStoreDataAsync"/>. Best-effort: purge failures are logged as warnings and never fail the import.
        /// </summary>
        private async Task PurgeOrphanedImportedStoresAsync()
        {
            // Any exception during the purge, including one thrown midway through the orphan list,
            // ends the purge with a warning. Stores already purged stay purged.
            try
            {
                string posTypeName = applicationSettingsService.PointOfSaleSystemTypeName;

                // 1) Currently imported stores - authoritative: every per-store table this import wrote is registered in [Store].
                HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);

                List<string> importStores = await databaseService.QueryAsync<string>(
                    "SELECT DISTINCT StoreNumber FROM [Store] WHERE StoreNumber IS NOT NULL AND LEN(LTRIM(RTRIM(StoreNumber))) > 0",
                    commandTimeout: 600) ?? new();
                foreach (string value in importStores)
                {
                    string normalized = NormalizeImportStoreNumber(value);
                    // A value that normalizes to an empty string is never added to the keep set.
                    if (normalized.Length > 0) keep.Add(normalized);
                }

                // Fail-safe: an import that produced zero stores must never result in deleting other data/existing stores
                if (keep.Count == 0)
                {
                    logger.LogWarning("Orphan store purge skipped: the import produced no stores in [Store] (fail-safe).");
                    return;
                }

                // 2) Store Manager's own configured stores.
                if (databaseService.UseStoreManagerInfo && await databaseService.TableExistsAsync("StoreManagerInfo"))
                {
                    List<string> smStores = await databaseService.QueryAsync<string>(
                        "SELECT DISTINCT PosStoreNumber FROM StoreManagerInfo WHERE DeleteDate IS NULL AND PosStoreNumber IS NOT NULL AND LEN(LTRIM(RTRIM(PosStoreNumber))) > 0",
                        commandTimeout: 600) ?? new();
                    foreach (string value in smStores)
                    {
                        string normalized = NormalizeImportStoreNumber(value);
                        if (normalized.Length > 0) keep.Add(normalized);
                    }
                }

                // 3) Every store number whose main table still sits in the database.
                IReadOnlyList<string> existingStores = await rsImportFileHelperService.GetExistingMainTableStoreNumbersAsync();

                // Normalizing both sides lets "007" in an existing table name match "7" in the
                // keep set. Non-numeric store numbers sort last because they map to int.MaxValue.
                List<string> orphans = existingStores
                    .Select(NormalizeImportStoreNumber)
                    .Where(s => s.Length > 0 && !keep.Contains(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => int.TryParse(s, out int n) ? n : int.MaxValue)
                    .ToList();

                // When no main table falls outside the keep set, there is nothing to purge and
                // nothing is logged.
                if (orphans.Count == 0)
                {
                    return;
                }

                foreach (string store in orphans)
                {
                    // Same data deletion as the Stores window delete
                    await rsImportFileHelperService.DeleteStoreDataAsync(store);

                    // Remove the store's ManagedIndexes index registrations (best-effort housekeeping, store tables are gone).
                    await databaseService.ExecuteAsync(
                        "IF OBJECT_ID('ManagedIndexes') IS NOT NULL DELETE FROM [ManagedIndexes] WHERE [TableName] = @t",
                        new { t = $"{posTypeName}_{store}_mainTable" },
                        commandTimeout: 300);

                    logger.LogInformation("Purged orphaned store {Store}: not in current import and not in Store Manager (POS: {PosType})", store, posTypeName);
                }

                logger.LogInformation("Orphan store purge complete: removed {Count} dead store(s): {Stores}", orphans.Count, string.Join(", ", orphans));
            }
            catch (Exception ex)
            {
                // Best-effort: purge failure must never fail the import
                logger.LogWarning(ex, "PurgeOrphanedImportedStoresAsync failed");
            }
        }
}
