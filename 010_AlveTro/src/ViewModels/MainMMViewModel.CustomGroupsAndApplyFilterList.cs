/*
 * Adds SKUs to a named custom group and loads the main grid from filter selections.
 * AddSkusToCustomGroup gets a group name from the user, creating the group if needed with the next
 * step number for the active strategy. It then inserts either the current row or every displayed
 * row through a guarded INSERT and reports how many were added and skipped. ApplyActionsAsync
 * checks the future-price panel, then either applies to the loaded custom group or takes the
 * general apply path. ApplyFilterListAsync builds one SELECT per routed main table, zeroes null or
 * negative future prices, and joins all returned rows into one list that becomes MainTableList,
 * stopping early on memory or record limits. GridQueryHasRowsAsync wraps a SELECT in EXISTS so an
 * empty result can be told apart from a failed load.
 */
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Helper;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel
{
    /// <summary>
    /// A mode of "Sku" adds only CurrentMainTableItem, and any other value adds every row in
    /// MainTableList. Every outcome ends in a message box and nothing is returned to the caller.
    /// </summary>
    public async Task AddSkusToCustomGroup(string mode)
    {
        //Verify a Sku is selected
        if (mode.Equals("Sku") && CurrentMainTableItem == null)
        {
            _ = MessageBoxService.ShowMessage("No Sku Is Selected.\nSelect a Sku and try again!", "No Sku",
                MessageButton.OK, MessageIcon.Warning);
            return;
        }

        //Verify Skus are displayed
        if (MainTableList == null || MainTableList.Count == 0)
        {
            _ = MessageBoxService.ShowMessage("No Skus Displayed.\nDisplay Skus and try again!", "No Skus", MessageButton.OK, MessageIcon.Warning);
            return;
        }

        //Get Custom Group Name from User
        var whichCustomGroupName = GetCustomGroupName(false, true);
        // GetCustomGroupName signals a cancelled dialog with this sentinel string, so the value is
        // compared before it is treated as a group name.
        if (whichCustomGroupName == "CustomGroupNameSelectedCancelled") //Exit if Cancelled
        {
            return;
        }

        //Create Custom Group if necessary
        var customGroupName = whichCustomGroupName;
        // Choosing "Create New..." in the first dialog opens a second one, with the first argument
        // set to true, to enter the new name. That dialog has its own cancel check.
        if (customGroupName == "Create New...")
        {
            customGroupName = GetCustomGroupName(true, true);
            if (customGroupName == "CustomGroupNameSelectedCancelled") //Exit if Cancelled
            {
                return;
            }
        }

        //Verify Custom Name is not empty
        if (string.IsNullOrEmpty(customGroupName))
        {
            _ = MessageBoxService.ShowMessage("Must enter a valid Custom Group Name", "Error Adding to Custom Group",
                MessageButton.OK, MessageIcon.Error);
            return;
        }

        // Get records from Custom Group table for the Custom Group Name
        var sql = "SELECT * FROM CustomGroups WHERE GroupName = @GroupName";
        // The group is looked up by name only, not by strategy. When no group has this name, one
        // is created below.
        var result = await databaseService.QueryFirstOrDefaultAsync<CustomGroup>(sql, new { GroupName = customGroupName });
        if (result == null)
        {
            // A new group takes the step after the highest StepNumber for ActiveStrategy, or 1
            // when that strategy has no groups. For example, a highest step of 4 gives 5.
            var maxStep = 1;
            var getMaxSql = "SELECT TOP 1 * FROM CustomGroups WHERE StrategyName = @StrategyName ORDER BY StepNumber DESC";
            var resultMax = await databaseService.QueryFirstOrDefaultAsync<CustomGroup>(getMaxSql, new { StrategyName = ActiveStrategy });
            if (resultMax != null)
            {
                maxStep = resultMax.StepNumber + 1;
            }
            // The new group is stored as active, with rule text ALL|ACTIVE~FALSE and store ALL.
            // The member query below reads GroupID from this same object after the insert.
            result = new CustomGroup
            {
                StrategyName = ActiveStrategy,
                Active = true,
                GroupName = customGroupName,
                StepNumber = maxStep,
                RuleText = @"ALL|ACTIVE~FALSE",
                StoreNumber = "ALL",
            };

            await databaseService.InsertAsync(result);
        }

        // Existing members are read first so duplicates are counted as skipped instead of being
        // sent to the database. A null result becomes an empty list.
        var existList = await databaseService.QueryAsync<CustomGroupSku>($"SELECT * FROM CustomGroupSkus WHERE GroupId = {result.GroupID}", null)
            ?? new List<CustomGroupSku>();

        // Null SKUs become empty strings so the case-insensitive Contains check below always has a
        // value to compare.
        var enteredList = existList.Select(x => x.Sku ?? string.Empty).ToList();
        var addCount = 0;
        var existCount = 0;
        List<mainTable> rowsToAdd = new();

        if (mode.Equals("Sku"))
        {
            var dataRow = CurrentMainTableItem?.AsmainTable;
            if (dataRow != null)
            {
                rowsToAdd.Add(dataRow);
            }
        }
        else
        {
            // Every displayed row is turned into its mainTable through AsmainTable. The
            // ObservableCollection is only an intermediate step before the list copy.
            rowsToAdd = new ObservableCollection<mainTable>(MainTableList.Select(x => x.AsmainTable)).ToList();
        }


        foreach (var dataRow in rowsToAdd)
        {
            // The check ignores case, so "abc" and "ABC" count as the same SKU, whether the match
            // comes from the database or from this loop.
            if (enteredList.Contains(dataRow.SKU, StringComparer.OrdinalIgnoreCase))
            {
                existCount++;
                continue;
            }

            // When an insert throws, that SKU is left out of both counts and the loop moves on to
            // the next row.
            try
            {
                // The SQL only writes when the GroupID/SKU pair is absent. addCount goes up for
                // every call that does not throw, whether or not a row was written.
                await AddCustomGroupSkuIfNotExistsAsync(result.GroupID, dataRow.SKU, dataRow.Description);

                // Adding the SKU here means a repeat later in rowsToAdd is counted as skipped
                // rather than inserted again.
                enteredList.Add(dataRow.SKU);
                addCount++;
            }
            catch (Exception)
            {
                // Skus that cannot be added are skipped
            }
        }

        var sb = new System.Text.StringBuilder();
        // The singular is used only for exactly one: 1 gives "Sku", while 0 or 3 give "Skus".
        var skuString = (addCount == 1 ? "Sku" : "Skus");
        sb.AppendLine($"Added {addCount} {skuString} to Custom Group: {customGroupName}");
        // The skipped line, preceded by a blank line, appears only when at least one SKU was
        // already in the group.
        if (existCount > 0)
        {
            _ = sb.AppendLine();
            _ = sb.AppendLine($"   Skipped {existCount} already in Group");
        }
        _ = MessageBoxService.Show(sb.ToString(), "Add to Custom Group", MessageBoxButton.OK,
                                    MessageBoxImage.Information);
    }

    /// <summary>
    /// Inserts one GroupID/SKU/Description row using INSERT ... SELECT guarded by NOT EXISTS, so
    /// repeated calls for the same pair leave one row. The command timeout is 300 seconds.
    /// </summary>
    private Task AddCustomGroupSkuIfNotExistsAsync(int groupId, string sku, string description)
    {
        string sql = @"INSERT INTO CustomGroupSkus (GroupID, SKU, [Description])
              SELECT @GroupID, @Sku, @Description
              WHERE NOT EXISTS (SELECT 1 FROM CustomGroupSkus WHERE GroupID = @GroupID AND SKU = @Sku)";
        return databaseService.ExecuteAsync(sql, new { GroupID = groupId, Sku = sku, Description = description }, commandTimeout: 300);
    }

    /// <summary>
    /// Entry point for a single grid row. Any object that is not a MainTableViewModel is ignored;
    /// otherwise it becomes the current item so the "Sku" mode adds it.
    /// </summary>
    public async Task AddSkuToCustomGroup(object row)
    {

        if (row is MainTableViewModel gridRow)
        {
            CurrentMainTableItem = gridRow;
            await AddSkusToCustomGroup("Sku");
        }
    }

    public async Task ApplyActionsAsync()
    {
        // When DoButtonsWork is false, the whole action does nothing.
        if (!DoButtonsWork) { return; }
        try
        {
            // The audit table is set up before the checks below, so this happens even when a check
            // then stops the apply.
            await InitializeAuditFuturePriceStepsTableAsync();

            // The margin snapshot level needs a loaded saved selection, tested through
            // LoadedSavedSelectionNameVisible. Without one, the user is notified and nothing is
            // applied.
            if (FuturePricePanel.SelectedFuturePriceLevel == SetToPriceLevelEnum.MarginSnapshot && !LoadedSavedSelectionNameVisible)
            {
                ShowNotification("Margin Snapshot MUST be Loaded",
                    "A Margin Snapshot Saved Selection must be loaded before clicking 'Apply'. Load a Margin Snapshot Saved Selection and try again.", string.Empty);
                return;
            }

            // The cost break level needs a chosen model, checked on the panel's
            // FutureSpecificCostBreakValue.
            if (FuturePricePanel.SelectedFuturePriceLevel == SetToPriceLevelEnum.CostBreak
                && !FuturePricePanelViewModel.IsCostBreakModelChosen(FuturePricePanel.FutureSpecificCostBreakValue))
            {
                ShowNotification("Cost Break Model MUST be Selected",
                    "Choose a Cost Break model before clicking 'Apply'.", string.Empty);
                return;
            }

            var futurePriceActionsList = FuturePricePanel.GetFuturePriceActionList();

            // When a custom group is loaded for apply, the actions go to that group and the
            // general path below is skipped.
            var customGroupState = this.LoadedCustomGroupForApply;
            if (customGroupState is not null)
            {
                await ApplyLoadedCustomGroupAsync(customGroupState, futurePriceActionsList);
                return;
            }
            await ApplyFuturePriceActionsAsync(futurePriceActionsList, true);
        }
        catch (Exception ex)
        {
            // Errors are logged under a name built from the reflected type and method. The user
            // sees no message.
            var mb = MethodBase.GetCurrentMethod();
            var methodName = mb.Name;
            var errMessage = mb.ReflectedType.Name + "." + methodName;
            logger.LogError(ex, errMessage);
        }
    }
    /// <summary>
    /// selectionFiltersDictionary maps a filter field name to its selected values. It decides which
    /// main tables are searched, supplies the WHERE clause, and for Mi9 gives the StoreNumber
    /// values used in the branch join.
    /// </summary>
    public async Task ApplyFilterListAsync(Dictionary<string, List<string>> selectionFiltersDictionary)
    {
        try
        {
            List<mainTable> newList = new();
            // The grid list is cleared first, so an early return or an error before the end leaves
            // MainTableList null.
            this.MainTableList = null;

            if (this.FuturePricePanel == null)
            {
                return;
            }

            // Any view type other than StandardViews goes to the special filter path and skips the
            // rest of this method.
            if (this.applySpecialFiltersType != ApplySpecialFiltersListType.StandardViews)
            {
                await ApplySpecialFilterListAsync();
                return;
            }

            var futurePriceActionsList = FuturePricePanel.GetFuturePriceActionList();

            //add No Decreases to futurePriceActionsList if checked otherwise remove (it expects different parameters than the others)
            if (NoDecreasesChecked && !futurePriceActionsList.Contains("ACTIONNODECREASES", StringComparer.OrdinalIgnoreCase))
            {
                // NoDecreasesChecked adds the action here only so that it, like one from the
                // panel, is taken out again below and turned into the noDecreases flag.
                futurePriceActionsList.Add("ACTIONNODECREASES");
            }

            //Rounding Up Or Rounding Down

            var roundingOption = futurePriceActionsList.Where(x => x.StartsWith("ACTIONROUNDING", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (roundingOption is not null)
            {
                // Rounding entries are dropped from the list before it reaches the SQL builder.
                _ = futurePriceActionsList.RemoveValue(roundingOption, StringComparison.OrdinalIgnoreCase);
            }

            var plusminusOption = futurePriceActionsList.Where(x => x.StartsWith("ACTIONADDSUBTRACT", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (plusminusOption is not null)
            {
                // The add/subtract entry is removed from the list but kept in plusminusOption,
                // which is passed to GetFuturePriceEqualsSQL as its own argument.
                _ = futurePriceActionsList.RemoveValue(plusminusOption, StringComparison.OrdinalIgnoreCase);
            }


            var noDecreases = false;
            var noDecreasesOption = futurePriceActionsList.Where(x => x.StartsWith("ACTIONNODECREASES", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (noDecreasesOption is not null)
            {
                // No-decreases is handled as an extra SELECT condition further down, not as a
                // price action, so it is removed from the list.
                _ = futurePriceActionsList.RemoveValue(noDecreasesOption, StringComparison.OrdinalIgnoreCase);
                noDecreases = true;
            }

            ShowSplashScreen();
            SetSplashScreenState("Loading Data...");
            // Progress starts at 0 of 10. Inside the loop it is reset to the table's position out
            // of the table count.
            SetSplashScreenProgress(0, 10);

            // showedCapacityMessage keeps the final load-failed notice from showing after a memory
            // or maximum-record notice. loadFailed marks a table whose EXISTS check found rows
            // that the query did not return.
            var showedCapacityMessage = false;
            var loadFailed = false;

            // Mi9: the store numbers selected in the filter are used to join the branch price data
            List<string>? mi9StoreNumbers = null;
            // The store list is taken only for Mi9 and only when a StoreNumber key is present; the
            // key match ignores case.
            if (applicationSettingsService.PointOfSaleSystemType == AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.Mi9
                && selectionFiltersDictionary.Keys.Contains("StoreNumber", StringComparer.OrdinalIgnoreCase))
            {
                mi9StoreNumbers = selectionFiltersDictionary["StoreNumber"];
            }

            // Each routed main table is queried on its own, and the rows are added to newList in
            // this order.
            var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(selectionFiltersDictionary);
            // Diagnostic: what was requested vs which tables route to (debug visibility only).
            logger.LogInformation("ApplyFilterList(grid): filters=[{Filters}] tables=[{Tables}] mi9Stores=[{Mi9}]",
                string.Join(" | ", selectionFiltersDictionary.Select(kv => kv.Key + "=" + string.Join(",", kv.Value))),
                string.Join(", ", mainTableNamesToSearch),
                mi9StoreNumbers == null ? "(null)" : string.Join(",", mi9StoreNumbers));
            var mainTablesCount = mainTableNamesToSearch.Count;
            foreach (var mainTableName in mainTableNamesToSearch)
            {
                try
                {
                    // IndexOf gives a 1-based position for the progress text, so the second of
                    // three tables shows [2 of 3].
                    var mainTableIndex = mainTableNamesToSearch.IndexOf(mainTableName) + 1;

                    ShowSplashScreen();
                    var (storeOrGroupDescriptor, storeOrGroupNumberFromTableName) = DescribeMainTable(mainTableName);
                    // merged mi9 table: resolve the real store from the row, never the table name
                    if (AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                    {
                        storeOrGroupNumberFromTableName = string.Empty;
                    }
                    // Only table names that contain an underscore get a store or group description
                    // in the status text.
                    SetSplashScreenState(mainTableName.Contains('_') ? $"Selecting Skus for {storeOrGroupDescriptor}.  [{mainTableIndex} of {mainTablesCount}]" : $"Selecting Skus.  [{mainTableIndex} of {mainTablesCount}]");

                    SetSplashScreenProgress(mainTableIndex, mainTablesCount);

                    // For POS main tables outside MySQL, store routing filters are removed from
                    // the shared dictionary. Every later table, and the WHERE clause built below,
                    // then sees the reduced filters.
                    if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(this.applicationSettingsService.StoreNumber) 
                        && applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.MySQL)
                    {
                        databaseService.RemoveStoreRoutingFilters(selectionFiltersDictionary, mainTableNamesToSearch);
                    }

                    StringBuilder sql = new();
                    StringBuilder lessThanZero = new();

                    // Selected columns start from the grid's field names, and StoreNumber is
                    // always added if missing.
                    var columnFieldNames = this.MainTableColumns.Select(x => x.FieldName).ToList();
                    if (!columnFieldNames.Contains("StoreNumber"))
                    {
                        columnFieldNames.Add("StoreNumber");
                    }
                    if (applicationSettingsService.PointOfSaleSystemType == AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.Mi9)
                    {
                        // Mi9 always requires alt SKU field columns
                        new List<string> { "MemberRetail", "UserM", "User1", "User2", "User3", "User4", "User5", "Comp4", "CurrentPrice", "Sku", "StoreGroup" }.ForEach(x =>
                        {
                            if (!columnFieldNames.Contains(x)) columnFieldNames.Add(x);
                        });
                    }

                    //Read application setting ImportCustomGroupSKUsImportCustomGroupFields for Custom Group fields to import.
                    var customGroupFields = applicationSettingsService.GetValue<string>(ApplicationSettingKey.ImportCustomGroupSKUsImportCustomGroupFields, string.Empty);

                    // If configured, ensure these custom group fields are added to the columnFieldNames list.
                    if (!string.IsNullOrEmpty(customGroupFields))
                    {
                        // The setting is pipe-separated. Empty pieces are dropped and names
                        // already present are not repeated, so "A||B" adds A and B once each.
                        var fieldsToAdd = customGroupFields.Split('|', StringSplitOptions.RemoveEmptyEntries);
                        foreach (var field in fieldsToAdd)
                        {
                            if (!columnFieldNames.Contains(field))
                            {
                                columnFieldNames.Add(field);
                            }
                        }
                    }

                    // The AltSKU and UserE1 columns are added only for the two SpecCraft vendor
                    // types, and only when the alternate SKU setting is on.
                    if ((applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SpecCraftWeb ||
                         applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SpecCraftUpdater)
                        && applicationSettingsService.GetValue(ApplicationSettingKey.SpecCraftUpdaterUseAlternateSku, false))
                    {
                        if (!columnFieldNames.Contains("AltSKU")) columnFieldNames.Add("AltSKU");
                        if (!columnFieldNames.Contains("UserE1")) columnFieldNames.Add("UserE1");
                    }

                    // This base SELECT lists its columns under the "main" alias, and the Mi9 text
                    // replacements below search for that form.
                    var sqlAppendTemp = await databaseService.GetTableNameSelectStarSqlAsync(mainTableName, "main", columnFieldNames);
                    sql.Append(sqlAppendTemp);

                    // This UPDATE zeroes null or negative future prices in the same table. Its
                    // WHERE is added once the filter SQL is known, and it runs before the SELECT.
                    lessThanZero.Append($"UPDATE [{mainTableName}] SET FuturePrice = 0 ");

                    MarginSnapshotRequest? snapShotMarginRequest = null;

                    var containsSnapshotMarginAction = futurePriceActionsList.Any(x => x.StartsWith("ACTIONLEVEL~SnapshotMargin", StringComparison.OrdinalIgnoreCase));

                    // The snapshot join is added only when a snapshot margin action is present and
                    // a saved selection is loaded. Single quotes in the names are doubled to fit
                    // inside the SQL string literals.
                    if (containsSnapshotMarginAction && LoadedSavedSelectionNameVisible)
                    {
                        snapShotMarginRequest = new()
                        {
                            StrategyName = ActiveStrategy,
                            SavedSelectionName = LoadedSavedSelectionName
                        };

                        //append a join to the sql to join with the snapshot margin table.
                        sql.AppendLine($" LEFT OUTER JOIN (SELECT * FROM [SnapShotMargins] WHERE StrategyName = '{globalFileConfigService.ActiveStrategyName?.Replace("'", "''")}' AND StepName = '{LoadedSavedSelectionName?.Replace("'", "''")}') ss " +
                            $"on ss.SKU = [{mainTableName}].SKU AND ss.StoreNumber = [{mainTableName}].StoreNumber ");
                    }

                    if (applicationSettingsService.PointOfSaleSystemType == AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.Mi9)
                    {
                        //intercept the query to replace Impact with calculations that handle edge conditions

                        var oldSql = sql.ToString();

                        // sql is refilled from the rewritten oldSql, so the replaced text is what
                        // runs, not the original.
                        sql = new StringBuilder();

                        var oldImpactLine = "[main].[Impact]";

                        // Impact and the new Formula1 are 0 when User5 is 'Y', a price they use is
                        // zero or null, or the twelve History columns add up to 0. Otherwise
                        // Impact is (FuturePrice - CurrentPrice) times that sum: future 12,
                        // current 10 and history total 30 give 60.
                        oldSql = oldSql.Replace(oldImpactLine, @"
    CASE
        WHEN ISNULL(User5,'N') = 'Y' OR ISNULL(main.FuturePrice,0) = 0 OR ISNULL(main.CurrentPrice,0) = 0
             OR (ISNULL(main.History1,0)+ISNULL(main.History2,0)+ISNULL(main.History3,0)+ISNULL(main.History4,0)+
                 ISNULL(main.History5,0)+ISNULL(main.History6,0)+ISNULL(main.History7,0)+ISNULL(main.History8,0)+
                 ISNULL(main.History9,0)+ISNULL(main.History10,0)+ISNULL(main.History11,0)+ISNULL(main.History12,0)) = 0
        THEN 0
        ELSE (main.FuturePrice - main.CurrentPrice) *
             (ISNULL(main.History1,0)+ISNULL(main.History2,0)+ISNULL(main.History3,0)+ISNULL(main.History4,0)+
              ISNULL(main.History5,0)+ISNULL(main.History6,0)+ISNULL(main.History7,0)+ISNULL(main.History8,0)+
              ISNULL(main.History9,0)+ISNULL(main.History10,0)+ISNULL(main.History11,0)+ISNULL(main.History12,0))
    END AS Impact,
    CASE
        WHEN ISNULL(User5,'N') = 'Y' OR ISNULL(main.FuturePrice,0) = 0 OR ISNULL(main.Comp1,0) = 0 OR ISNULL(main.MemberRetail,0) = 0
             OR (ISNULL(main.History1,0)+ISNULL(main.History2,0)+ISNULL(main.History3,0)+ISNULL(main.History4,0)+
                 ISNULL(main.History5,0)+ISNULL(main.History6,0)+ISNULL(main.History7,0)+ISNULL(main.History8,0)+
                 ISNULL(main.History9,0)+ISNULL(main.History10,0)+ISNULL(main.History11,0)+ISNULL(main.History12,0)) = 0
        THEN 0
        ELSE (main.MemberRetail - main.Comp1) *
             (ISNULL(main.History1,0)+ISNULL(main.History2,0)+ISNULL(main.History3,0)+ISNULL(main.History4,0)+
              ISNULL(main.History5,0)+ISNULL(main.History6,0)+ISNULL(main.History7,0)+ISNULL(main.History8,0)+
              ISNULL(main.History9,0)+ISNULL(main.History10,0)+ISNULL(main.History11,0)+ISNULL(main.History12,0))
    END AS Formula1");


                        // When stores are selected, join their branch price data
                        if (mi9StoreNumbers?.Count > 0)
                        {
                            // With stores selected, StoreNumber and Comp1 to Comp3 come from the
                            // joined branch data. Each match includes the trailing comma, so only
                            // a column followed by a comma in the SELECT is swapped.
                            oldSql = oldSql.Replace("[main].[StoreNumber],", "[i9].[BranchCode] as [StoreNumber],");
                            oldSql = oldSql.Replace("[main].[Comp1],", "[i9].[RetailLevel1] as [Comp1],");
                            oldSql = oldSql.Replace("[main].[Comp2],", "[i9].[RetailLevel2] as [Comp2],");
                            oldSql = oldSql.Replace("[main].[Comp3],", "[i9].[RetailLevel3] as [Comp3],");

                            sql.Append(oldSql);
                            // This INNER JOIN keeps only main rows whose AltSKU has Mi9 data for a
                            // selected store that also has a StoreManagerInfo entry without a
                            // DeleteDate. A SKU can return one row for each matching branch.
                            sql.AppendLine("INNER JOIN  ");
                            sql.AppendLine("( ");
                            sql.AppendLine("SELECT StoreNumber as BranchCode, SKU as AltSku, StoreType as GroupName, [mi9].RetailLevel1, [mi9].RetailLevel2, [mi9].RetailLevel3, [mi9].Retail ");
                            sql.AppendLine("FROM Mi9PointOfSaleData [mi9] ");
                            sql.AppendLine("INNER JOIN StoreManagerInfo [m] on LTRIM(RTRIM([m].PosStoreNumber)) = [mi9].StoreNumber AND [m].DeleteDate IS NULL ");
                            sql.AppendLine($"WHERE [mi9].StoreNumber IN ({Mi9BranchCodeCSVString(mi9StoreNumbers)}) ");
                            sql.AppendLine($") [i9] on [main].AltSKU = [i9].AltSku ");
                        }
                        else
                        {
                            sql.Append(oldSql);
                        }
                    }

                    // plusminusOption is passed on its own because it was taken out of the list.
                    // snapShotMarginRequest stays null unless the snapshot join was added.
                    var futurePriceAction = selectionService.GetFuturePriceEqualsSQL(mainTableName, futurePriceActionsList, plusminusOption ?? string.Empty, false,
                        applicationSettingsService.PointOfSaleSystemType, snapShotMarginRequest);

                    var whereSQL = selectionService.WhereMainTableSQL(selectionFiltersDictionary);
                    // Future-price changes are detected by this exact text in the generated WHERE
                    // clause. If WhereMainTableSQL produced different text, the store-group
                    // handling below would not run.
                    var isFPChanges = whereSQL.Contains("(ROUND(FuturePrice, 2) > ROUND(0,2))", StringComparison.OrdinalIgnoreCase);

                    if (!string.IsNullOrEmpty(whereSQL))
                    {
                        // The UPDATE touches only null or negative prices among the rows the
                        // filter selects, and the SELECT gets the same filter.
                        lessThanZero.AppendLine($" WHERE (FuturePrice IS NULL OR FuturePrice < 0) AND {whereSQL}");
                        sql.Append($" WHERE {whereSQL} ");

                        if (noDecreases)
                        {
                            // This keeps rows with no future price or a future price above the
                            // current one.
                            sql.Append(" AND (FuturePrice = 0 OR (FuturePrice > 0 AND CurrentPrice < FuturePrice)) ");
                        }
                    }
                    else
                    {
                        // Without a filter, the UPDATE touches every row in the table whose future
                        // price is null or negative.
                        lessThanZero.AppendLine(" WHERE FuturePrice IS NULL OR FuturePrice < 0");

                        if (noDecreases)
                        {
                            sql.Append(" WHERE (FuturePrice = 0 OR (FuturePrice > 0 AND CurrentPrice < FuturePrice)) ");
                        }
                    }

                    // Because the UPDATE runs first, the rows loaded below show 0 rather than null
                    // or negative future prices.
                    await databaseService.ExecuteAsync(lessThanZero.ToString(), null, commandTimeout: 120);

                    var filterSql = sql.ToString();

                    // With store grouping and the MySQL import manager both on, the group is
                    // looked up by the number taken from the table name, which was cleared earlier
                    // for a single main table.
                    if (isFPChanges && databaseService.UseStoreGrouping && databaseService.UseMySqlImportManager)
                    {
                        var groupID = await databaseService.QueryFirstOrDefaultAsync<int>(
                            "SELECT ID FROM StoreGroups WHERE GroupName = @GroupName;",
                            new { GroupName = storeOrGroupNumberFromTableName});
                        await UpdateGroupStoreInconsistencyAsync(mainTableName, whereSQL, groupID);
                    }

                    logger.LogInformation("ApplyFilterList(grid) QUERY: table={Table} mi9JoinFired={Join} whereSQL=[{Where}]",
                        mainTableName,
                        mi9StoreNumbers?.Count > 0,
                        whereSQL);

                    List<mainTable> matchingSkus = new();
                    var outOfMemory = false;

                    try
                    {
                        // The query can run for up to 600 seconds. A null result becomes an empty
                        // list.
                        var matchingSkusList = await databaseService.QueryAsync<mainTable>(filterSql, null, commandTimeout: 600);
                        matchingSkus = matchingSkusList?.ToList() ?? [];
                        logger.LogInformation("ApplyFilterList(grid) RESULT: table={Table} rows={Rows}", mainTableName, matchingSkus.Count);

                        // An empty result is checked with an EXISTS probe on the same filter: if the
                        // table really has matching rows, this table's load failed even though the rows exist.
                        if (matchingSkus.Count == 0 && await GridQueryHasRowsAsync(filterSql))
                        {
                            loadFailed = true;
                            logger.LogWarning("ApplyFilterList(grid): table {Table} has matching rows but the load returned none -- the query failed (see the preceding error)", mainTableName);
                        }

                        if (isFPChanges && databaseService.UseStoreGrouping && databaseService.UseMySqlImportManager)
                        {
                            // Rows with PSRule 'GI' are added without the filter, after the
                            // filtered rows.
                            var groupSkus = await databaseService.QueryAsync<mainTable>($"SELECT * FROM [{mainTableName}] WHERE PSRule = 'GI'", null, commandTimeout: 600) ?? [];
                            matchingSkus.AddRange(groupSkus);
                        }
                    }
                    catch (OutOfMemoryException ex)
                    {
                        logger.LogError(ex, ex.Message);
                        outOfMemory = true;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, ex.Message);
                        // An exception whose message mentions OutOfMemoryException is handled the
                        // same way as one of that type.
                        if (ex.Message != null && ex.Message.Contains("OutOfMemoryException", StringComparison.OrdinalIgnoreCase))
                        {
                            outOfMemory = true;
                        }
                    }

                    this.ResetSortSequence();
                    // Only a non-empty result updates the splash text and is added to the list
                    // carried across tables.
                    if (matchingSkus != null && (matchingSkus?.Count ?? 0) > 0)
                    {
                        ShowSplashScreen();
                        SetSplashScreenState($"Loading Skus for {storeOrGroupDescriptor} [{matchingSkus!.Count} skus]");
                        newList.AddRange(matchingSkus);
                    }

                    if (outOfMemory)
                    {
                        // recover some memory for the proceeding code
                        if (newList.Count > 0)
                        {
                            try
                            {
                                newList.TrimExcess();
                                // Integer division sets the amount: with 95 rows, 95 / 10 * 2 =
                                // 18, so 18 rows starting at index 17 are removed.
                                var numToBeRemoved = newList.Count / 10 * 2;       //remove 20% of the newList as a buffer to prevent proceeding crashes.
                                newList.RemoveRange(numToBeRemoved - 1, numToBeRemoved);
                                logger.LogWarning(MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()) + $"\nRemoved {numToBeRemoved} Skus from List");
                                newList.TrimExcess();
                            }
                            catch (Exception ex)
                            {
                                // If trimming fails, the list is emptied so loading ends with
                                // nothing rather than a partial list.
                                logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                                newList = new List<mainTable>();
                            }
                        }

                        // Setting the flag stops the final load-failed notice from also appearing,
                        // and break skips any tables not yet loaded.
                        showedCapacityMessage = true;
                        ShowNotification("Memory Full", $"Unable to load additional records.  {newList.Count} Loaded!", "Loading Cancelled!");
                        break;
                    }

                    // The limit is checked after each table's rows are added, so the list can pass
                    // MaximimRecordsToLoad by up to one table's rows before loading stops.
                    if (newList.Count > MaximimRecordsToLoad && !showedCapacityMessage)
                    {
                        showedCapacityMessage = true;

                        ShowNotification("Maximum Records Exceeded", $"Maximum of {MaximimRecordsToLoad:n0} records can be loaded!", "Loading Cancelled!");

                        break;
                    }
                }
                catch (Exception ex) 
                {
                    // An error on one table is logged and the loop goes on to the next table.
                    logger.LogError(ex, ex.Message);
                    continue;
                }
            }

            this.MainTableListType = MainTableListTypeEnum.Normal;
            // Whatever was collected, possibly from only some tables, becomes the grid, and the
            // record count is refreshed for binding.
            this.MainTableList = GenerateMainTableViewModelsFrommainTableList(newList);

            this.SetSortSequence();
            RaisePropertyChanged(nameof(RecordCountText));

            // Only report a failed load when nothing loaded at all, so a partial success still shows its rows normally.
            if (loadFailed && !showedCapacityMessage && newList.Count == 0)
            {
                ShowNotification("Data Could Not Be Loaded",
                    "AlveTro could not load the items for this view.",
                    "Try narrowing your selections, or submit a support issue with your log file.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            // RefreshEnabled is set back to true on every exit, including early returns and
            // errors.
            RefreshEnabled = true;
        }
    }

    // Proof that an empty grid is a genuinely empty result rather than an error: run the same
    // filter as "SELECT CASE WHEN EXISTS (...) THEN 1 ELSE 0 END" and read the scalar directly,
    // without materializing rows.
    private async Task<bool> GridQueryHasRowsAsync(string filterSql)
    {
        try
        {
            // filterSql is placed inside EXISTS as a subquery, so it must be a single SELECT that
            // is valid in that position.
            return await databaseService.QueryFirstOrDefaultAsync<int>(
                "SELECT CASE WHEN EXISTS (" + filterSql + ") THEN 1 ELSE 0 END;", null) == 1;
        }
        catch (Exception ex)
        {
            // Best-effort diagnostic only: if the probe itself can't run, treat as no-rows so
            // the message still shows -- but leave a trace so the reason isn't silently lost.
            logger.LogWarning(ex, "Grid empty-result probe failed");
            return false;
        }
    }
}
