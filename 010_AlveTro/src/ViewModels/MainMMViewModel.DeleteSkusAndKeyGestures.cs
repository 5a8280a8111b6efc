/*
 * Builds the store-number choices shown in selection boxes, lays those boxes out in a grid, fills
 * missing column values in the main tables, maps Ctrl+G, Ctrl+S and Esc to actions, and deletes
 * Skus from the main tables. Deletion comes in three forms that share CurrentMainTableItem,
 * MainTableList and the splash screen. DeleteSku removes the current row for its store, and
 * DeleteSkuRC sets that row first. DeleteSkus picks DeleteSkus_Normal or DeleteSkus_QuickFind by
 * MainTableListType, then reports and refreshes. When SubmitsBatchesToDRAVEZAMailbox is set, the
 * deleted Skus are also passed to the DRAVEZA mailbox methods before their rows are removed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Printing.ExportHelpers;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Views;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using Binding = System.Windows.Data.Binding;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using Control = System.Windows.Controls.Control;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : DevExpress.Mvvm.ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Changes the caller's list in place. Excluded stores are removed first. For CStore without
    /// store grouping and with a StoreManagerInfo table, each vendor store number is mapped to a
    /// POS store value, the list is re-sorted, and the map is returned. For Mi9 the list is
    /// replaced by branch codes. In the Mi9 case and for every other system the method returns
    /// null.
    /// </summary>
    private async Task<Dictionary<string, string>> ProcessStoreNumberFieldAsync(List<SelectionList> selectionItemList, string fieldName)
    {
        // The exclusions are lowercased, and the check below lowercases ItemText too, so an
        // exclusion "S12" also removes an item "s12".
        List<string> storesToExclude = [.. databaseService.StoresToExclude.ToList().Select(s => s.ToLower())];
        if (storesToExclude.Count > 0)
        {
            selectionItemList.RemoveAll(x => storesToExclude.Contains(x.ItemText!.ToLower()));
        }
        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.CStore
            && !databaseService.UseStoreGrouping
            && await databaseService.TableExistsAsync("StoreManagerInfo"))
        {
            // The dictionary is created outside the try, so entries added before an exception are
            // still returned by the return after the catch.
            Dictionary<string, string> altItemTextDictionary = [];
            try
            {
                string query = @"SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND VendorStoreNumber IN @StoreNumbers";
                // Only items with non-empty ItemText are sent as the list parameter for the IN
                // clause.
                List<StoreManagerInfo>? storeManagerInfoList = await databaseService.QueryAsync<StoreManagerInfo>(query, new { StoreNumbers = selectionItemList.Where(x => !string.IsNullOrEmpty(x.ItemText)).Select(s => s.ItemText).ToList() });
                foreach (SelectionList itemTextItem in selectionItemList)
                {
                    // Matching is exact and case-sensitive on VendorStoreNumber. If several rows
                    // match, the first one returned is used.
                    StoreManagerInfo? itemTextSmi = storeManagerInfoList?.FirstOrDefault(x => x.VendorStoreNumber == itemTextItem.ItemText);
                    if (itemTextSmi != null)
                    {
                        // The ordinal is used only when it is greater than zero and not 99999.
                        // Otherwise PosStoreNumber is used, or an empty string if that is null.
                        // For example, an ordinal of null or 0 together with PosStoreNumber "104"
                        // gives "104".
                        string alt = (itemTextSmi.PosStoreCharOrdinal is > 0 and not 99999)
                            ? PosStoreCharHelper.OrdinalToStoreNumber(itemTextSmi.PosStoreCharOrdinal.Value)
                            : itemTextSmi.PosStoreNumber ?? string.Empty;
                        // Add throws on a repeated ItemText. The catch below then logs the error,
                        // and the entries added so far are returned without re-sorting the list.
                        altItemTextDictionary.Add(itemTextItem.ItemText!, alt);
                    }
                }
                // The list is rebuilt only if at least one store matched. Items with no
                // StoreManagerInfo row are then left out of the rebuilt list.
                if (altItemTextDictionary?.Count > 0)
                {
                    // When the preference is PosStoreNumber, entries are sorted by the mapped POS
                    // value. Otherwise they are sorted by the vendor store number key. Both sorts
                    // use NumericStringComparer.
                    var sorted = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.StoreNumberSortingPreference, StoreNumberSortPreference.VendorStoreNumber)
                        == StoreNumberSortPreference.PosStoreNumber
                        ? altItemTextDictionary.OrderBy(x => x.Value, NumericStringComparer.Instance).ToList()
                        : altItemTextDictionary.OrderBy(x => x.Key, NumericStringComparer.Instance).ToList();
                    selectionItemList.Clear();     
                    // Rebuilt items keep the vendor number as both text and value. The POS value
                    // reaches the caller only through the returned dictionary.
                    selectionItemList.AddRange(sorted.Select(kvp => new SelectionList
                    {
                        ItemText = kvp.Key,
                        ItemValue = kvp.Key,
                        StoreItem = true,
                        VendorItem = true,
                        SelectionListName = fieldName
                    }));
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error processing " + fieldName + " with MySQL Manager");
            }
            return altItemTextDictionary;
        }
        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
        {
            // The LEFT JOIN keeps every distinct POS store number even when it has no manager row.
            // A missing or blank trimmed StoreName falls back to 'Branch ' plus the number, so
            // store 12 with no name becomes "Branch 12".
            const string mi9BranchCodeSql = @"
SELECT
    pos.StoreNumber AS BranchCode,
    COALESCE(NULLIF(LTRIM(RTRIM(sm.StoreName)), ''), 'Branch ' + pos.StoreNumber) AS Name
FROM
    (SELECT DISTINCT StoreNumber FROM Mi9PointOfSaleData) pos
LEFT JOIN
    StoreManagerInfo sm
    ON LTRIM(RTRIM(sm.PosStoreNumber)) = pos.StoreNumber AND sm.DeleteDate IS NULL";
    // A null query result counts as empty, so the list is simply cleared.
    List<Mi9BranchCode> branchCodes = await databaseService.QueryAsync<Mi9BranchCode>(mi9BranchCodeSql) ?? [];
            selectionItemList.Clear();
            // Branches are ordered by BranchCode. The text shown is DisplayText, while the value
            // stays the raw BranchCode.
            selectionItemList.AddRange(branchCodes
                .OrderBy(b => b.BranchCode, NumericStringComparer.Instance)
                .Select(i => new SelectionList
                {
                    ItemText = i.DisplayText,
                    ItemValue = i.BranchCode,
                    StoreItem = true,
                    VendorItem = true,
                    SelectionListName = fieldName
                }));
        }

        return null;
    }

    /// <summary>
    /// Appends WidthFactor new columns and places the box across them, so boxes added one after
    /// another sit left to right. Example: a grid with 3 columns and a WidthFactor of 2 grows to 5
    /// columns, and the box goes in column 5 - 2 = 3 with a span of 2.
    /// </summary>
    private void AddSelectionBoxToGrid(System.Windows.Controls.UserControl selectionBox, Grid tabPanelGrid)
    {
        // WidthFactor is read at run time through dynamic, so a control without that member throws
        // a RuntimeBinderException here.
        int willFitMax = ((dynamic)selectionBox).WidthFactor;
        for (int i = 0; i < willFitMax; i++)
        {
            tabPanelGrid.ColumnDefinitions.Add(new ColumnDefinition());
        }
        Grid.SetColumn(selectionBox, tabPanelGrid.ColumnDefinitions.Count - willFitMax);
        Grid.SetColumnSpan(selectionBox, willFitMax);
        tabPanelGrid.Children.Add(selectionBox);
    }

    /// <summary>
    /// Picks the text for an empty PS Rules list. The cases are checked in order: no active
    /// strategy, a strategy with no active rule rows, and otherwise a prompt to execute the
    /// strategy.
    /// </summary>
    private async Task<(string Message, string Hint)> GetPsRuleEmptyMessageAsync()
    {
        string? activeStrategy = globalFileConfigService.ActiveStrategyName;
        if (string.IsNullOrWhiteSpace(activeStrategy))
        {
            return ("No active strategy selected", "Select a strategy to view PS Rules");
        }

        // Counts STRATEGIES rows for the strategy whose Value contains ACTIVE~TRUE. Rows keyed
        // Custom Groups or Sku Level Exceptions are not counted as rules.
        const string existsSql = @"SELECT COUNT(*) FROM GlobalFileConfig WHERE Section = 'STRATEGIES' AND Name = @Name AND [Key] NOT IN ('Custom Groups','Sku Level Exceptions') AND Value LIKE '%ACTIVE~TRUE%'";
        int existsCount = await databaseService.QueryFirstOrDefaultAsync<int>(existsSql, new { Name = activeStrategy });
        if (existsCount == 0)
        {
            return ($"Strategy '{activeStrategy}' has no PS Rules", string.Empty);
        }

        return ("Execute the strategy to view affected items", string.Empty);
    }

    /// <summary>
    /// Store-grouping fields are skipped entirely. For every other field, each table gets the UserP
    /// update. When the field is StoreGroup and grouping is on, null StoreGroup values are also set
    /// to the number derived from that table's name.
    /// </summary>
    private async Task VerifyFieldDataAsync(List<string> mainTableNameList, Helper.Views.MainTableField field, string fieldName)
    {
        if (field.MainTableFieldEnum == MainTableFieldTypeEnum.StoreGrouping)
        {
            return;
        }
        foreach (string mainTableName in mainTableNameList)
        {
            string storeOrGroupNumber = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
            await UpdateSyrelinUserCodeAsync(mainTableName, storeOrGroupNumber);
            if (fieldName.Equals("StoreGroup", StringComparison.OrdinalIgnoreCase) && databaseService.UseStoreGrouping)
            {
                // Only rows where StoreGroup is NULL are changed, so values already set are kept
                // and a repeated run touches nothing new.
                await databaseService.ExecuteAsync(
                    $"UPDATE [{mainTableName}] SET [StoreGroup] = @StoreGroup WHERE [StoreGroup] IS NULL;",
                    new { StoreGroup = storeOrGroupNumber },
                    commandTimeout: 120);
            }
        }
    }

    private async Task UpdateSyrelinUserCodeAsync(string mainTableName, string storeOrGroupNumber)
    {
        // Runs only for the ProductDatabase vendor on CStore store 297. Each table is updated at
        // most once, because updatedSyrelinTables records the tables already done.
        if (applicationSettingsService.PrimaryVendorType != VendorTypeEnum.ProductDatabase
            || applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.CStore
            || !applicationSettingsService.StoreNumber.Equals("297")
            || updatedSyrelinTables.Contains(mainTableName))
        {
            return;
        }
        try
        {
            await databaseService.ExecuteAsync(
                $"UPDATE [{mainTableName}] SET UserP = 'N' WHERE UserP IS NULL;",
                new { StoreGroup = storeOrGroupNumber },
                commandTimeout: 300);
            // The table is recorded only after the update succeeds. A failed update is logged and
            // tried again on a later call.
            updatedSyrelinTables.Add(mainTableName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating Syrelin UserP in " + mainTableName);
        }
    }
    /// <summary>
    /// Ctrl+G opens custom group management, unless DoButtonsWork is false.
    /// </summary>
    public async Task CtrlGPressed()
    {
        if (!DoButtonsWork) { return; }
        await ManageCustomGroups();
    }
    /// <summary>
    /// Ctrl+S opens Sku exceptions while the strategy manager is shown, and the pricing strategy
    /// otherwise.
    /// </summary>
    public async Task CtrlSPressed()
    {
        if (!DoButtonsWork) { return; }
        if (StrategyManagerDisplayed)
        {
            await ManageSkuExceptions();
        }
        else
        {
            await ManagePricingStrategy();
        }
    }

    /// <summary>
    /// Deletes the current row's Sku for its store from every main table of that store. It then
    /// builds a message that depends on the mailbox setting. The full message box appears once per
    /// instance; later deletes show only a short notification.
    /// </summary>
    public async Task DeleteSku()
    {
        if (CurrentMainTableItem != null)
        {
            try
            {
                string SkuValue = CurrentMainTableItem.SKU;
                string StoreValue = CurrentMainTableItem.StoreNumber;
                // Filtering on the row's store alone limits the table lookup to that store's main
                // tables.
                Dictionary<string, List<string>> SelectionFilters = new() { { "StoreNumber", [StoreValue] } };
                List<string> mainTableNames = await databaseService.GetMainTablesToSearchAsync(SelectionFilters);
                StringBuilder msgInfo = new();
                foreach (string mainTableName in mainTableNames)
                {
                    string deleteSql = $"DELETE FROM {mainTableName} WHERE StoreNumber=@StoreNumber AND SKU=@Sku";
                    await databaseService.ExecuteAsync(deleteSql, new { StoreNumber = StoreValue, Sku = SkuValue }, commandTimeout: 300);
                    MainTableList?.Remove(CurrentMainTableItem);
                    // A line pair is appended per table searched, so a store with two tables
                    // repeats the sentence twice.
                    msgInfo.AppendLine($"Sku {SkuValue} was DELETED from the database for store number {StoreValue}.");
                    msgInfo.AppendLine(string.Empty);
                }
                MessageBoxImage msgIcon = MessageBoxImage.Information;
                // The Sku and store values are already held in locals, so clearing the selection
                // here does not affect the mailbox call or the messages below.
                CurrentMainTableItem = null;
                if (SubmitsBatchesToDRAVEZAMailbox)
                {
                    // A false result switches the message box icon to Warning and reports the
                    // failure.
                    if (await AddSkuToDRAVEZAMailboxDeleted(SkuValue, StoreValue))
                    {
                        msgInfo.AppendLine("Note: This Sku was also added to the Mailbox Deleted Items List and ");
                        msgInfo.AppendLine("will be submitted to Do it Best as part of the next Mailbox upload! \n\n");
                        msgInfo.AppendLine("This message will not be shown until AlveTro");
                        msgInfo.AppendLine("is restarted!");
                    }
                    else
                    {
                        msgIcon = MessageBoxImage.Warning;
                        msgInfo.AppendLine("Note: Adding this Sku to the Mailbox Deleted Items List FAILED!\n\n");
                        msgInfo.AppendLine("This message will not be shown until AlveTro");
                        msgInfo.AppendLine("is restarted!");
                    }
                }
                else
                {
                    msgInfo.AppendLine("Note: This Sku will be back in AlveTro after the next ");
                    msgInfo.AppendLine("data import cycle.  To remove permanantly, the Sku must be ");
                    msgInfo.AppendLine("removed from your Point-of-Sale.\n\n");
                    msgInfo.AppendLine("This message will not be shown until AlveTro");
                    msgInfo.AppendLine("is restarted!");
                }
                if (!showedDeleteMessage)
                {
                    // The flag is set before the box is shown, so every later call in this
                    // instance takes the notification branch.
                    showedDeleteMessage = true;
                    MessageBoxService.Show(msgInfo.ToString(), "Sku Deleted", MessageBoxButton.OK, msgIcon);
                }
                else
                {
                    ShowNotification("Sku Deleted", $"Sku " + SkuValue + " was DELETED from the database", $"for store number " + StoreValue + ".");
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Rows that are not a MainTableViewModel are ignored. Otherwise the row becomes the current
    /// item, because DeleteSku works only on CurrentMainTableItem.
    /// </summary>
    public async Task DeleteSkuRC(object row)
    {
        if (row is MainTableViewModel viewModel)
        {
            CurrentMainTableItem = viewModel;
            await DeleteSku();
        }
    }

    /// <summary>
    /// Any other MainTableListType leaves the result at 0, but the summary is still shown and the
    /// data refreshed. Errors hide the splash screen and are logged and shown in a message box.
    /// </summary>
    public async Task DeleteSkus()
    {
        try
        {
            int result = 0;
            switch (MainTableListType)
            {
                case MainTableListTypeEnum.Normal:
                    result = await DeleteSkus_Normal();
                    break;
                case MainTableListTypeEnum.QuickFind:
                    result = await DeleteSkus_QuickFind();
                    break;
            }
            // A result of 1 gives "1 Sku was"; a result of 0 or 3 gives "0 Skus were" or "3 Skus
            // were".
            string wasWere = result == 1 ? "Sku was" : "Skus were";
            // The splash screen is hidden here because the delete methods can leave it showing.
            HideSplashScreen();
            StringBuilder msgInfo = new();
            msgInfo.AppendLine($"{result} {wasWere} DELETED from the database.");
            msgInfo.AppendLine(string.Empty);
            if (SubmitsBatchesToDRAVEZAMailbox)
            {
                msgInfo.AppendLine($"Note: {wasWere} also added to the Mailbox Deleted Items List and ");
                msgInfo.AppendLine("will be submitted to Do it Best as part of the next Mailbox upload! ");
            }
            else
            {
                msgInfo.AppendLine($"Note: These Sku's will be back in AlveTro after the next ");
                msgInfo.AppendLine($"data import cycle.  To remove permanantly, the Sku's must be ");
                msgInfo.AppendLine("removed from your Point-of-Sale.");
            }
            // The summary is shown even when nothing was deleted, for example after every prompt
            // was declined.
            MessageBoxService.Show(msgInfo.ToString(), "Sku's Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
            await RefreshDataAsync();
        }
        catch (Exception ex)
        {
            HideSplashScreen();
            logger.LogError(ex, ex.Message);
            MessageBoxService.Show(ex.Message, "Delete Skus Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Uses the current selection filters. The same WHERE clause is counted and deleted table by
    /// table, with a confirmation for each table that has matches. The sum of the confirmed counts
    /// is returned.
    /// </summary>
    public async Task<int> DeleteSkus_Normal()
    {
        int result = 0;
        Dictionary<string, List<string>> CurrentSelectionFiltersDictionary = GetFiltersDictionary();
        // With no filters the method returns 0 before any table is looked at.
        if (CurrentSelectionFiltersDictionary.Count == 0)
        {
            logger.LogWarning("DeleteSkus_Normal: no selection filters available — nothing deleted.");
            return 0;
        }
        List<string> mainTableNames = await databaseService.GetMainTablesToSearchAsync(CurrentSelectionFiltersDictionary) ?? [];
        if (mainTableNames.Count == 0)
        {
            logger.LogWarning("DeleteSkus_Normal: no main tables resolved for the current selection — nothing deleted.");
            return 0;
        }
        // The filter dictionary is changed in place before the WHERE text is built. Store routing
        // filters are removed unless AnyAllStoresTable reports true for the resolved tables.
        if (!StoreRoutingFilterPolicy.AnyAllStoresTable(mainTableNames))
        {
            databaseService.RemoveStoreRoutingFilters(CurrentSelectionFiltersDictionary);
        }
        // The WHERE text is built once and applied unchanged to every table.
        string whereSQL = selectionService.WhereMainTableSQL(CurrentSelectionFiltersDictionary);
        ShowSplashScreen();
        foreach (string mainTableName in mainTableNames)
        {
            // The position shown in progress is 1-based, so the second of three tables reads "[2
            // of 3]".
            int i = mainTableNames.IndexOf(mainTableName) + 1;
            int count = mainTableNames.Count;
            string descriptor = DescribeMainTable(mainTableName).storeLabel;
            SetSplashScreenState($"Deleting Skus from {descriptor}.  [{i} of {count}]");
            SetSplashScreenProgress(i, count);
            // The mailbox filter is built here, but skus are queued only after the user answers
            // Yes for this table.
            string? dravezaWhere = null;
            // The mailbox filter limits rows to VendorOwned = 'VEND'. For example, "... AND
            // VendorOwned = 'NON'" becomes "... AND VendorOwned = 'VEND'", and text with no
            // VendorOwned condition gets one appended.
            if (SubmitsBatchesToDRAVEZAMailbox)
            {
                StringBuilder dravezaSql = new();
                dravezaSql.Append("WHERE ");
                if (!string.IsNullOrEmpty(whereSQL))
                {
                    if (whereSQL.Contains("VendorOwned = 'ALL'"))
                    {
                        dravezaSql.Append(whereSQL.Replace("'ALL'", "'VEND'"));
                    }
                    else if (whereSQL.Contains("VendorOwned = 'NON'"))
                    {
                        dravezaSql.Append(whereSQL.Replace("'NON'", "'VEND'"));
                    }
                    else if (whereSQL.Contains("VendorOwned = 'VEND'"))
                    {
                        dravezaSql.Append(whereSQL);
                    }
                    else
                    {
                        dravezaSql.Append(whereSQL);
                        dravezaSql.Append(" AND (VendorOwned = 'VEND') ");
                    }
                }
                dravezaWhere = dravezaSql.ToString();
            }
            StringBuilder deleteSql = new();
            deleteSql.Append($"DELETE FROM [{mainTableName}] ");
            if (!string.IsNullOrEmpty(whereSQL))
            {
                deleteSql.Append("WHERE ");
                deleteSql.Append(whereSQL);
            }
            // The count reuses the exact DELETE text with only its prefix swapped, so the prompt
            // and the delete cover the same rows.
            string countSql = deleteSql.ToString().Replace("DELETE FROM", "SELECT COUNT(*) FROM");
            List<int>? resultCount = await databaseService.QueryAsync<int>(countSql);
            int skuCount = (resultCount ?? []).FirstOrDefault();
            // Tables with no matching rows are skipped without a prompt.
            if (skuCount > 0)
            {
                HideSplashScreen();
                // Only Yes deletes. No and Cancel both skip this table and move on to the next
                // one.
                if (MessageBoxService.ShowMessage($"Are you sure you want to DELETE {skuCount} Skus from {descriptor}?", "Delete Confirmation", MessageButton.YesNoCancel, MessageIcon.Question) == MessageResult.Yes)
                {
                    SetSplashScreenState($"Deleting Skus from {descriptor}.  [{i} of {count}]");
                    SetSplashScreenProgress(i, count);
                    if (dravezaWhere != null)
                    {
                        // The mailbox call comes before the DELETE, while the rows matching its
                        // filter are still in the table.
                        await AddSkusToDRAVEZAMailboxDeleted(mainTableName, dravezaWhere);
                    }
                    await databaseService.ExecuteAsync(deleteSql.ToString(), commandTimeout: 300);
                    // The total adds the count taken before the delete, not the number of rows the
                    // DELETE reports.
                    result += skuCount;
                }
            }
        }
        return result;
    }
    
    /// <summary>
    /// Asks once for the whole list. Then, for each distinct store, every Sku is counted and
    /// deleted in each of that store's main tables. The number of rows removed is returned.
    /// </summary>
    public async Task<int> DeleteSkus_QuickFind() // SKUs could be in multiple Stores
    {
        int result = 0;
        if (MainTableList != null && MainTableList.Count > 0)
        {
            // Only Yes goes ahead with the delete. No, Cancel, or closing the box returns early.
            if (MessageBoxService.ShowMessage($"Are you sure you want to DELETE {MainTableList.Count} Skus?", "Delete Confirmation", MessageButton.YesNoCancel, MessageIcon.Question) != MessageResult.Yes)
            {
                return 0;
            }
            ShowSplashScreen();
            // Progress is reported per distinct store, not per Sku or per table.
            List<string> StoresToSearch = [.. MainTableList.Select(x => x.StoreNumber).Distinct()];
            foreach (string storeNumber in StoresToSearch)
            {
                SetSplashScreenState($"Deleteting Skus from Store {storeNumber}.  [{StoresToSearch.IndexOf(storeNumber) + 1} of {StoresToSearch.Count}]");
                SetSplashScreenProgress(StoresToSearch.IndexOf(storeNumber) + 1, StoresToSearch.Count);

                List<string> mainTables = await GetMainTableNamesAsync(storeNumber, false);
                List<mainTable> SearchItems = [.. MainTableList.Where(x => x.StoreNumber == storeNumber).Select(x => x.AsmainTable)];
                foreach (mainTable sku in SearchItems)
                {
                    foreach (string table in mainTables)
                    {
                        try
                        {
                            SetSplashScreenState($"Deleteting Skus from Store {storeNumber}.  [{StoresToSearch.IndexOf(storeNumber) + 1} of {StoresToSearch.Count}]");
                            SetSplashScreenProgress(StoresToSearch.IndexOf(storeNumber) + 1, StoresToSearch.Count);
                            // Quotes are doubled so a value stays one literal: O'Neil becomes
                            // 'O''Neil'. A null Sku gives Sku = ''.
                            string whereSql = "WHERE (Sku = '" + sku.SKU?.Replace("'", "''") + "')";
                            // An empty store number adds no store condition, so the Sku is matched
                            // in every row of the table.
                            if (!string.IsNullOrEmpty(storeNumber))
                            {
                                whereSql += " AND (StoreNumber = '" + storeNumber.Replace("'", "''") + "')";
                            }
                            if (SubmitsBatchesToDRAVEZAMailbox)
                            {
                                // Here the mailbox call runs for every table before the count,
                                // even where the count later turns out to be zero.
                                await AddSkusToDRAVEZAMailboxDeleted(table, whereSql);

                            }
                            string deleteSql = "DELETE FROM " + table + " " + whereSql;
                            string countSql = "SELECT COUNT(*) FROM " + table + " " + whereSql;
                            List<int>? resultCount = await databaseService.QueryAsync<int>(countSql);
                            int skuCount = (resultCount ?? []).FirstOrDefault();
                            if (skuCount > 0)
                            {
                                await databaseService.ExecuteAsync(deleteSql.ToString(), commandTimeout: 300);
                                result += skuCount;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure is logged only for that table, and the loop goes on. The
                            // count of that table is not added to the result.
                            logger.LogError(ex, ex.Message);
                        }
                    }
                }
            }
        }
        return result;
    }
    
    /// <summary>
    /// Runs the action directly on the UI thread. From another thread it uses Dispatcher.Invoke,
    /// which blocks the caller until the action finishes.
    /// </summary>
    public void DispatchIfNecessary(Action action)
    {
        if (Application.Current.Dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                action();
                return;
            }));
        }
    }

    /// <summary>
    /// Esc cancels only while the splash screen is visible, a strategy is executing or steps are
    /// processing. A null CancellationTokenSource makes it do nothing.
    /// </summary>
    public void EscKeyGesture()
    {
        if (_splashVisible || executingStrategy || _isProcessingSteps)
        {
            CancellationTokenSource?.Cancel();
        }
    }
}
