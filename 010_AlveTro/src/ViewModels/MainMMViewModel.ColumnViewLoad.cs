/*
 * Builds the main grid's columns from the view manager's current column view, seeds default
 * strategy settings, writes a strategy run log, checks that tables exist and turns store manager
 * names into branch codes. Column loading copies the saved column list, adds columns that certain
 * point-of-sale types or vendor conditions need, turns each entry into a grid column with its
 * template, width and format, then replaces MainTableColumns and PriceLevelList on the UI thread.
 * The splash screen is shown throughout, and is hidden at the end only if this method was the one
 * that showed it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Utils;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Helper.Views;
using AlveTro.Services;

namespace AlveTro.ViewModels
{

    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        private async Task LoadColumnUsingViewManagerAsync()
        {
            // If a splash screen is already up, an outer caller owns it and will hide it, so this
            // method leaves it open; otherwise it hides the splash itself on exit.
            var ownsSplash = !_splashVisible;
            try
            {
                ShowSplashScreenImmediate("Loading Current Column View");
                // The grid columns are cleared before the view is read, so an early return or a
                // caught exception leaves the grid with no columns.
                ResetAllSelectionControls();
                MainTableColumns.Clear();
                var newColumnList = new List<GridColumn>();
                if (viewManagerViewModel.CurrentColumnView == null)
                {
                    if (ownsSplash)
                        HideSplashScreenImmediate();
                    return;
                }
                // Sorting by VisibleIndex makes the loop below create columns in display order.
                // The list is new, but its entries are the view's own objects, so the Visible and
                // VisibleIndex changes below also alter the current view.
                var columnViewInfoList = viewManagerViewModel.CurrentColumnView.Columns.OrderBy(x => x.VisibleIndex).ToList();
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.RetailFirst)
                {
                    // For RetailFirst, gtin and the category description column are added if the
                    // saved view lacks them, so these fields are always loaded for that system
                    // type.
                    if (!columnViewInfoList.Any(x => x.MainTableFieldType == MainTableFieldTypeEnum.gtin))
                    {
                        var missingFieldNameMapping = fieldSettingsService.NameMapping(MainTableFieldTypeEnum.gtin);
                        columnViewInfoList.Add(new ColumnViewInfo(missingFieldNameMapping));
                    }
                    if (!columnViewInfoList.Any(x => x.MainTableFieldType == MainTableFieldTypeEnum.ExtractCategoryDescription))
                    {
                        var missingFieldNameMapping = fieldSettingsService.NameMapping(MainTableFieldTypeEnum.ExtractCategoryDescription);
                        columnViewInfoList.Add(new ColumnViewInfo(missingFieldNameMapping));
                    }
                }
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.ThinkSolutions)
                {
                    // For ThinkSolutions the zone code column must be visible: an existing entry
                    // is switched on, and a missing one is created and placed.
                    var zoneInfo = columnViewInfoList.FirstOrDefault(x => x.MainTableFieldType == MainTableFieldTypeEnum.ZoneCode);
                    if (zoneInfo != null)
                    {
                        zoneInfo.Visible = true;
                    }
                    else
                    {
                        var zoneFieldInfo = new ColumnViewInfo(fieldSettingsService.NameMapping(MainTableFieldTypeEnum.ZoneCode))
                        {
                            Visible = true
                        };
                        // Example: a visible gtin at index 3 gives insertIndex 4; entries at 4 and
                        // above move up by one and the zone column takes 4, just right of gtin. If
                        // gtin is absent, hidden or at index 0 or below, the zone column goes
                        // after the largest index, such as 8 when the largest is 7, or 1 when the
                        // list is empty.
                        var gtinInfo = columnViewInfoList.FirstOrDefault(x => x.MainTableFieldType == MainTableFieldTypeEnum.gtin && x.Visible);
                        if (gtinInfo != null && gtinInfo.VisibleIndex > 0)
                        {
                            var insertIndex = gtinInfo.VisibleIndex + 1;
                            foreach (var sp in columnViewInfoList.Where(x => x.VisibleIndex >= insertIndex))
                                sp.VisibleIndex++;
                            zoneFieldInfo.VisibleIndex = insertIndex;
                        }
                        else
                        {
                            zoneFieldInfo.VisibleIndex = columnViewInfoList.Count > 0
                                ? columnViewInfoList.Max(x => x.VisibleIndex) + 1
                                : 1;
                        }
                        columnViewInfoList.Add(zoneFieldInfo);
                        // Sorting again puts the new entry in its slot, so the loop and the
                        // progress count follow display order.
                        columnViewInfoList = columnViewInfoList.OrderBy(x => x.VisibleIndex).ToList();
                    }
                }
                // The lock column is added only when the vendor check passes, the view lacks the
                // column and a main table holds a lock value. The database query runs only when
                // the first two hold.
                bool showLockColumn = IsExceptionIconVendor()
                    && !columnViewInfoList.Any(x => x.MainTableFieldType == MainTableFieldTypeEnum.FP_Exception);
                if (showLockColumn)
                    showLockColumn = await AnyMainTableHasLockValueAsync();
                if (showLockColumn)
                {
                    var lockFieldInfo = new ColumnViewInfo(fieldSettingsService.NameMapping(MainTableFieldTypeEnum.FP_Exception))
                    {
                        Visible = true
                    };
                    // Placement follows the zone rule above: right after a visible Future Price
                    // column at an index above 0, or else after the largest index.
                    var fpInfo = columnViewInfoList.FirstOrDefault(x => x.MainTableFieldType == MainTableFieldTypeEnum.FuturePrice && x.Visible);
                    if (fpInfo != null && fpInfo.VisibleIndex > 0)
                    {
                        var insertIndex = fpInfo.VisibleIndex + 1;
                        foreach (var sp in columnViewInfoList.Where(x => x.VisibleIndex >= insertIndex))
                            sp.VisibleIndex++;
                        lockFieldInfo.VisibleIndex = insertIndex;
                    }
                    else
                    {
                        lockFieldInfo.VisibleIndex = columnViewInfoList.Count > 0
                            ? columnViewInfoList.Max(x => x.VisibleIndex) + 1
                            : 1;
                    }
                    columnViewInfoList.Add(lockFieldInfo);
                    columnViewInfoList = columnViewInfoList.OrderBy(x => x.VisibleIndex).ToList();
                }
                foreach (var cvi in columnViewInfoList)
                {
                    // IndexOf gives a 1-based step for the progress bar, so the third of ten
                    // columns shows 3 of 10.
                    SetSplashScreenProgress(columnViewInfoList.IndexOf(cvi) + 1, columnViewInfoList.Count);
                    SetSplashScreenState("Loading Column " + cvi.DisplayText);
                    var fnm = fieldSettingsService.NameMapping(cvi.MainTableFieldType);
                    // The test reads the field type from the name mapping, not from the view
                    // entry. None and Static types are built by AddStaticGridColumnAsync, and a
                    // null result leaves that column out.
                    if (fnm.MainTableFieldType == MainTableFieldTypeEnum.None || fnm.MainTableFieldType.ToString().StartsWith("Static"))
                    {
                        var sCol = await AddStaticGridColumnAsync(cvi);
                        if (sCol != null)
                            newColumnList.Add(sCol);
                        continue;
                    }
                    // The header comes from the current field mapping and the tooltip from the
                    // saved view text. Some field types in the switch below replace both.
                    var nCol = new GridColumn
                    {
                        Name = cvi.FieldName,
                        FieldName = cvi.FieldName,
                        Visible = cvi.Visible,
                        AllowEditing = DefaultBoolean.True,
                        EditSettings = new TextEditSettings(),
                        Header = fnm.DisplayText,
                        HeaderToolTip = cvi.DisplayText
                    };
                    // A saved width of zero or less counts as unset, so the per-field default
                    // width is used.
                    if (cvi.ColumnWidth > 0)
                        nCol.Width = cvi.ColumnWidth;
                    else
                        nCol.Width = viewManagerViewModel.DefaultFieldWidth(cvi.MainTableFieldType);
                    // The index is set only when positive; otherwise the grid assigns the column
                    // its own position.
                    if (cvi.VisibleIndex > 0)
                        nCol.VisibleIndex = cvi.VisibleIndex;
                    // Templates and styles are looked up by key in the application resources. A
                    // missing key or a wrong resource type throws here, and the catch below logs
                    // it with the grid left empty.
                    switch (cvi.MainTableFieldType)
                    {
                        // Icon columns get a fixed width of 18 and a one-character header, which
                        // replaces any saved width.
                        case MainTableFieldTypeEnum.ZoneIcon:
                            nCol.CellTemplate = (DataTemplate)System.Windows.Application.Current.Resources["ZoneIconTemplate"];
                            nCol.Width = 18;
                            nCol.Header = "Z";
                            nCol.HeaderToolTip = "Zone — vendor zone pricing applies to this item.";
                            break;
                        case MainTableFieldTypeEnum.FP_Exception:
                            nCol.CellTemplate = (DataTemplate)System.Windows.Application.Current.Resources["LockIconTemplate"];
                            nCol.Width = 18;
                            nCol.Header = "*";
                            nCol.HeaderToolTip = "Lock — shows how each item's Future Price was set. Hover an icon for details.";
                            break;
                        case MainTableFieldTypeEnum.PS_RuleDescription:
                            nCol.CellTemplate = (DataTemplate)System.Windows.Application.Current.Resources["PsRuleLinkTemplate"];
                            nCol.HeaderToolTip = "The step that set this item's Future Price. Click it to see how the step sets the price.";
                            break;
                        case MainTableFieldTypeEnum.PS_RuleHistory:
                            nCol.CellTemplate = (DataTemplate)System.Windows.Application.Current.Resources["PsRuleHistoryLinkTemplate"];
                            nCol.HeaderToolTip = "Every step that matched this item, in run order; the last one set the price. Click a step to see how it sets the price.";
                            break;
                        case MainTableFieldTypeEnum.CurrentPrice:
                            nCol.CellStyle = (System.Windows.Style)System.Windows.Application.Current.Resources["CurrentPriceCellStyle"];                            
                            break;
                        case MainTableFieldTypeEnum.FuturePrice:
                            nCol.CellStyle = (System.Windows.Style)System.Windows.Application.Current.Resources["FuturePriceCellStyle"];
                            // The setting defaults to false, so Future Price is editable through
                            // the up-down template unless the setting turns it read-only.
                            // Read-only shows a currency format with two decimals.
                            if (applicationSettingsService.GetValue<bool>(ApplicationSettingKey.IsFuturePriceReadOnly, false))
                            {
                                nCol.EditSettings = new TextEditSettings { DisplayFormat = "C2" };
                                nCol.AllowEditing = DefaultBoolean.False;
                            }
                            else
                            {
                                nCol.CellTemplate = (DataTemplate)System.Windows.Application.Current.Resources["FuturePriceUpDownTemplate"];
                                nCol.EditSettings = new TextEditSettings();
                                nCol.AllowEditing = DefaultBoolean.True;
                            }
                            // This replaces the saved visibility, so Future Price is always hidden
                            // for RetailFirst and shown for other types.
                            nCol.Visible = applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.RetailFirst;
                            break;
                    }
                    // For RetailFirst formula fields, the two special cost values borrow the
                    // formats of wholesale cost and wholesale margin. Other formula fields keep
                    // their default format, and the saved format is ignored.
                    if (fnm.MainTableFieldType.ToString().StartsWith("Formula")
                     && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.RetailFirst)
                    {
                        if (cvi.MainTableFieldType == MainTableFieldTypeEnum.SpecialCost_Value01)
                            nCol.EditSettings.DisplayFormat = FieldDefaultHelper.DisplayFormat(MainTableFieldTypeEnum.WholeSaleCost);
                        else if (cvi.MainTableFieldType == MainTableFieldTypeEnum.SpecialCost_Value02)
                            nCol.EditSettings.DisplayFormat = FieldDefaultHelper.DisplayFormat(MainTableFieldTypeEnum.WholeSaleMargin);
                    }
                    else if (!string.IsNullOrEmpty(cvi.DisplayFormat))
                    {
                        nCol.EditSettings.DisplayFormat = cvi.DisplayFormat;
                    }
                    newColumnList.Add(nCol);
                }
                // The bound collection and the price level list change inside a synchronous
                // Dispatcher.Invoke, so the grid sees them on the UI thread. The new columns are
                // added together, after every column has been built.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    MainTableColumns.Clear();
                    foreach (var col in newColumnList)
                        MainTableColumns.Add(col);
                    SetSortSequence();
                    var allPriceLevelList = priceLevelListService.GetFuturePriceSetToLevelList();
                    PriceLevelList = new ObservableCollection<FuturePriceSetToLevel>(allPriceLevelList);
                });
                // Change notices are raised after the UI-thread block has finished, when both
                // collections hold their new contents.
                RaisePropertyChanged("PriceLevelList");
                RaisePropertyChanged("MainTableColumns");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading columns from view manager");
            }
            finally
            {
                // Runs on success, on early return and after a logged exception, but only when
                // this method showed the splash.
                if (ownsSplash)
                    HideSplashScreenImmediate();
            }
        }
        /// <summary>
        /// Ensures each strategy has Custom Groups and Sku Level Exceptions rows in
        /// GlobalFileConfig. It only inserts rows that are missing and never changes the value of
        /// an existing row.
        /// </summary>
        private async Task LoadGlobalFileConfigDefaultValuesAsync()
        {
            var defaultValues = new List<GlobalFileConfigDefaultValue>();
            var activeStrategy = ActiveStrategy;
            // The active strategy is handled here because the query below excludes it. DEFAULT is
            // skipped here since it is always added further down.
            if (!string.IsNullOrEmpty(activeStrategy) && activeStrategy != "DEFAULT")
            {
                defaultValues.Add(new GlobalFileConfigDefaultValue("STRATEGIES", activeStrategy, "Custom Groups",
                    "ACTIONCustom Groups~Custom Groups|ACTIVE~TRUE"));
                defaultValues.Add(new GlobalFileConfigDefaultValue("STRATEGIES", activeStrategy, "Sku Level Exceptions",
                    "ACTIONSku Level Exceptions~Sku Level Exceptions|ACTIVE~TRUE"));
            }
            // A null active strategy is sent as an empty string, so the query then returns every
            // grouped strategy name.
            var strategyNamesA = await databaseService.QueryAsync<string>("SELECT StrategyName from CustomGroups WHERE StrategyName <> @ActiveStrategy GROUP BY StrategyName Order By StrategyName", new { ActiveStrategy = activeStrategy ?? string.Empty });
            var strategyNamesG = (strategyNamesA ?? new List<string>()).ToList();
            var strategyNamesB = (await databaseService.QueryAsync<string>("SELECT StrategyName from CustomGroups WHERE StrategyName <> @ActiveStrategy GROUP BY StrategyName Order By StrategyName", new { ActiveStrategy = activeStrategy ?? string.Empty }) ?? new List<string>()).ToList();
            // The two lists are merged without case-sensitive duplicates: names from the second
            // query keep their order, and names from the first that are not already present go at
            // the end.
            foreach (var s in strategyNamesG)
            {
                if (!strategyNamesB.Contains(s, StringComparer.OrdinalIgnoreCase))
                    strategyNamesB.Add(s);
            }
            foreach (var strategyName in strategyNamesB)
            {
                defaultValues.Add(new GlobalFileConfigDefaultValue("STRATEGIES", strategyName, "Custom Groups",
                    "ACTIONCustom Groups~Custom Groups|ACTIVE~TRUE"));
                defaultValues.Add(new GlobalFileConfigDefaultValue("STRATEGIES", strategyName, "Sku Level Exceptions",
                    "ACTIONSku Level Exceptions~Sku Level Exceptions|ACTIVE~TRUE"));
            }
            defaultValues.Add(new GlobalFileConfigDefaultValue("STRATEGIES", "DEFAULT", "Custom Groups",
                "ACTIONCustom Groups~Custom Groups|ACTIVE~TRUE"));
            defaultValues.Add(new GlobalFileConfigDefaultValue("STRATEGIES", "DEFAULT", "Sku Level Exceptions",
                "ACTIONSku Level Exceptions~Sku Level Exceptions|ACTIVE~TRUE"));
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
            {
                var mi9NameMapping = "NameMappings-" + applicationSettingsService.PointOfSaleSystemTypeName;
                // ToList takes a snapshot, so the loop can add entries to defaultValues while it
                // reads the matches. Each match is copied under a name built from the configured
                // system type name.
                foreach (var dv in defaultValues.Where(x => x.Name == "NameMappings-SpruceWareNet").ToList())
                    defaultValues.Add(new GlobalFileConfigDefaultValue(dv.Section, mi9NameMapping, dv.Key, dv.Value));
            }
            foreach (var value in defaultValues)
            {
                // Each entry is looked up by Section, Name and Key before insertion. If an entry
                // repeats, the later lookup finds the row the earlier one inserted, and no second
                // row is added.
                var g = (await databaseService.FindAsync<GlobalFileConfig>(x =>
                        x.Where($"Section = @Section AND Name = @Name AND [Key] = @Key")
                         .WithParameters(new { value.Section, value.Name, value.Key })))
                    .FirstOrDefault();
                if (g == null)
                {
                    g = new GlobalFileConfig()
                    {
                        Section = value.Section,
                        Name = value.Name,
                        Key = value.Key,
                        Value = value.Value
                    };
                    g.Value = value.Value;
                    await databaseService.InsertAsync(g);
                }
            }
        }
        /// <summary>
        /// Writes one log file for the latest strategy run: a header, one line per step, and a
        /// summary of totals and elapsed time.
        /// </summary>
        private void LogStrategyProcessingStepResults(List<StrategyProcessingStepResult> strategyProcessingStepResults)
        {
            try
            {
                var strategyLogFilePath = Path.Combine(
                    PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(),
                    "StrategyExecution.log");
                // The old file is deleted first, so the log holds only the run being written.
                if (System.IO.File.Exists(strategyLogFilePath))
                    System.IO.File.Delete(strategyLogFilePath);
                int totalSkusAffected = 0;
                int totalRecordWithFPChangeFromCP = 0;
                DateTime? firstStepStart = null;
                DateTime? lastStepEnd = null;
                System.IO.File.AppendAllLines(strategyLogFilePath, new List<string> { StrategyProcessingStepResult.LogHeaderText });
                foreach (var strategyProcessingStepResult in strategyProcessingStepResults)
                {
                    // Elapsed time spans the earliest start and the latest end of all steps, not
                    // the first and last in list order. Example: steps running 10:00 to 10:02 and
                    // 9:58 to 10:01 give 9:58 to 10:02, four minutes.
                    if (!firstStepStart.HasValue || strategyProcessingStepResult.ProcessingStart < firstStepStart.Value)
                        firstStepStart = strategyProcessingStepResult.ProcessingStart;
                    if (!lastStepEnd.HasValue || strategyProcessingStepResult.ProcessingEnd > lastStepEnd.Value)
                        lastStepEnd = strategyProcessingStepResult.ProcessingEnd;
                    System.IO.File.AppendAllLines(strategyLogFilePath, new List<string> { strategyProcessingStepResult.LogText });
                    totalSkusAffected += strategyProcessingStepResult.SkusAffected;
                    totalRecordWithFPChangeFromCP += strategyProcessingStepResult.RecordWithFPChangeFromCP;
                }
                // Both values are set only if there was at least one step, so an empty list writes
                // just the header and no summary.
                if (firstStepStart.HasValue && lastStepEnd.HasValue)
                {
                    var totalElapsed = (lastStepEnd.Value).Subtract(firstStepStart.Value);
                    System.IO.File.AppendAllLines(strategyLogFilePath, new List<string>
                    {
                        new string('=', 110),
                        $"Total Steps Processed:    \t{strategyProcessingStepResults.Count:N0}",
                        $"Total Skus Affected:      \t{totalSkusAffected:N0}",
                        $"Total Skus With a Change: \t{totalRecordWithFPChangeFromCP:N0}",
                        "Total Time:               \t" + totalElapsed.ToHumanReadableString()
                    });
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns true only if every name in the list is a user table in the database, compared
        /// without regard to case. An empty list returns false.
        /// </summary>
        private bool MainTablesAreValid(List<string> mainTableNamesToSearch)
        {
            if (mainTableNamesToSearch.Count == 0)
                return false;
            var tableNamesDataSet = (databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U'") ?? new List<string>()).ToList();
            foreach (var tableName in mainTableNamesToSearch)
            {
                if (!tableNamesDataSet.Contains(tableName, StringComparer.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Async form of MainTablesAreValid with the same rules: an empty list returns false, and
        /// one missing table returns false.
        /// </summary>
        private async Task<bool> MainTablesAreValidAsync(List<string> mainTableNamesToSearch)
        {
            if (mainTableNamesToSearch.Count == 0)
                return false;
            var tableNamesDataSet = (await databaseService.QueryAsync<string>("SELECT name FROM sys.tables WHERE type=N'U'") ?? new List<string>()).ToList();
            foreach (var tableName in mainTableNamesToSearch)
            {
                if (!tableNamesDataSet.Contains(tableName, StringComparer.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Drops blank entries and keeps the trimmed text before the first hyphen, so "012 - North"
        /// becomes "012". A name with no hyphen is kept whole and trimmed.
        /// </summary>
        List<string> Mi9BranchCodeList(List<string> mi9StoreManagerNameList)
        {
            return mi9StoreManagerNameList
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Split('-')[0].Trim())
                .ToList();
        }
        /// <summary>
        /// Quotes each branch code and joins them with commas, so codes 012 and 045 become '012',
        /// '045'. An empty or all-blank list gives an empty string.
        /// </summary>
        private string Mi9BranchCodeCSVString(List<string> mi9StoreManagerNameList)
        {
            return string.Join(", ", Mi9BranchCodeList(mi9StoreManagerNameList).Select(x => "'" + x + "'"));
        }
    }
}
