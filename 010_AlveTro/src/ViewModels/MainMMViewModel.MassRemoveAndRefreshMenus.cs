/*
 * Handles the main view model's menu and grid actions. These cover saving grid column layout
 * changes, opening support and documentation pages in the default browser, and loading a custom
 * group or SKU-level exceptions into the main grid. They also cover mass-clearing future prices
 * and rebuilding or refreshing data and license state. Most long-running actions run their
 * database work between ShowSplashScreen and HideSplashScreen, reporting progress through
 * SetSplashScreenState and SetSplashScreenProgress. The loaders read rows from one or more main
 * tables and replace MainTableList and MainTableListType. The mass-remove actions run one UPDATE
 * per table returned by GetMainTablesToSearchAsync and sum the affected-row counts for a message
 * box; the "Displayed" variants also apply the current selection filter and then call
 * RefreshDataAsync to reload the grid.
 */
using System.Data;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Text;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Database;
using AlveTro.DataImport.Helpers;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        #region Helper Events

        #region GridLayoutHelper

        #region MouseMove

        public void MouseMove()
        {
        }
        #endregion

        /// <summary>
        /// Turns grid layout change events into column changes and saves them in one batch. The
        /// layoutHelperWorking flag makes a call that arrives while another is still running return
        /// at once, so that change is dropped rather than queued. Any exception from building or
        /// saving is swallowed, so a failed save leaves no trace here.
        /// </summary>
        public void GridLayoutHelper(object? sender, MyEventArgs e)
        {
            // blocks another call while one is running
            if (layoutHelperWorking) return;
            // The flag is set before the try block, so the finally block clears it even when
            // SaveColumnViewChanges throws; otherwise every later layout change would be ignored.
            layoutHelperWorking = true;
            try
            {
                var columnChangeModelLst = new List<ColumnChangeModel>();
                // Only VisibleIndex and ColumnWidth changes are kept, each mapped to a
                // ColumnChangeModel by field name and value; any other LayoutChangedType falls
                // through the switch and is skipped.
                foreach (var gridChangeTypeDetails in e.GridChangeTypeDetails.AsReadOnly())
                    switch (gridChangeTypeDetails.LayoutChangedType)
                    {
                        case LayoutChangedType.VisibleIndex:
                            columnChangeModelLst.Add(ColumnChangeModel.VisibleIndex(gridChangeTypeDetails.FieldName, gridChangeTypeDetails.Value));
                            break;
                        case LayoutChangedType.ColumnWidth:
                            columnChangeModelLst.Add(ColumnChangeModel.ColumnWidth(gridChangeTypeDetails.FieldName, gridChangeTypeDetails.Value));
                            break;
                    }

                // An event that carries only unsupported change types produces an empty list, and
                // no save is attempted for it.
                if (columnChangeModelLst.Count > 0) SaveColumnViewChanges(columnChangeModelLst);
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                layoutHelperWorking = false;
            }
        }

        #endregion

        #endregion


        #region Menu - Tools

        /// <summary>
        /// Does its work synchronously and returns a completed task, so callers can await it like
        /// the other menu commands. A failure to build or open the address is logged and not
        /// rethrown.
        /// </summary>
        public Task LiveSupportAsync()
        {
            try
            {
                // The support address is passed through StoreContextUrlBuilder together with the
                // application settings, so the opened link can carry store context taken from
                // those settings.
                var url = StoreContextUrlBuilder.BuildUrl(
                    "https://www.pricing-vendor.example/Support/Live",
                    applicationSettingsService,
                    null);

                // UseShellExecute must be true for a web address to be opened by the system's
                // default handler; with it false, Process.Start would try to run the address as an
                // executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                logger.LogInformation("Live support link opened");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to open live support URL");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Fetches the booking link from the API client and opens it in the default browser. A null
        /// or empty link opens nothing, and any exception from the fetch or the launch is ignored.
        /// </summary>
        public async Task ScheduleAppointmentAsync()
        {
            try
            {
                var bookingUrl = await apiClientService.GetBookingLinkAsync();
                if (!string.IsNullOrEmpty(bookingUrl))
                    Process.Start(new ProcessStartInfo(bookingUrl)
                    {
                        UseShellExecute = true
                    });
            }
            catch (Exception)
            {
                // ignored
            }
        }
        public void OpenDocumentation()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.pricing-vendor.example/documents")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Appends path directly to the base address, which ends in a slash, so path is expected
        /// without a leading slash. A launch failure is logged as a warning together with the
        /// requested path.
        /// </summary>
        public void OpenLegalDocument(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.pricing-vendor.example/"+path)
                {
                    UseShellExecute = true
                });

            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not open legal document {Path}", path);
            }
        }


        /// <summary>
        /// Loads a saved custom group for the active strategy into the main grid. The group row is
        /// read first for its rule text, then its SKUs are joined through GroupID and read in SKU
        /// order, and the rows for those SKUs come from QueryCustomGroupRowsAsync. The whole
        /// command does nothing while DoButtonsWork is false.
        /// </summary>
        public async Task LoadCustomGroup()
        {
            if (!DoButtonsWork)
                return;
            try
            {

                // A cancelled picker and the "Create New..." entry are both treated as no
                // selection, so the command returns before any state is touched.
                var customGroupName = GetCustomGroupName(false, true);
                if (string.IsNullOrEmpty(customGroupName) ||
                    customGroupName.Equals("CustomGroupNameSelectedCancelled", StringComparison.OrdinalIgnoreCase) ||
                    customGroupName.Equals("Create New...", StringComparison.OrdinalIgnoreCase))
                    return;

                // Selections are cleared only after a real group name is chosen, so cancelling the
                // picker keeps the user's current selection.
                ResetAllSelectionControls();
                ShowSplashScreen();
                SetSplashScreenState($"Loading Custom Group: {customGroupName}...");

                List<mainTable> mainTableList = [];

                var customGroup = await databaseService.QueryFirstOrDefaultAsync<CustomGroup>(
                        $"SELECT * FROM [CustomGroups] " +
                        $"WHERE GroupName = @GroupName AND StrategyName=@StrategyName",
                        new { GroupName = customGroupName, StrategyName = ActiveStrategy });
                if (customGroup is null)
                {
                    // The splash is hidden before the message box so the message is not covered by
                    // it; the finally block still runs after this return.
                    HideSplashScreen();
                    MessageBoxService?.ShowMessage($"Custom Group '{customGroupName}' was not found for strategy '{ActiveStrategy}'.", "Load Custom Group", MessageButton.OK, MessageIcon.Exclamation);
                    return;
                }

                // Query Custom Group SKUs from Business.CustomGroupSkus
                var customGroupSkus = (await databaseService.QueryAsync<CustomGroupSku>(
                    $"SELECT CustomGroupSkus.* " +
                    $"FROM [CustomGroups] " +
                    $"INNER JOIN CustomGroupSkus ON CustomGroupSkus.GroupID = CustomGroups.GroupID " +
                    $"WHERE CustomGroups.GroupName = @GroupName AND CustomGroups.StrategyName=@StrategyName " +
                    $"ORDER BY SKU",
                    new { GroupName = customGroupName, StrategyName = ActiveStrategy }))?.ToList() ?? [];

                if (customGroupSkus.Count == 0)
                {
                    HideSplashScreen();
                    MessageBoxService?.ShowMessage($"Custom Group '{customGroupName}' has no SKUs.", "Load Custom Group", MessageButton.OK, MessageIcon.Information);
                    return;
                }

                SetSplashScreenState($"Loading {customGroupSkus.Count} SKUs from {customGroupName}...");
                var allSkus = customGroupSkus.Select(s => s.Sku).ToList();
                // A null rule text is passed as an empty string; the SKU list decides which rows
                // come back.
                mainTableList = await QueryCustomGroupRowsAsync(customGroup.RuleText ?? string.Empty, allSkus);


                MainTableListType = MainTableListTypeEnum.CustomGroups;

                // Keeps the group name, rule text and SKU list so later code can tell which custom
                // group is on screen.
                _loadedCustomGroup = new LoadedCustomGroupState(
                    customGroupName,
                    customGroup.RuleText ?? string.Empty,
                    allSkus);

                MainTableList = GenerateMainTableViewModelsFrommainTableList(mainTableList);
                StoreChangeSummaries = [];

                // The future price panel is loaded from the group's rule text only when the panel
                // exists and the text is non-empty, so an empty rule leaves the panel's current
                // settings in place.
                if (FuturePricePanel is not null && !string.IsNullOrEmpty(customGroup.RuleText))
                {
                    FuturePricePanel.LoadFuturePriceSettingsFromString(customGroup.RuleText);
                }

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading Custom Group");
                MessageBoxService?.ShowMessage($"Error loading Custom Group: {ex.Message}", "Load Custom Group", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                HideSplashScreen();
                // Besides the direct hide, a Hide progress action is also sent through the
                // dispatcher at Normal priority so the UI thread closes the splash as well.
                ExecuteOnDispatcher(() => HideSplashOnUi(new ProgressActionEventArgs(nameof(MainMMViewModel), ProgressAction.Hide)), DispatcherPriority.Normal);
            }

            // Reached after success or a caught error, but not after the early returns inside the
            // try block, which leave the method once the finally block has run.
            RaisePropertyChanged(nameof(RecordCountText));
        }

        /// <summary>
        /// Loads every SKU-level exception of the active strategy into the main grid. The strategy
        /// is read once so that all queries use the same value. Exceptions are grouped by rule
        /// text, and each rule text's SKUs are looked up only in the main tables its store filter
        /// names. Rows found across all rule texts and tables are combined into one list.
        /// </summary>
        public async Task LoadSkuExceptions()
        {
            var strategy = ActiveStrategy;
            if (string.IsNullOrEmpty(strategy))
            {
                MessageBoxService?.ShowMessage("No active strategy is selected.", "Load SKU Level Exceptions", MessageButton.OK, MessageIcon.Exclamation);
                return;
            }

            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Loading SKU Level Exceptions...");

                var skuDetails = new List<mainTable>();
                // An empty filter dictionary asks for the full set of main tables; it is the
                // fallback for rule texts that do not name a single store or group filter.
                var allMainTablesToSearch =
                    await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
                // GROUP BY RuleText yields each distinct rule text once, so exceptions sharing a
                // rule are handled in one pass.
                var exceptionRuleTexts = (await databaseService.QueryAsync<string>(
                        "SELECT RuleText FROM SkuExceptions WHERE StrategyName = @StrategyName GROUP BY RuleText",
                        new { StrategyName = strategy }))?.ToList() ?? [];

                if (exceptionRuleTexts.Count == 0)
                {
                    HideSplashScreen();
                    MessageBoxService?.ShowMessage($"There are no SKU Level Exceptions in strategy '{strategy}'.", "Load SKU Level Exceptions", MessageButton.OK, MessageIcon.Information);
                    return;
                }

                foreach (var ruleText in exceptionRuleTexts)
                {
                    var skuExceptionsList = await databaseService.QueryAsync<SkuLevelException>(
                        "SELECT * FROM SkuExceptions WHERE StrategyName=@StrategyName and RuleText = @RuleText ORDER BY SKU",
                        new { StrategyName = strategy, RuleText = ruleText });
                    var skuExceptionsSkuList = skuExceptionsList?.ToList() ?? [];

                    // The rule text is parsed into a filter dictionary keyed by filter name, whose
                    // values are the store or group identifiers.
                    var skuExceptionsFilters = GetStoreNumbersSearchDictionary(ruleText);
                    List<string> skuLevelExceptionMainTablesToSearch;
                    // Only a rule with exactly one filter narrows the tables. For example, a
                    // StoreGroup filter with values 3 and 7 gives StoreGroup_3_mainTable and
                    // StoreGroup_7_mainTable, while a StoreNumber filter uses the point-of-sale
                    // system type name as the prefix. Any other single key, or two or more
                    // filters, falls back to all main tables.
                    if (skuExceptionsFilters.Count == 1)
                    {
                        if (skuExceptionsFilters.First().Key.Equals("StoreGroup", StringComparison.OrdinalIgnoreCase))
                            skuLevelExceptionMainTablesToSearch = skuExceptionsFilters.First().Value
                                .Select(x => "StoreGroup_" + x + "_mainTable").ToList();
                        else if (skuExceptionsFilters.First().Key.Equals("StoreNumber", StringComparison.OrdinalIgnoreCase))
                            skuLevelExceptionMainTablesToSearch = skuExceptionsFilters.First().Value
                                .Select(x => applicationSettingsService.PointOfSaleSystemTypeName + "_" + x + "_mainTable").ToList();
                        else
                            skuLevelExceptionMainTablesToSearch = allMainTablesToSearch;
                    }
                    else
                    {
                        skuLevelExceptionMainTablesToSearch = allMainTablesToSearch;
                    }


                    var allSkus = skuExceptionsSkuList.Select(s => s.Sku).ToList();

                    // SKUs are sent in IN lists of at most 100. For example, 250 SKUs give three
                    // batches, of 100, 100 and 50, and each batch is queried against every
                    // selected table.
                    const int batchSize = 100;
                    for (int i = 0; i < allSkus.Count; i += batchSize)
                    {
                        var skuChunk = allSkus.Skip(i).Take(batchSize).ToList();
                        // Each SKU is wrapped in single quotes with any embedded quote doubled, so
                        // O'Brien is written as 'O''Brien' inside the IN list.
                        var skuList = string.Join(",", skuChunk.Select(sku => $"'{sku?.Replace("'", "''")}'"));

                        foreach (var tableName in skuLevelExceptionMainTablesToSearch)
                        {
                            // select stores matching the SKU exception
                            var batchSql = $"SELECT * FROM [{tableName}] WHERE SKU IN ({skuList})";
                            // A null query result is replaced by an empty list, so AddRange always
                            // gets a sequence; every returned row is kept, one per table that
                            // matched.
                            var profile = await databaseService.QueryAsync<mainTable>(batchSql) ??
                                          new List<mainTable>();
                            skuDetails.AddRange(profile);
                        }
                    }
                }

                // The list type is set before MainTableList is replaced, just as LoadCustomGroup
                // does.
                MainTableListType = MainTableListTypeEnum.SkuLevelExceptions;

                MainTableList = GenerateMainTableViewModelsFrommainTableList(skuDetails);
                StoreChangeSummaries = [];

            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading SKU Level Exceptions");
                MessageBoxService?.ShowMessage($"Error loading SKU Level Exceptions: {ex.Message}", "Load SKU Exceptions", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                HideSplashScreen();
                ExecuteOnDispatcher(() => HideSplashOnUi(new ProgressActionEventArgs(nameof(MainMMViewModel), ProgressAction.Hide)), DispatcherPriority.Normal);
            }

            RaisePropertyChanged(nameof(RecordCountText));
        }

        #endregion

        #region Menu - Mass Remove

        /// <summary>
        /// Sets FuturePrice to 0 wherever it matches CurrentPrice to two decimals, in every table
        /// returned for the filters. No selection filter is added to the SQL, so every matching row
        /// in each table is changed.
        /// </summary>
        public async Task RemoveCPEqualsFPAll()
        {
            // The selection controls are reset before the filters are read, so the table list
            // comes from the state after the reset.
            ResetAllSelectionControls();
            // Get all the main table Names: either the allMainTablesList or one for each selected store/store group
            var result = 0;
            var currentSelectionFiltersDictionary = GetFiltersDictionary();
            var tablesToSearch = await databaseService.GetMainTablesToSearchAsync(currentSelectionFiltersDictionary);

            ShowSplashScreen();

            foreach (string name in tablesToSearch)
            {
                string displayMainTableName;
                // Builds the splash label from the table name. For example, StoreGroup_5_mainTable
                // splits into StoreGroup, 5 and mainTable and is shown as "Group 5"; any other
                // prefixed name is shown as "Store" plus its second part; a name with no
                // underscore is shown as "mainTable".
                if (name.Contains('_'))
                    if (name.Split('_', StringSplitOptions.None)[0] == "StoreGroup")
                        displayMainTableName = "Group " + name.Split('_', StringSplitOptions.None)[1];
                    else
                        displayMainTableName = "Store " + name.Split('_', StringSplitOptions.None)[1];
                else
                    displayMainTableName = "mainTable";

                // The position is found with IndexOf on each pass, so the third of five tables
                // shows "[3 of 5]" and progress 3 of 5.
                SetSplashScreenState(
                    $"Removing Price Decreases from {displayMainTableName}.  [{tablesToSearch.IndexOf(name) + 1} of {tablesToSearch.Count()}]");
                SetSplashScreenProgress(tablesToSearch.IndexOf(name) + 1, tablesToSearch.Count());

                var sb = new StringBuilder();


                // Both prices are treated as 0 when NULL and rounded to cents, so 4.996 and 5.001
                // both become 5.00 and match. Rows whose FuturePrice is already 0 or NULL are left
                // out, so the summed count only includes rows that actually changed.
                sb.Append($"UPDATE [{name}] SET FuturePrice = 0 " +
                          $"WHERE (ROUND(ISNULL(FuturePrice,0),2) = ROUND(ISNULL(CurrentPrice,0),2)) AND (ISNULL(FuturePrice, 0) <> 0)");

                var tResult = await databaseService.ExecuteAsync(sb.ToString());
                result += tResult;
            }

            ResetAllSelectionControls();
            HideSplashScreen();
            MessageBoxService.ShowMessage($"Removed {result} Prices where Future Price = Current Price!", "Remove ALL FP=CP", MessageButton.OK, MessageIcon.Information);
        }

        /// <summary>
        /// Same clearing as RemoveCPEqualsFPAll, but limited to the rows the current selection
        /// filter displays. The filter dictionary is adjusted for each table, and the grid is
        /// reloaded at the end.
        /// </summary>
        public async Task RemoveCPEqualsFPDisplayed()
        {
            // Get all the main table Names: either the allMainTablesList or one for each selected store/store group
            var result = 0;
            var CurrentSelectionFiltersDictionary = GetFiltersDictionary();
            var tablesToSearch = await databaseService.GetMainTablesToSearchAsync(CurrentSelectionFiltersDictionary);

            ShowSplashScreen();

            foreach (var mainTableName in tablesToSearch)
            {
                var (displayMainTableName, storeNumber) = DescribeMainTable(mainTableName);

                SetSplashScreenState(
                    $"Removing Price Decreases from {displayMainTableName}.  [{tablesToSearch.IndexOf(mainTableName) + 1} of {tablesToSearch.Count}]");
                SetSplashScreenProgress(tablesToSearch.IndexOf(mainTableName) + 1, tablesToSearch.Count());

                _ = await GetMainTableNamesAsync(storeNumber, false);

                // Adjust dictionary for single store/group table
                if (!SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                {
                    // Both store keys are removed before one is added back, so Dictionary.Add
                    // never meets a duplicate key. The same dictionary is reused across iterations
                    // and is rewritten for each table.
                    CurrentSelectionFiltersDictionary.Remove("StoreNumber");
                    CurrentSelectionFiltersDictionary.Remove("StoreGroup");
                    // With store grouping on, the table's identifier is filtered as a StoreGroup;
                    // otherwise it is filtered as a StoreNumber.
                    if (UseStoreGrouping)
                        CurrentSelectionFiltersDictionary.Add("StoreGroup",
                            new List<string>(1) { storeNumber });
                    else
                        CurrentSelectionFiltersDictionary.Add("StoreNumber",
                            new List<string>(1) { storeNumber });
                }

                // An empty filter means no AND clause is appended, and the UPDATE then covers
                // every matching row of the table.
                var sqlFilter = selectionService.WhereMainTableSQL(CurrentSelectionFiltersDictionary, "");
                var sb = new StringBuilder();

                sb.Append($"UPDATE [{mainTableName}] SET FuturePrice = 0 ");
                // AND binds tighter than OR, so this reads "FuturePrice IS NULL OR (equal AND
                // non-zero)". The whole condition is wrapped, so the filter added after it joins
                // both branches and only rows in the displayed selection are set to 0.
                sb.Append($"WHERE (FuturePrice IS NULL OR (ROUND(ISNULL(FuturePrice,0), 2) = ROUND(ISNULL(CurrentPrice,0), 2)) AND (ISNULL(FuturePrice,0) <> 0)) ");
                if (!string.IsNullOrEmpty(sqlFilter)) sb.Append($"AND {sqlFilter}");

                var tResult = await databaseService.ExecuteAsync(sb.ToString());
                result += tResult;
            }

            // Reloads the grid through ApplyFiltersAsync so the displayed rows show the cleared
            // prices before the count is reported.
            await RefreshDataAsync();
            MessageBoxService.ShowMessage($"Removed {result} Prices where Future Price = Current Price!", "Remove Displayed FP=CP", MessageButton.OK, MessageIcon.Information);
        }

        /// <summary>
        /// Sets FuturePrice to 0 wherever it is below CurrentPrice, in every table returned for the
        /// filters, without any selection filter in the SQL.
        /// </summary>
        public async Task RemoveDecreasesAll()
        {
            ResetAllSelectionControls();
            // Get all the main table Names: either the allMainTablesList or one for each selected store/store group
            var result = 0;
            var currentSelectionFiltersDictionary = GetFiltersDictionary();
            var tablesToSearch = await databaseService.GetMainTablesToSearchAsync(currentSelectionFiltersDictionary);

            ShowSplashScreen();

            foreach (string name in tablesToSearch)
            {
                string displayMainTableName;
                if (name.Contains('_'))
                    if (name.Split('_', StringSplitOptions.None)[0] == "StoreGroup")
                        displayMainTableName = "Group " + name.Split('_', StringSplitOptions.None)[1];
                    else
                        displayMainTableName = "Store " + name.Split('_', StringSplitOptions.None)[1];
                else
                    displayMainTableName = "mainTable";

                SetSplashScreenState(
                    $"Removing Price Decreases from {displayMainTableName}.  [{tablesToSearch.IndexOf(name) + 1} of {tablesToSearch.Count()}]");
                SetSplashScreenProgress(tablesToSearch.IndexOf(name) + 1, tablesToSearch.Count());

                var sb = new StringBuilder();


                // For example, a FuturePrice of 4.50 with a CurrentPrice of 5.00 is cleared, while
                // a FuturePrice of 0 is skipped. Under SQL comparison rules a NULL FuturePrice
                // makes the condition unknown, so NULL rows are not updated either.
                sb.Append($"UPDATE [{name}] SET FuturePrice = 0 " +
                          $"WHERE FuturePrice < CurrentPrice AND FuturePrice <> 0");

                var tResult = await databaseService.ExecuteAsync(sb.ToString());
                result += tResult;
            }

            ResetAllSelectionControls();
            HideSplashScreen();
            MessageBoxService.ShowMessage($"Removed {result} Price Decreases!", "Remove Price Decreases", MessageButton.OK, MessageIcon.Information);
        }

        /// <summary>
        /// Clears price decreases only in the rows the current selection displays, using the same
        /// per-table filter adjustment as RemoveCPEqualsFPDisplayed, then reloads the grid.
        /// </summary>
        public async Task RemoveDecreasesDisplayed()
        {
            // Get all the main table Names: either the allMainTablesList or one for each selected store/store group
            var result = 0;
            var CurrentSelectionFiltersDictionary = GetFiltersDictionary();
            var tablesToSearch = await databaseService.GetMainTablesToSearchAsync(CurrentSelectionFiltersDictionary);

            ShowSplashScreen();

            foreach (string mainTableName in tablesToSearch)
            {
                var (displayMainTableName, storeNumber) = DescribeMainTable(mainTableName);

                SetSplashScreenState(
                    $"Removing Price Decreases from {displayMainTableName}.  [{tablesToSearch.IndexOf(mainTableName) + 1} of {tablesToSearch.Count}]");
                SetSplashScreenProgress(tablesToSearch.IndexOf(mainTableName) + 1, tablesToSearch.Count());

                _ = await GetMainTableNamesAsync(storeNumber, false);

                // Adjust dictionary for single store/group table
                if (!SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                {
                    // The single store key is replaced for each table so the filter selects that
                    // table's identifier; removal first keeps Add from throwing on a key left by
                    // the previous iteration.
                    CurrentSelectionFiltersDictionary.Remove("StoreNumber");
                    CurrentSelectionFiltersDictionary.Remove("StoreGroup");
                    if (UseStoreGrouping)
                        CurrentSelectionFiltersDictionary.Add("StoreGroup",
                            new List<string>(1) { storeNumber });
                    else
                        CurrentSelectionFiltersDictionary.Add("StoreNumber",
                            new List<string>(1) { storeNumber });
                }

                var sqlFilter = selectionService.WhereMainTableSQL(CurrentSelectionFiltersDictionary, "");
                var sb = new StringBuilder();

                sb.Append($"UPDATE [{mainTableName}] SET FuturePrice = 0 ");
                // The trailing space lets the optional AND clause join the condition without
                // running into it.
                sb.Append($"WHERE FuturePrice < CurrentPrice AND FuturePrice <> 0 ");
                if (!string.IsNullOrEmpty(sqlFilter)) sb.Append($"AND {sqlFilter}");


                var tResult = await databaseService.ExecuteAsync(sb.ToString());
                result += tResult;
            }

            // The grid is reloaded before the message so the reported count and the visible rows
            // agree.
            await RefreshDataAsync();
            MessageBoxService.ShowMessage($"Removed {result} Price Decreases from Displayed Skus!", "Remove Price Decreases", MessageButton.OK, MessageIcon.Information);
        }

        #endregion


        #region Menu - Data

        /// <summary>
        /// Clears all selections and resets future prices to 0 behind the splash screen. Any
        /// exception is swallowed, and the splash is hidden after the catch block, so it closes
        /// whether or not the reset succeeded.
        /// </summary>
        public async Task ResetAllDataAsync()
        {
            ShowSplashScreen();
            try
            {
                await Task.Delay(0);
                SetSplashScreenState("Clearing Selections");
                // Only this first step of ten is reported here.
                SetSplashScreenProgress(1, 10);
                ResetAllSelectionControls();

                // reset the Future Price to 0
                await ResetFuturePriceToZeroAsync(true);
            }
            catch (Exception)
            {
                // ignored
            }

            HideSplashScreen();
        }

        #endregion

        #region Menu - Reset

        /// <summary>
        /// Declared async void, so a caller cannot await it; exceptions from the column reload are
        /// caught and logged here instead of escaping.
        /// </summary>
        public async void ResetColumnsAsync(string mode)
        {
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Resetting Columns");
                await LoadColumnUsingViewManagerAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error resetting columns");
                // This method hides the splash only on failure; on success the splash stays as
                // LoadColumnUsingViewManagerAsync leaves it.
                HideSplashScreen();
            }
        }
        public async Task ResetVendorData()
        {
            await VendorResetExecute(true);
        }

        #endregion

        #region Refresh

        /// <summary>
        /// Rebuilding is offered only after the initial load has completed and only when the
        /// point-of-sale system type is not FuturePricesOnly.
        /// </summary>
        public virtual bool CanRebuildData => initialLoadCompleted
            && applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.FuturePricesOnly;

        public async Task RebuildData()
        {
            await RebuildAllData();
        }

        /// <summary>
        ///     Rebuilds the Group tables and runs the post-update processing steps.
        /// </summary>
        public async Task RebuildGroups()
        {
            // A fresh cancellation token source is created before any step runs, so the steps
            // below start with a token that has not been cancelled.
            RenewCancellationTokenSource();
            
            // When the configured store uses a point-of-sale main table, the build step is added
            // before the copy-from-table step, and both are in place before the post-populate
            // processing runs.
            if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
            {
                // run Build POS MainTable step
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.BuildPOSMainTable));

                // run Filter CopyFrom Table required step
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.CopyFromTableRequired));
            }
            await ProcessStepsAfterPopulateMainDataset();
            BringWindowToFront();
        }

        #endregion

        #region Rebuild SelectionLists Tables

        /// <summary>
        /// Rebuilds all selection boxes by truncating the SelectionLists table and rebuilding sequentially.
        /// </summary>
        public async Task RebuildSelectionListsAsync()
        {
            logger.LogInformation("RebuildSelectionListsAsync: START - Truncating SelectionLists table and rebuilding all selection boxes");
            Stopwatch sw = Stopwatch.StartNew();

            // Truncate the entire SelectionLists table
            await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
            logger.LogInformation("RebuildSelectionListsAsync: SelectionLists table truncated successfully");

            // Runs after the truncate finishes, so every selection box is rebuilt from an empty
            // SelectionLists table.
            await BuildSelectionBoxesAsync();

            sw.Stop();
            // The IsEnabled check skips building the log entry when information logging is off.
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("RebuildSelectionListsAsync: COMPLETE - Total elapsed: {ElapsedMs}ms",
                    sw.ElapsedMilliseconds);
        }

        #endregion

        #region Refresh Data

        /// <summary>
        /// The splash is shown through DispatcherService.Invoke so it is created on the UI thread,
        /// which lets the mass-remove commands call this method after their database work;
        /// ApplyFiltersAsync then reloads the grid.
        /// </summary>
        public async Task RefreshDataAsync()
        {
            DispatcherService.Invoke(() =>
            {
                ShowSplashScreen();
            });
            await ApplyFiltersAsync();
            HideSplashScreen();
        }
        #endregion

        #region License Management

        /// <summary>
        /// Opens store configuration window to re-validate license after initial expiration.
        /// Called when user clicks "Reconfigure" button on license expired alert.
        /// </summary>
        public async Task RefreshLicense()
        {
            try
            {
                logger.LogInformation("License expired - opening store configuration window");

                // Open store configuration window
                var result = await DI.Get<ILicenseValidationService>().ShowLicenseConfigurationWindowAsync();

                // There are three outcomes: success clears the expired state and reinitializes,
                // BackToDatabaseSelection opens the database manager, and anything else leaves the
                // license expired.
                if (result.Success)
                {
                    // Clear expired state
                    LicenseExpired = false;
                    // Turning DoButtonsWork back on lets gated commands such as LoadCustomGroup
                    // run again.
                    DoButtonsWork = true;

                    if (logger.IsEnabled(LogLevel.Information))
                        logger.LogInformation("License re-validated successfully for store {StoreNumber}", result.StoreNumber);

                    // Reinitialize for the new/validated license
                    ShowSplashScreen();
                    SetSplashScreenState("Reinitializing application...");

                    // Reinitialization runs while the splash is shown; the catch block also hides
                    // the splash if this throws.
                    await ReinitializeForDatabaseChangeAsync();

                    HideSplashScreen();
                }
                else if (result.BackToDatabaseSelection)
                {
                    // User clicked "Back to Database Selection" - show database manager
                    logger.LogInformation("User requested database selection from license expired screen");
                    await ManageDatabaseConnectionsAsync();
                }
                else
                {
                    logger.LogInformation("User cancelled license configuration - license remains expired");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the expired state stays as it was unless
                // the success branch already cleared it.
                logger.LogError(ex, "Error during license refresh");
                HideSplashScreen();
            }
        }

        #endregion
    }
}
