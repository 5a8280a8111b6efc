/*
 * Copies a store's closeout items from the Compass MySQL INX table into a local table, and
 * rebuilds the store's main table from Compass import data. The two INX methods page through rows
 * whose inx_store ordinal matches the store and whose closeout flag is 'Y'. They make sure the
 * target table exists and bulk insert each page. When a step fails, they try to recover the
 * Compass connection and retry up to three times. The import method truncates the main table, sets
 * the StoreNumber collation, runs a vendor-specific MERGE from Compass_IN and rebuilds the SKU
 * index. It then applies catalog, cost and price updates before a post-import script, updating
 * splash text along the way.
 */
using DevExpress.Mvvm;
using Dapper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.EpicorCompass;
using MergeResult = AlveTro.Common.Models.MergeResult;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.DataImport.Helpers;
using AlveTro.SQLScripts;
using AlveTro.Services;
using AlveTro.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
namespace AlveTro.ViewModels;

#pragma warning disable CA1001 // Types that own disposable fields should be disposable

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Returns true once any closeout row has been read for the store. Rows are counted before
    /// their insert, so the result reflects rows fetched, not rows confirmed written. The store is
    /// matched by the ordinal already held on StoreManagerInfo, whereas ProcessINXUpdatesAsync
    /// derives it from a store number string.
    /// </summary>
    private async Task<bool> ProcessINXUpdates(DbConnection compassConnection, StoreManagerInfo mySqlStoreManagerInfoViewModel, string storeINXTableName, string progress)
    {
        // Page size for both the Compass reads and the bulk inserts; defaults to 100000 rows.
        int blockSize = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.Compass_closeouts_Items_Block_Commit_Size, 100000);
        int block = 0;
        int processed = 0;

        // Command timeout for each page query, default 600; the COUNT query below does not pass
        // it.
        int timeout = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.Platform_Query_Timeout, 600);

        try
        {
            // One parameter object is reused for the count and for every page query.
            var epicorStoreNumberParams = new
            {
                EpicorStoreCharOrdinal = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal // parameter name used in the query
            };

            logger.LogInformation($"ProcessINXUpdates VendorStoreNumber: {mySqlStoreManagerInfoViewModel.VendorStoreNumber} -> PosStoreCharOrdinal: {mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal}");

            logger.LogInformation("Retrieving Store List from MySql ");

            // count using MySQL-supported ordinal conversion
            var updateCount = await compassConnection.QueryFirstOrDefaultAsync<int>("SELECT COUNT(*) FROM INX WHERE ORD(inx_store) = @EpicorStoreCharOrdinal;", epicorStoreNumberParams);

            // First page: block is 0 here, so the clause reads LIMIT 0,blockSize. Ordering by
            // inx_item_number gives each offset a fixed position in the sequence, so consecutive
            // pages follow on from one another.
            var sql = $@"SELECT inx_store, inx_item_number, inx_store_closeout_flag 
                                        FROM INX 
                                        WHERE ORD(inx_store) = @EpicorStoreCharOrdinal AND inx_store_closeout_flag = 'Y'
                                        ORDER BY inx_item_number LIMIT {block * blockSize},{blockSize};";
            var itemList = (await compassConnection.QueryAsync<INX_Model_mySql>(sql, epicorStoreNumberParams, null, timeout)).ToList();

            logger.LogInformation("Retrieving Store Closeout Item List from MySql ");
            // Used only for the progress percentage. The count above has no closeout-flag filter,
            // so it covers all rows for the store character. Example: 250000 rows with blockSize
            // 100000 gives 250000/100000+1 = 3; exactly 200000 also gives 3.
            var blocks = updateCount / blockSize + 1;

            // Creates or validates the table named Compass_INX. A false result is only logged, and
            // processing continues.
            var createInxScript = DatabaseScripts.CreateScript_Compass_INX("Compass_INX");
            if (await databaseService.ExecuteDatabaseScriptAsync(createInxScript))
            {
                logger.LogInformation("Confirmed Compass_INX exists and is valid");
            }
            else
            {
                logger.LogError(new Exception("Possible Table Creation Error in Compass_INX"), "Error in ProcessINXUpdates");
            }

            // blockAttempts counts consecutive failures on the current block. blockInserted
            // records whether the current itemList is already in the local table, so a retry after
            // a failed next-page query skips the insert.
            var blockAttempts = 0;
            var blockInserted = false;
            // Runs until a page query returns no rows. An empty first page skips the loop, and the
            // method returns false.
            while (itemList.Count > 0)
            {
                // Counted only while the block is not yet inserted, so a retry that follows a
                // successful insert does not add the same rows again.
                if (!blockInserted)
                {
                    processed += itemList.Count;
                }
                logger.LogInformation($"\tFound {itemList.Count} Skus for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} in MySql ");

                try
                {
                    // Uses the block number before the increment: with blocks = 3, the first page
                    // shows (0+1.0)/3 = 33%.
                    var complete = (block + 1.0) / blocks;
                    SetSplashScreenState($"Updating Deleted Items Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} - {complete:P0} {progress}");

                    if (!blockInserted)
                    {
                        await mySqlCompassLocalDataService.BulkInsertMySqlINXDataAsync(itemList, storeINXTableName);
                        blockInserted = true;

                        // The attempt counter is reset only after a successful insert. On an
                        // exception, the step that failed is retried for the same block.
                        blockAttempts = 0;
                        // Here we get the next block
                        block++;
                    }

                    // The offset uses the incremented block. After two inserted pages of 100000,
                    // the clause reads LIMIT 200000,100000.
                    sql = $@"SELECT inx_store, inx_item_number, inx_store_closeout_flag 
                                        FROM INX 
                                        WHERE ORD(inx_store) = @EpicorStoreCharOrdinal AND inx_store_closeout_flag = 'Y'
                                        ORDER BY inx_item_number LIMIT {block * blockSize},{blockSize};";

                    logger.LogInformation("Pull next block of INX Skus for " + mySqlStoreManagerInfoViewModel.VendorStoreNumber);
                    itemList = (await compassConnection.QueryAsync<INX_Model_mySql>(sql, epicorStoreNumberParams, null, timeout)).ToList();
                    // Cleared so the new page is counted and inserted on the next pass.
                    blockInserted = false;
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Error 2000 - " + e.Message + " from ");
                    // Recovery is tried before the attempt limit is checked, so even the third
                    // failure attempts a reconnect before breaking. On retry, the loop repeats
                    // whichever step failed: the insert if blockInserted is still false, otherwise
                    // only the next-page query.
                    blockAttempts++;
                    if (!await TryRecoverCompassConnectionAsync(compassConnection) || blockAttempts >= 3)
                    {
                        logger.LogError("Giving up on the Compass closeout items for this store after {Attempts} failed attempt(s).", blockAttempts);
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Failures outside the page loop end up here, such as in the count query, the first
            // page or table creation. The method still returns based on the rows counted so far.
            logger.LogError(e, "Error 1000 from ");
        }

        return processed > 0;
    }

    /// <summary>
    /// Same paging, insert and retry flow as ProcessINXUpdates, with four differences. The store
    /// comes from a store number string, and the table script is built for storeINXTableName. The
    /// first page is also written out as JSON, and progress shows block numbers instead of a
    /// percentage.
    /// </summary>
    private async Task<bool> ProcessINXUpdatesAsync(DbConnection compassConnection, string storeNumber, string storeINXTableName)
    {
        bool sampleDataWriten = false;
        int blockSize = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.Compass_closeouts_Items_Block_Commit_Size, 100000);
        int block = 0;
        int processed = 0;
        int timeout = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.Platform_Query_Timeout, 600);

        // Use parameters directly — use int for ordinal
        var epicorStoreNumberParams = new
        {
            EpicorStoreCharOrdinal = PosStoreCharHelper.CharToWin1252Ordinal(string.IsNullOrEmpty(storeNumber) ? '\0' : storeNumber[0])
        };

        // The ordinal parameter above comes from the first character of storeNumber, or '\0' when
        // storeNumber is null or empty, converted by PosStoreCharHelper.CharToWin1252Ordinal. Only
        // that single character decides which INX rows match.
        try
        {
            logger.LogInformation("Retrieving Store List from MySql ");

            // count using MySQL-supported ordinal conversion
            var updateCount = await compassConnection.QueryFirstOrDefaultAsync<int>("SELECT COUNT(*) FROM INX WHERE ORD(inx_store) = @EpicorStoreCharOrdinal;", epicorStoreNumberParams);

            // First page at offset 0, ordered by inx_item_number so later offsets continue the
            // same sequence.
            var sql = $@"SELECT inx_store, inx_item_number, inx_store_closeout_flag
                                        FROM INX
                                        WHERE ORD(inx_store) = @EpicorStoreCharOrdinal AND inx_store_closeout_flag = 'Y'
                                        ORDER BY inx_item_number LIMIT {block * blockSize},{blockSize};";
            var itemList = (await compassConnection.QueryAsync<INX_Model_mySql>(sql, epicorStoreNumberParams, null, timeout)).ToList();

            logger.LogInformation("Retrieving Store Closeout Item List from MySql ");
            // Only the block total in the splash text; see ProcessINXUpdates for the arithmetic.
            var blocks = updateCount / blockSize + 1;

            // Here the create script targets storeINXTableName, the same table that receives the
            // bulk inserts.
            var createInxScript = DatabaseScripts.CreateScript_Compass_INX(storeINXTableName);
            if (await databaseService.ExecuteDatabaseScriptAsync(createInxScript))
            {
                logger.LogInformation("Confirmed Compass_INX exists and is valid");
            }
            else
            {
                logger.LogError(new Exception("Possible Table Creation Error in Compass_INX"), string.Empty);
            }

            var blockAttempts = 0;
            var blockInserted = false;
            while (itemList.Count > 0)
            {
                // Only the first non-empty page is written, as indented JSON, to storeINXTableName
                // plus .txt under the application log folder for this vendor and store.
                // File.WriteAllText replaces any earlier file of that name. This step sits outside
                // the inner try, so a write failure goes to the outer catch and ends the method.
                if (!sampleDataWriten)
                {
                    var writePath = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationLogSubPath(LorraBexApplicationType.AlveTro,
                        applicationSettingsService.PrimaryVendorNameShort + "-" + applicationSettingsService.StoreNumber), storeINXTableName + ".txt");
                    File.WriteAllText(writePath, Newtonsoft.Json.JsonConvert.SerializeObject(itemList, Formatting.Indented));
                    sampleDataWriten = true;
                }
                if (!blockInserted)
                {
                    processed += itemList.Count;
                }
                logger.LogInformation($"\tFound {itemList.Count} Skus for Store {storeNumber} in MySql ");

                try
                {
                    // Block numbers are one-based for display, so the first page shows Block 1 of
                    // blocks.
                    SetSplashScreenState($"Updating Deleted Items for Store {storeNumber} [Block {block + 1} of {blocks}]");

                    if (!blockInserted)
                    {
                        await mySqlCompassLocalDataService.BulkInsertMySqlINXDataAsync(itemList, storeINXTableName);
                        blockInserted = true;

                        // The counter resets only after a successful insert. A failing next-page
                        // query then counts toward the three-attempt limit for the block that
                        // follows.
                        blockAttempts = 0;
                        // Here we get the next block
                        block++;
                    }

                    sql = $@"SELECT inx_store, inx_item_number, inx_store_closeout_flag
                                        FROM INX
                                        WHERE ORD(inx_store) = @EpicorStoreCharOrdinal AND inx_store_closeout_flag = 'Y'
                                        ORDER BY inx_item_number LIMIT {block * blockSize},{blockSize};";

                    logger.LogInformation("Pull next block of INX Skus for " + storeNumber);
                    itemList = (await compassConnection.QueryAsync<INX_Model_mySql>(sql, epicorStoreNumberParams, null, timeout)).ToList();
                    blockInserted = false;
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Error 2000 - " + e.Message + " from ");
                    blockAttempts++;
                    // Same rule as in ProcessINXUpdates: a failed recovery or a third consecutive
                    // failure ends the loop, keeping whatever was already inserted.
                    if (!await TryRecoverCompassConnectionAsync(compassConnection) || blockAttempts >= 3)
                    {
                        logger.LogError("Giving up on the Compass closeout items for this store after {Attempts} failed attempt(s).", blockAttempts);
                        break;
                    }
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Error 1000 - " + e.Message + " from ");
        }

        return processed > 0;
    }

    /// <summary>
    /// Rebuilds one store's main table from the Compass_IN table. Any exception is logged, along
    /// with the last loaded script text if there is one, and is not rethrown. storeIndex and
    /// totalStores only feed the splash text.
    /// </summary>
    private async Task ProcessMySqlCompassImportDataAsync(StoreManagerInfo mySqlStoreManagerInfoViewModel, string storemainTableName, int storeIndex = 1, int totalStores = 1)
    {
        logger.LogInformation($"Processing MySql Compass Import Data for Store {mySqlStoreManagerInfoViewModel.EpicorStoreChar}/{mySqlStoreManagerInfoViewModel.VendorStoreNumber}");
        string mergeSql = string.Empty;
        try
        {
            // Empties the main table first, so the MERGE below starts from an empty table.
            var sql = FenteBexQLHelper.GetSQL(SQLOperationEnum.Truncate, MM2TableEnum.mainTable, storemainTableName);

            var cmd = await databaseService.ExecuteAsync(sql, null, null, 300, CommandType.Text);

            // Ensure StoreNumber column has CS collation before we use it in dynamic SQL
            var checkCollationSql = @"
            SELECT COLLATION_NAME
            FROM INFORMATION_SCHEMA.COLUMNS
            WHERE TABLE_NAME = @TableName
              AND COLUMN_NAME = 'StoreNumber';";
            // Reads the current collation of StoreNumber in the main table. The value is compared
            // exactly, so any other collation, or a null result, takes the alter path.
            var currentCollation = await databaseService.ExecuteScalarAsync<string>(checkCollationSql, new { TableName = storemainTableName }, null, 300);

            if (currentCollation != "Latin1_General_CS_AS")
            {
                logger.LogInformation("StoreNumber column collation is '" + currentCollation + "', updating to 'Latin1_General_CS_AS'");
                // Builds and runs one DROP INDEX statement for each non-primary-key index that
                // includes StoreNumber. SQL Server will not change a column's collation while an
                // index depends on it. Primary key indexes are left untouched.
                string checkIndexSql = @"
                DECLARE @sql NVARCHAR(MAX) = N'';
                SELECT @sql += 'DROP INDEX ' + QUOTENAME(i.name) + ' ON ' + QUOTENAME(OBJECT_SCHEMA_NAME(i.object_id)) + '.' + QUOTENAME(OBJECT_NAME(i.object_id)) + ';' + CHAR(13)
                FROM sys.indexes i
                INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
                WHERE OBJECT_NAME(i.object_id) = @TableName
                  AND c.name = 'StoreNumber'
                  AND i.is_primary_key = 0;
                EXEC sp_executesql @sql;";
                await databaseService.ExecuteAsync(checkIndexSql, new { TableName = storemainTableName }, null, 300, CommandType.Text);

                // Latin1_General_CS_AS is case- and accent-sensitive, so afterwards StoreNumber
                // comparisons and joins distinguish upper and lower case. The column is also
                // retyped to NVARCHAR(10) in the same statement.
                var alterSql = "ALTER TABLE [" + storemainTableName + "] ALTER COLUMN StoreNumber NVARCHAR(10) COLLATE Latin1_General_CS_AS;";
                await databaseService.ExecuteAsync(alterSql, null, null, 300, CommandType.Text);
                // Registers a StoreNumber index definition with the diagnostics service, then asks
                // it to rebuild the managed indexes for this table.
                await queryStoreDiagnosticsService.AddManagedIndexDirectAsync(
                    storemainTableName,
                    "RSIX_" + storemainTableName + "_StoreNumber",
                    $"CREATE NONCLUSTERED INDEX [RSIX_{storemainTableName}_StoreNumber] ON [{storemainTableName}] ([StoreNumber] ASC)",
                    "Seed");
                await queryStoreDiagnosticsService.RebuildManagedIndexesForTableAsync(storemainTableName, dataOnChange: true);
            }
            else
            {
                logger.LogInformation("StoreNumber column already has correct collation 'Latin1_General_CS_AS', skipping alter operation");
            }

            // Setup table name for Compass Import
            var compassINTableName = "Compass_IN";

            // Compass_IN is the MERGE source. The script's result is not checked, and the log line
            // below is written either way.
            var createINScript = DatabaseScripts.CreateScript_Compass_IN(compassINTableName);
            await databaseService.ExecuteDatabaseScriptAsync(createINScript);
            logger.LogInformation("Confirmed MySql Compass Table '" + compassINTableName + "' exists");

            // Placeholders substituted into the loaded merge script: the main table as target and
            // Compass_IN as source.
            var templateVariables = new List<ScriptVariable>
            {
                new ScriptVariable
                {
                    Variable = "{mainTableName}",
                    Value = storemainTableName
                },
                new ScriptVariable
                {
                    Variable = "{sourceTableName}",
                    Value = compassINTableName
                },
            };

            // Both Sybefen vendor types can use the SybefenDirect merge script, which converts UPCs to
            // SKUs. All other vendors always get the standard merge.
            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen_v1 || applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SybefenDirect)
            {
                // For both Sybefen types this setting picks the script. When it is false, they use
                // the same standard merge as every other vendor.
                if (applicationSettingsService.GetValue<bool>(ApplicationSettingKey.ConvertSybefenDirectUPCsToSKU))
                {
                    mergeSql = await sqlScriptService.LoadScriptAsync("SqlMergeMySqlStoreToStoreMainTableSybefenDirect", "", templateVariables);
                    logger.LogInformation("ConvertSybefenDirectSkus Set to 'true'");
                }
                else
                {
                    mergeSql = await sqlScriptService.LoadScriptAsync("SqlMergeMySqlStoreToStoreMainTable", "", templateVariables);
                    logger.LogInformation("ConvertSybefenDirectSkus Set to 'false'");
                }
            }
            else
            {
                mergeSql = await sqlScriptService.LoadScriptAsync("SqlMergeMySqlStoreToStoreMainTable", "", templateVariables);
            }

            // Optimize table for bulk operations before MERGE
            var optimizeSql = FenteBexQLHelper.GetSQL(SQLOperationEnum.OptimizeForBulkOperations, MM2TableEnum.mainTable, storemainTableName);
            await databaseService.ExecuteAsync(optimizeSql, null, null, 300, CommandType.Text);

            // EffectiveStoreKey names the store in progress text and logs. storeStep becomes the
            // prefix for the later splash states.
            var storeDisplay = mySqlStoreManagerInfoViewModel.EffectiveStoreKey;
            var storeStep = $"Processing Store {storeDisplay} Data [{storeIndex} of {totalStores}]";
            SetSplashScreenState(storeStep + " — merging POS data…");

            logger.LogInformation($"Beginning Merge for to {storemainTableName} from {compassINTableName} Store {storeDisplay}");
            var mergeTimer = Stopwatch.StartNew();
            // The MERGE is tied to the store by StoreParam, the vendor store number, and
            // Wind1252Param, the store character ordinal, with a 600 second timeout. A null result
            // becomes an empty list.
            var mergeResults = (await databaseService.QueryAsync<MergeResult>(
                mergeSql,
                new { StoreParam = mySqlStoreManagerInfoViewModel.VendorStoreNumber, Wind1252Param = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal },
                600) ?? new List<MergeResult>()).ToList();
            mergeTimer.Stop();
            logger.LogInformation("Compass merge into {Table} for store {Store} completed in {Seconds:F1}s",
                storemainTableName, storeDisplay, mergeTimer.Elapsed.TotalSeconds);

            // The SKU index is created only after the MERGE and is then registered as a managed
            // index, tagged Seed like the StoreNumber index.
            SetSplashScreenState(storeStep + " — rebuilding SKU index…");
            var skuIndexName = "RSIX_" + storemainTableName + "_SKU";
            var skuIndexSql = MeltaNex.CreateNonClusteredIndex(storemainTableName, "SKU", skuIndexName);
            await databaseService.ExecuteAsync(skuIndexSql, null, null, 300, CommandType.Text);
            await queryStoreDiagnosticsService.AddManagedIndexDirectAsync(storemainTableName, skuIndexName, skuIndexSql, "Seed");
            logger.LogInformation("Created SKU index {IndexName} on {Table} after MERGE", skuIndexName, storemainTableName);

            SetSplashScreenState(storeStep + " — finalizing store data…");
            if (mergeResults != null)
            {
                foreach (var res in mergeResults)
                {
                    try
                    {
                        // Each result row carries a MERGE action and the number of rows it
                        // affected.
                        logger.LogInformation($"Merge MySqlCompassImport\t{res.Action}\t{res.RecordsAffected}");
                    }
                    catch (Exception)
                    {
                    }
                }

                // When enabled, deletes main table rows whose StoreNumber and SKU match a Store
                // and item_number in Compass_dw_item. That name comes from replacing Compass_IN in
                // the source table name.
                if (await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.Platform_Exclude_Records_Found_In_Compass_dw_item_table))
                {
                    var dw_item_tableName = compassINTableName.Replace("Compass_IN", "Compass_dw_item");
                    var delCommand = $"DELETE FROM [{storemainTableName}] FROM [{storemainTableName}] i INNER JOIN [{dw_item_tableName}] d ON d.Store = i.StoreNumber AND d.item_number = i.SKU";
                    var nRowsAffected = await databaseService.ExecuteAsync(delCommand, null, null, 300, CommandType.Text);
                    logger.LogInformation($"  Removed {nRowsAffected} Items from mainTable '{storemainTableName}' that are in dw_item_table '{dw_item_tableName}'");
                }

                // Overwrites StoreCost and Cost on every row with AverageCost, using 0 where
                // AverageCost is null.
                if (applicationSettingsService.GetValue<bool>(ApplicationSettingKey.UseAverageCost))
                {
                    var overrideCostSql =
                        "UPDATE [" + storemainTableName + "] SET StoreCost = ISNULL(AverageCost, 0), Cost = ISNULL(AverageCost, 0)";
                    await databaseService.ExecuteAsync(overrideCostSql, null, null, 300, CommandType.Text);
                    logger.LogInformation("UseAverageCost is enabled — StoreCost/Cost overridden with AverageCost for {Table}", storemainTableName);
                }

                // currently this only works for Sybefen v1
                if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen_v1)
                {
                    // Sybefen_v1 only: the catalog update script gets an empty {grainScope}. Zone
                    // pricing finalize and MAP pricing then run after it, in that order.
                    templateVariables = new List<ScriptVariable>
                    {
                        new ScriptVariable
                        {
                            Variable = "{mainTableName}",
                            Value = storemainTableName
                        },
                        new ScriptVariable
                        {
                            Variable = "{grainScope}",
                            Value = string.Empty
                        }
                    };
                    mergeSql = await sqlScriptService.LoadScriptAsync("SqlUpdateStoreMainTableFromSybefenCatalog", "", templateVariables);
                    await databaseService.ExecuteAsync(mergeSql, null, null, 300, CommandType.Text);
                    sql = await sqlScriptService.SybefenUpdateMaintableZonePricingFinalizeAsync(storemainTableName, string.Empty);
                    await databaseService.ExecuteAsync(sql, null, null, 300, CommandType.Text);

                    SetSplashScreenState($"Updating Sybefen MAP Pricing for Store {mySqlStoreManagerInfoViewModel.EpicorStoreChar}");
                    sql = MeltaNex.UpdateSybefenMapPricing(storemainTableName);
                    await databaseService.ExecuteAsync(sql, null, null, 300, CommandType.Text);
                }
                else if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                {
                    // Vendors on the DRAVEZA catalog first rebuild the MMVendorData view on the
                    // active connection, passing the splash setter so progress stays visible.
                    await mmVendorDataBuilder.BuildMMVendorDataViewAsync(
                        connectionStringProvider.ActiveConnectionString,
                        SetSplashScreenState,
                        applicationSettingsService.GetMMVendorDataViewOptions());

                    // The RSC is looked up by vendor store number, with a null store number sent
                    // as an empty string.
                    var rscResponse = await databaseService.GetSpecificRSCAsync(mySqlStoreManagerInfoViewModel.VendorStoreNumber ?? string.Empty, storeNumberIsVendorNumber: true);
                    logger.LogInformation("Specific RSC for Member# " + mySqlStoreManagerInfoViewModel.VendorStoreNumber + " is RSC Code: " + rscResponse.RSC);

                    // When the gate refuses to build, the main table is dropped and the issue is
                    // reported as NotBuilt. The method then returns, skipping the price variance,
                    // vendor-owned and post-import steps.
                    var rscGate = RscGate.Evaluate(rscResponse);
                    if (!rscGate.CanBuild)
                    {
                        var storeDisplayShort = $"{mySqlStoreManagerInfoViewModel.EpicorStoreChar}/{mySqlStoreManagerInfoViewModel.VendorStoreNumber}";
                        logger.LogWarning(
                            "Store {Store}: {Detail} Main table {Table} not built.",
                            storeDisplayShort, rscGate.Detail, storemainTableName);
                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storemainTableName), null, null, 300, CommandType.Text);
                        storeConfigurationIssues.Report(storeDisplayShort, StoreConfigSeverity.NotBuilt, rscGate.Issue!, rscGate.Detail);
                        SetSplashScreenState("Store " + storeDisplayShort + " not built — " + rscGate.Issue);
                        return;
                    }

                    // The gate's FilterRsc takes precedence; without one, the configured RSC
                    // setting is used.
                    var resolvedRsc = rscGate.FilterRsc ?? applicationSettingsService.RSC;
                    // Both store filter placeholders are substituted with empty strings.
                    var templatevariables = new List<ScriptVariable>
                    {
                        new ScriptVariable
                        {
                            Variable = "{mainTable}",
                            Value = storemainTableName
                        },
                        new ScriptVariable
                        {
                            Variable = "{RSC}",
                            Value = resolvedRsc
                        },
                        new ScriptVariable
                        {
                            Variable = "{storeFilterT}",
                            Value = string.Empty
                        },
                        new ScriptVariable
                        {
                            Variable = "{storeFilter}",
                            Value = string.Empty
                        }
                    };

                    mergeSql = await sqlScriptService.LoadScriptAsync("UpdatemainTableFromMMVendorData", "", templatevariables);
                    SetSplashScreenState($"Updating Store {mySqlStoreManagerInfoViewModel.EpicorStoreChar}/{mySqlStoreManagerInfoViewModel.VendorStoreNumber} Data from DRAVEZA Data");

                    var vendorUpdateSw = Stopwatch.StartNew();
                    // Runs through the retry helper with a 600 second timeout. A failure only logs
                    // and sets a warning; the remaining updates below still run.
                    var rowsUpdated = await databaseService.ExecuteWithRetryAsync(mergeSql, null, 600);
                    vendorUpdateSw.Stop();
                    logger.LogInformation("UpdateMainTableFromMMVendorData for {Table}: {Rows} rows in {Elapsed:F1}s",
                        storemainTableName, rowsUpdated, vendorUpdateSw.Elapsed.TotalSeconds);

                    // A negative return is a failure sentinel, never a real row count.
                    if (rowsUpdated < 0)
                    {
                        logger.LogError("UpdateMainTableFromMMVendorData FAILED for store {EpicorStore}/{VendorStore} table {Table}; see the preceding SQL error for the cause",
                            mySqlStoreManagerInfoViewModel.EpicorStoreChar, mySqlStoreManagerInfoViewModel.VendorStoreNumber, storemainTableName);
                        SetSplashScreenState($"Warning: Vendor data update failed for Store {mySqlStoreManagerInfoViewModel.EpicorStoreChar}. See the log for details.");
                    }
                }

                // These two updates and the post-import script run for every vendor type that
                // reaches this point, after the vendor-specific branch.
                sql = MeltaNex.UpdateMainTableCurrentPriceVariances(storemainTableName);
                await databaseService.ExecuteAsync(sql, null, null, 300, CommandType.Text);

                sql = MeltaNex.UpdateMainTableNullVendorOwned(storemainTableName);
                await databaseService.ExecuteAsync(sql, null, null, 300, CommandType.Text);

                await ProcessMySqlCompassPostImportScriptAsync(mySqlStoreManagerInfoViewModel, storemainTableName);
            }
        }
        catch (Exception e)
        {
            // mergeSql holds whichever script was loaded last, so after the merge it may be the
            // catalog or vendor update script rather than the MERGE itself.
            if (!string.IsNullOrEmpty(mergeSql))
            {
                logger.LogWarning("Merge SQL:\n" + mergeSql + "\n");
            }

            logger.LogError(e, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
        }
    }
}
