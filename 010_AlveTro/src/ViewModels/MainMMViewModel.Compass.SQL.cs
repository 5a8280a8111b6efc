/*
 * Rebuilds one aggregated table per store group from the Compass_IN staging data. The build method
 * empties SelectionLists and runs the Compass_IN script. It then clears rows of excluded stores
 * through RemoveDeletedOrExcludedDataFromCompass_IN and reconciles the store manager data. Next it
 * reads the eligible stores joined to their groups. For every group, with or without eligible
 * stores, it drops the old StoreGroup_{name}_mainTable. If the group has eligible stores, it
 * recreates the table and fills it with one row per item number. Compass_IN rows are tied to a
 * store by comparing the character code of in_store with PosStoreCharOrdinal, and the splash
 * screen reports progress throughout.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Constants;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.ComponentLicensing;
using AlveTro.DataImport.Helpers;
using AlveTro.Ftp;
using AlveTro.Models;
using AlveTro.SQLScripts;
using AlveTro.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel
    {
        /// <summary>
        /// Returns true whenever it runs to the end; any exception from a query or command
        /// propagates to the caller.
        /// </summary>
        private async Task<bool> BuildGroupTablesMySqlImportManagerAsync()
        {
            ShowSplashScreen();
            SetSplashScreenState("Preparing to Build Store Groups");
            await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
            await databaseService.ExecuteDatabaseScriptAsync(DatabaseScripts.CreateScript_Compass_IN("Compass_IN"));
            // A null result becomes an empty list. Because the query keeps only rows without a
            // DeleteDate, the removal step that follows can act only on stores flagged Excluded.
            var items = await databaseService.QueryAsync<StoreManagerInfo>("SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL", null, 600, false);
            var allStores = items ?? new List<StoreManagerInfo>();
            await RemoveDeletedOrExcludedDataFromCompass_IN(allStores);
            // Reconciliation runs before the eligibility query, so the store and group list read
            // below reflects its changes.
            await ReconcileStoreManagerWithMySqlAsync(false);
            // Orders stores within each group naturally. Stores starting with a digit sort by
            // their leading integer, so '3' comes before '12'; others get the INT maximum and
            // follow. Next comes the leading letter, then the number after it, so 'A9' precedes
            // 'A10', and finally the raw text. Appending 'A' guarantees PATINDEX finds a
            // non-digit: for '123', PATINDEX gives 4, minus 1 keeps 3 digits.
            string mySqlQuery =
            @"
SELECT m.VendorStoreNumber, CHAR(m.PosStoreCharOrdinal) as EpicorStoreNumber, g.GroupName, g.ID as StoreGroupId
FROM StoreManagerInfo m
INNER JOIN StoreGroups g on g.ID = m.StoreGroupID
WHERE m.Excluded = 0 AND m.DeleteDate IS NULL AND m.IsNotFound = 0 AND " + StoreManagerSql.EligiblePredicate(true, "m") + @"
ORDER BY 
    g.GroupName,
    CASE 
        WHEN VendorStoreNumber LIKE '[0-9]%'
        THEN CAST(
            SUBSTRING(VendorStoreNumber, 1, 
                PATINDEX('%[^0-9]%', VendorStoreNumber + 'A') - 1
            ) AS INT
        )
        ELSE 2147483647  -- Maximum value for INT
    END,
    CASE 
        WHEN VendorStoreNumber LIKE '[A-Z]%'
        THEN LEFT(VendorStoreNumber, 1)
        ELSE 'Z'
    END,
    CASE 
        WHEN VendorStoreNumber LIKE '[A-Z][0-9]%'
        THEN CAST(
            SUBSTRING(VendorStoreNumber, 2, 
                PATINDEX('%[^0-9]%', SUBSTRING(VendorStoreNumber, 2, LEN(VendorStoreNumber)) + 'A') - 1
            ) AS INT
        )
        ELSE 0
    END,
    VendorStoreNumber;
";

            // A null result is treated as no eligible stores, which leaves only the drop step for
            // each group.
            var mySqlStoreManagerStoreGroups = ((await databaseService.QueryAsync<MySqlStoreManagerStoreGroup>(mySqlQuery, null, 600, false))
                ?? new List<MySqlStoreManagerStoreGroup>()).ToList();

            // Distinct groups that have at least one eligible store, kept in the query's
            // group-name order.
            var storeGroups = mySqlStoreManagerStoreGroups
                .GroupBy(x => new { x.StoreGroupId, x.GroupName })
                .Select(x => new StoreGroup { ID = x.Key.StoreGroupId, GroupName = x.Key.GroupName })
                .ToList();
            // Groups with no eligible stores are still visited so their old table is dropped.
            var allStoreGroups = ((await databaseService.QueryAsync<StoreGroup>("SELECT ID, GroupName FROM StoreGroups ORDER BY GroupName", null, 600, false))
                ?? new List<StoreGroup>()).Where(g => !storeGroups.Any(s => s.ID == g.ID)).ToList();
            // Groups with eligible stores are processed first, followed by the remaining groups by
            // name.
            storeGroups.AddRange(allStoreGroups);

            int storeGroupCount = storeGroups.Count;
            foreach (var storeGroup in storeGroups)
            {
                ShowSplashScreen();
                var groupStores = mySqlStoreManagerStoreGroups.Where(x => x.StoreGroupId == storeGroup.ID).ToList();
                string storeGroupSubText = $"({groupStores.Count} {(groupStores.Count == 1 ? "Store" : "Stores")})";
                logger.LogInformation($"Store Group {storeGroup.GroupName} has the following stores: " +
                    $"{string.Join(",", groupStores.Select(x => $"{x.EpicorStoreNumber}"))}");
                // One-based position of the group. The progress maximum is count + 1, so the bar
                // stays short of full while the loop runs.
                int index = storeGroups.IndexOf(storeGroup) + 1;
                SetSplashScreenState($"Updating Store Group {storeGroup.GroupName} using {storeGroupSubText}  [{index} of {storeGroupCount}]");
                SetSplashScreenProgress(index, storeGroupCount + 1);

                // For example, group "North" maps to StoreGroup_North_mainTable.
                var storemainTableName = $"StoreGroup_{storeGroup.GroupName}_mainTable";
                // Non-clustered indexes are dropped before the table itself is dropped.
                await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(storemainTableName));
                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storemainTableName));

                // A group without eligible stores ends the loop with no table at all.
                if (groupStores?.Count > 0)
                {
                    // Recreates the table with the StoreMainTable schema under the group-specific
                    // name.
                    await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(Common.Enums.SQLOperationEnum.CreateTable, Common.Enums.MM2TableEnum.StoreMainTable, storemainTableName));

                    // Collapses all of the group's Compass_IN rows into one row per
                    // in_item_number. Descriptive fields take MIN, costs are averaged, and on-hand
                    // and sales history are summed. AverageCostInventoryValue sums cost × quantity
                    // per row: 10 units at 2.00 plus 5 at 2.20 gives 31.00. Item numbers ending in
                    // 'D' also fill AltSku and set UserE1 to 'Y'. Stores are picked by
                    // StoreGroupId with the eligibility predicate, not from groupStores.
                    var insertStoreSql = $@"
INSERT INTO [{storemainTableName.Replace("]", "]]")}]
    ([SKU], 
    [StoreNumber], 
    [StoreGroup],
    [Description], 
    [Dept], 
    [Class], 
    [CurrentPrice], 
    [PrimeVendor], 
    [Vendor],
    [Dept2], 
    [AVendor], 
    [Description2], 
    [ProductGroup], 
    [MfgNumber], 
    [CreateDate], 
    [User1], 
    [User2], 
    [User3], 
    [User4], 
    [Location], 
    [sVelocity], 
    [Discontinued], 
    [Comp1], 
    [Comp2], 
    [Comp3], 
    [Comp4], 
    [Comp5], 
    [StoreCost], 
    [Cost],
    [ReplacementCost], 
    [LastPriceChange], 
    [OnHand], 
    [History0], 
    [History1], 
    [History2], 
    [History3], 
    [History4], 
    [History5], 
    [History6], 
    [History7], 
    [History8], 
    [History9], 
    [History10], 
    [History11], 
    [History12], 
    [LastUpdate],
    [FuturePrice],
    [ItemWeight],
    [WeightUnit],
    [AverageCost],
    [AverageCostInventoryValue],
    [AltSku],
    [UserE1],
    [UserE2],
    [UserE3],
    [ListPrice],
    [MfgCost]
    )
SELECT
    [in_item_number] as 'SKU',
    MIN(@GroupName) as 'StoreNumber', -- group rows carry the group name, never a marker
    MIN(@GroupName) as 'StoreGroup',
    MIN([in_item_description]) as 'Description', 
    MIN([in_department]) as 'Dept', 
    MIN(ISNULL([in_class],'')) as 'Class', 
    MIN(ISNULL([in_retail_price], 0)) as 'CurrentPrice', 
    MIN(ISNULL([in_primary_vendor],'')) as 'PrimeVendor',   
    MIN([in_manufacturer]) as 'Vendor',
    MIN([in_prime_department]) as 'Dept2', 
    MIN([in_secondary_vendor]) as 'AVendor',   
    MIN([in_item_short_desc]) as 'Description2', 
    MIN([in_fineline]) as 'ProductGroup', 
    MIN([in_mfg_part_number]) as 'MfgNumber', 
    MIN([in_record_added_date]) as 'CreateDate', 
    MIN([in_code_u1]) as 'User1', 
    MIN([in_code_u2]) as 'User2', 
    MIN([in_code_u3]) as 'User3', 
    MIN([in_code_u4]) as 'User4', 
    MIN([in_location_codes]) as 'Location', 
    MIN(ISNULL([in_popularity_code], 'X')) as 'sVelocity', 
    MIN(CASE WHEN ([in_discontinued] IS NOT NULL AND [in_discontinued] = 'Y') THEN 1 ELSE 0 END) as 'Discontinued', 
    MIN([in_price_1]) as 'Comp1', 
    MIN([in_price_2]) as 'Comp2', 
    MIN([in_price_3]) as 'Comp3', 
    MIN([in_price_4]) as 'Comp4', 
    MIN([in_price_5]) as 'Comp5', 
    AVG([in_replacement_cost]) as 'StoreCost', 
    AVG([in_replacement_cost]) as 'Cost',
    AVG([in_market_cost]) as 'ReplacementCost', 
    MIN(CASE WHEN ISDATE(CONVERT(varchar, [in_date_last_retail_change])) = 1 THEN CONVERT(date, [in_date_last_retail_change]) ELSE CONVERT(date, '2000-01-01') END) as 'LastPriceChange', 
    SUM(ISNULL([in_quantity_on_hand], 0)) as 'OnHand', 
    SUM(ISNULL([in_sales_units_per_1],0)) as 'History0', 
    SUM(ISNULL([in_sales_units_per_2],0)) as 'History1', 
    SUM(ISNULL([in_sales_units_per_3],0)) as 'History2', 
    SUM(ISNULL([in_sales_units_per_4],0)) as 'History3', 
    SUM(ISNULL([in_sales_units_per_5],0)) as 'History4', 
    SUM(ISNULL([in_sales_units_per_6],0)) as 'History5', 
    SUM(ISNULL([in_sales_units_per_7],0)) as 'History6', 
    SUM(ISNULL([in_sales_units_per_8],0)) as 'History7', 
    SUM(ISNULL([in_sales_units_per_9],0)) as 'History8', 
    SUM(ISNULL([in_sales_units_per_10],0)) as 'History9', 
    SUM(ISNULL([in_sales_units_per_11],0)) as 'History10', 
    SUM(ISNULL([in_sales_units_per_12],0)) as 'History11', 
    SUM(ISNULL([in_sales_units_per_13],0)) as 'History12', 
    MIN([in_db_update_datetime]) as 'LastUpdate',
    MIN(0) as 'FuturePrice',
    MIN([in_item_weight]) as 'ItemWeight',
    MIN([in_weight_unit]) as 'WeightUnit',
    MIN([in_average_cost]) as 'AverageCost',
    SUM(ISNULL([in_average_cost], 0) * ISNULL([in_quantity_on_hand], 0)) as 'AverageCostInventoryValue',
    MIN(CASE WHEN [in_item_number] LIKE '%D' THEN [in_item_number] ELSE NULL END) as 'AltSku',
    MIN(CASE WHEN [in_item_number] LIKE '%D' THEN 'Y' ELSE NULL END) as 'UserE1',
    MIN(ISNULL([SOURCE].[in_disc_item], 'N')) as 'UserE2',
    MIN(ISNULL([SOURCE].[in_discontinued], 'N')) as 'UserE3',
    MIN([in_list_price]) as 'ListPrice',
    MIN([in_mfg_vend_cost]) as 'MfgCost'
FROM [Compass_IN] [SOURCE]
WHERE ASCII([SOURCE].[in_store]) IN
(
	SELECT PosStoreCharOrdinal FROM StoreManagerInfo WHERE DeleteDate IS NULL AND Excluded = 0 AND {StoreManagerSql.EligiblePredicate(true, null)} AND StoreGroupID = @StoreGroupId
)
GROUP BY 
    [in_item_number];
";

                    // A group table aggregates all stores of the group in one pass: run it without a command
                    // timeout and log the measured duration and row count.
                    var groupSw = System.Diagnostics.Stopwatch.StartNew();
                    logger.LogInformation($"Building group table {storemainTableName} from {groupStores.Count} store(s)...");
                    // The returned affected-row count equals the number of SKU rows inserted into
                    // the group table.
                    var storeNumberAffectedResult = await databaseService.ExecuteAsync(insertStoreSql, new { GroupName = storeGroup.GroupName, StoreGroupId = storeGroup.ID }, null, 0);
                    groupSw.Stop();
                    logger.LogInformation($"Group table {storemainTableName}: {storeNumberAffectedResult:N0} SKUs in {groupSw.Elapsed.TotalSeconds:F1}s");

                    SetSplashScreenState($"Added {storeNumberAffectedResult:N0} Skus to Group {storeGroup.GroupName}  [{index} of {storeGroupCount}]");
                    // Holds the result message on screen for 2.5 seconds per group before the next
                    // group starts.
                    await Task.Delay(2500);
                }
            }

            // Reached after every group has been visited; failures never produce false, they throw
            // instead.
            return true;
        }


        /// <summary>
        /// For each excluded or deleted store, deletes the Compass_IN rows whose first in_store
        /// character code equals the store's PosStoreCharOrdinal.
        /// </summary>
        private async Task RemoveDeletedOrExcludedDataFromCompass_IN(List<StoreManagerInfo> allStores)
        {
            var deletedOrExcludedItems = allStores.Where(x => x.DeleteDate != null || x.Excluded).ToList();
            if (deletedOrExcludedItems?.Count > 0)
            {
                string deleteDataSql = "DELETE FROM [Compass_IN] WHERE ASCII([in_store]) = @EpicorStoreCharOrdinal;";
                foreach (var deletedItem in deletedOrExcludedItems)
                {
                    // Stores without a PosStoreCharOrdinal cannot be matched to Compass_IN rows
                    // and are skipped.
                    if (deletedItem.PosStoreCharOrdinal is int epicorStoreCharOrdinal)
                    {
                        try
                        {
                            // Uses the service's default command timeout, unlike the group build,
                            // which runs without one.
                            int deleteAffectedResult = await databaseService.ExecuteAsync(deleteDataSql, new { EpicorStoreCharOrdinal = epicorStoreCharOrdinal });
                            if (deleteAffectedResult > 0)
                            {
                                logger.LogInformation($"Deleted {deleteAffectedResult} Items from Compass_IN for Epicor Store Number {deletedItem.EpicorStoreChar}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged per store and the loop continues, so one failed
                            // delete does not stop the others or the group build.
                            logger.LogError(ex, ex.Message);
                        }
                    }
                }
            }
        }
    }
}
