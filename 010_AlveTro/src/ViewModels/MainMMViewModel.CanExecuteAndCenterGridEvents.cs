/*
 * Turns loaded records into grid view models, runs Mi9 bulk and per-row SQL actions, decides which
 * commands are enabled, and handles the center grid's editor, sort, cell-change and click events.
 * The grid control reference is captured from the Loaded or EndSorting event and is later used to
 * redraw single rows after database writes. Bulk actions reload the whole grid through
 * RefreshDataAsync. Single-row changes patch the focused view model in place and refresh only that
 * row. Most Can* checks read vendor or point-of-sale types from applicationSettingsService, and
 * the rest read the loaded list or current selection.
 */
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Xpf.Grid;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Wraps each mainTable record in a MainTableViewModel, keeping list order. For the Mi9
        /// point of sale it also attaches a Static1 view model, but only when some grid column's
        /// field name starts with "Static". Filling a preallocated array and handing it to the
        /// collection constructor adds the items without raising a change notification per item.
        /// </summary>
        private ObservableCollection<MainTableViewModel> GenerateMainTableViewModelsFrommainTableList(List<mainTable> newList)
        {
            var sw = Stopwatch.StartNew();

            var count = newList.Count;

            // Only large lists update the splash text. For example, 25,000 records shows "Building
            // display list... 25,000 records", while exactly 10,000 shows nothing.
            if (count > 10_000)
            {
                SetSplashScreenState($"Building display list... {count:N0} records");
            }

            var viewModels = new MainTableViewModel[count];

            for (int i = 0; i < count; i++)
            {
                viewModels[i] = MainTableViewModel.Create(newList[i]);
            }

            var dataTable = new ObservableCollection<MainTableViewModel>(viewModels);

            // Get dynamic Static column viewmodel
            if (MainTableColumns.Any(s => s.FieldName.StartsWith("Static")))
            {
                // The handler passed in is StaticViewModelActionHandlerAsync, so actions raised by
                // each Mi9 view model come back to this class to run SQL or raise property
                // changes.
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
                {
                    foreach (var _viewModel in dataTable)
                    {
                        _viewModel.Static1ViewModel = new Mi9MainRetailtemViewModel(_viewModel, StaticViewModelActionHandlerAsync);
                    }
                }
            }

            // The logged time covers both view model creation and the Static wiring.
            sw.Stop();
            logger.LogInformation("Generated {Count:N0} MainTableViewModels in {Elapsed}ms", count, sw.ElapsedMilliseconds);

            return dataTable;
        }

        /// <summary>
        /// Sort parameters only set the Static1 column's sort order, which MainGridCustomColumnSort
        /// resolves by comparing Mi9 future prices. Any other parameter is treated as a bulk action
        /// and runs only when the point of sale is Mi9.
        /// </summary>
        public async Task Static1ContextMenuClicked(String commandParameter)
        {
            // Handle sorting actions
            if (commandParameter == nameof(ContextMenuCommandParameter.SortAscending) ||
                commandParameter == nameof(ContextMenuCommandParameter.SortDescending) ||
                commandParameter == nameof(ContextMenuCommandParameter.ClearSort))
            {
                var static1Column = MainTableColumns?.FirstOrDefault(c => c.FieldName == "Static1ViewModel");
                // If the grid has no Static1ViewModel column, a sort request does nothing.
                if (static1Column == null) return;

                var column = static1Column;
                column.SortOrder = commandParameter switch
                {
                    nameof(ContextMenuCommandParameter.SortAscending) => ColumnSortOrder.Ascending,
                    nameof(ContextMenuCommandParameter.SortDescending) => ColumnSortOrder.Descending,
                    _ => ColumnSortOrder.None
                };
                // Returning here keeps sort requests out of the bulk-action branch below.
                return;
            }

            // Handle bulk actions for mi9
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
            {
                ShowSplashScreen();

                // Changing Mi9 Records due for change
                var splashCascadingMessage = commandParameter switch
                {
                    nameof(ContextMenuCommandParameter.AcceptAll) => "Accepting All",
                    nameof(ContextMenuCommandParameter.IgnoreAll) => "Ignoring All",
                    nameof(ContextMenuCommandParameter.BlockAll) => "Blocking All",
                    nameof(ContextMenuCommandParameter.UnBlockAll) => "Unblocking All",
                    _ => string.Empty
                };

                // An unrecognised parameter maps to an empty string, so the splash then reads "
                // Mi9 Records".
                SetSplashScreenState(splashCascadingMessage + " Mi9 Records");

                // total is the number of loaded grid rows, while current advances once per table
                // returned below.
                int total = MainTableList?.Count ?? 0;
                int current = 0;

                // The same filter dictionary drives both the WHERE clause and the table list, so
                // each UPDATE targets only rows matching the current selection in each table
                // searched.
                var _filters = GetFiltersDictionary();

                string _whereSQL = selectionService.WhereMainTableSQL(_filters, "");

                var _tablesToUpdate = await databaseService.GetMainTablesToSearchAsync(_filters);

                foreach (var _tableName in _tablesToUpdate)
                {
                    ++current;
                    SetSplashScreenProgress(current, total);

                    string sql = string.Empty;

                    switch (commandParameter)
                    {
                        // AcceptAll clears UserM and takes FuturePrice from MemberRetail, using 0
                        // when MemberRetail is null.
                        case nameof(ContextMenuCommandParameter.AcceptAll):
                            sql = $@"
UPDATE [{_tableName}] 
SET UserM = NULL,
    FuturePrice = ISNULL(MemberRetail,0)
WHERE {_whereSQL}";
                            break;

                        // IgnoreAll marks UserM '1', moves FuturePrice into MemberRetail and
                        // zeroes FuturePrice. In a SQL Server UPDATE every right-hand side reads
                        // the pre-update row, so MemberRetail gets the old FuturePrice even though
                        // FuturePrice is set to 0 in the same statement.
                        case nameof(ContextMenuCommandParameter.IgnoreAll):
                            sql = $@"
UPDATE [{_tableName}] 
SET UserM = '1',
    MemberRetail = FuturePrice,
    FuturePrice = 0
WHERE {_whereSQL}";
                            break;

                        // BlockAll flags User5 'Y' and performs the same move of FuturePrice into
                        // MemberRetail, but clears UserM instead of marking it.
                        case nameof(ContextMenuCommandParameter.BlockAll):
                            sql = $@"
UPDATE [{_tableName}] 
SET User5 = 'Y',
    UserM = NULL,
    MemberRetail = FuturePrice,
    FuturePrice = 0
WHERE {_whereSQL}";

                            break;

                        // UnBlockAll flags User5 'N', clears UserM and copies MemberRetail back
                        // into FuturePrice, reversing the move made by BlockAll and IgnoreAll.
                        case nameof(ContextMenuCommandParameter.UnBlockAll):
                            sql = $@"
UPDATE [{_tableName}] 
SET User5 = 'N',
    UserM = NULL,
    FuturePrice = ISNULL(MemberRetail,0)
WHERE {_whereSQL}";
                            break;

                        default:
                            break;
                    }

                    await databaseService.ExecuteAsync(sql);
                }

                // Bound properties are raised and the splash is hidden before RefreshDataAsync
                // reloads the rows, so the grid shows the updated values.
                RaisePropertiesChanged();

                HideSplashScreen();

                await RefreshDataAsync();

            }

        }

        public virtual bool FuturePriceIsEditable { get; set; }

        /// <summary>
        /// Callback handed to each Mi9 view model. An ExecuteSQLScript action runs its SQL with its
        /// own parameters, transaction, timeout and command type, then recalculates margin and
        /// variance figures for the focused row. A RaisePropertyChanged action forwards its
        /// property name to this view model. Any other value is ignored.
        /// </summary>
        private async Task StaticViewModelActionHandlerAsync(Object value)
        {
            if (value is StaticViewModelAction_ExecuteSQLScript)
            {
                var _action = value as StaticViewModelAction_ExecuteSQLScript;
                await databaseService.ExecuteAsync(_action.Sql,
                                            _action.Param,
                                            _action.Transaction,
                                            _action.CommandTimeout,
                                            _action.CommandType);

                // The recalculated values are written to FocusedRow, not to a row carried by the
                // action.
                var _viewModel = FocusedRow;

                if (_viewModel != null)
                {
                    var _sku = _viewModel.SKU;
                    var _storeGroup = _viewModel.StoreGroup;

                    // The pricing table is chosen by store group. For example, StoreGroup "5"
                    // gives "StoreGroup_5_mainTable".
                    var _currentSKUPricingTable = "StoreGroup_" + _storeGroup + "_mainTable";

                    // CalculatedMarginAndVarianceDetail.SqlQuery builds the query for that table,
                    // and the SKU is passed as a parameter with a 600 command timeout.
                    var cpfp = await databaseService.QueryFirstOrDefaultAsync<CalculatedMarginAndVarianceDetail>(CalculatedMarginAndVarianceDetail.SqlQuery(_currentSKUPricingTable),
                    new { SKU = _sku },
                    commandTimeout: 600);

                    // When no row comes back, the view model keeps its previous figures and the
                    // grid row is not redrawn.
                    if (cpfp != null)
                    {
                        _viewModel.CMargin = cpfp.CMargin;
                        _viewModel.FMargin = cpfp.FMargin;
                        _viewModel.Impact = cpfp.Impact;
                        _viewModel.CPFPDif = cpfp.CPFPDif;
                        _viewModel.CPFPVar = cpfp.CPFPVar;
                        _viewModel.C1FPVar = cpfp.C1FPVar;
                        _viewModel.C2FPVar = cpfp.C2FPVar;
                        _viewModel.C3FPVar = cpfp.C3FPVar;
                        _viewModel.C4FPVar = cpfp.C4FPVar;
                        _viewModel.C5FPVar = cpfp.C5FPVar;
                        _viewModel.FPL1Var = cpfp.FPL1Var;
                        _viewModel.FPL2Var = cpfp.FPL2Var;

                        // Only the focused row is redrawn. This needs a captured grid whose view
                        // is a TableView and a focused row handle of zero or more; negative
                        // handles are skipped.
                        if (CenterGridControl?.View is TableView view &&
                            this.MainGridFocusedRowHandle >= 0)
                        {
                            view.DataControl.RefreshRow(this.MainGridFocusedRowHandle);
                        }
                    }
                }
            }
            else if (value is StaticViewModelAction_RaisePropertyChanged)
            {
                var _action = value as StaticViewModelAction_RaisePropertyChanged;
                RaisePropertyChanged(_action.PropertyName);
            }

        }

        public void CenterGridFocusedRowChanged(FocusedRowChangedEventArgs args)
        {

        }

        /// <summary>
        /// Returns early, leaving the group panel hidden, until both load flags are set. After
        /// that, an error in the reload is logged, and the remaining steps still run: refresh is
        /// re-enabled, the pill is updated and the splash is hidden.
        /// </summary>
        public async Task ApplyFiltersAsync()
        {
            // Loading the Grid with the filters applied
            ShowGroupPanel = false;

            if (!loadSequenceCompleted || !initialLoadCompleted)
            {
                return;
            }

            try
            {
                var CurrentSelectionFilters = GetFiltersDictionary();

                // A positive DRAVEZAMailboxBatchIdLoaded is reset to 0 before the filtered reload.
                if (DRAVEZAMailboxBatchIdLoaded > 0)
                {
                    DRAVEZAMailboxBatchIdLoaded = 0;
                }

                // The audit future-price steps table is prepared before the filter list is
                // applied.
                await InitializeAuditFuturePriceStepsTableAsync();
                await ApplyFilterListAsync(CurrentSelectionFilters);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }

            // Enable the refresh button
            RefreshEnabled = true;

            // Update the filter pill visibility
            NoPricingRuleFilterPillVisible = IsNoPricingRuleFilterOn();

            // Special filters use existing query on main table so no need to reload the grid
            if (applySpecialFiltersType == ApplySpecialFiltersListType.NotSet)
            {
                await BuildSummaryAsync(true);
            }

            HideSplashScreen();
        }

        /// <summary>
        /// Loads every row with a positive FuturePrice from the temporary main data table into the
        /// grid, without re-running the selection filters. Out-of-memory failures trim the list and
        /// warn the user. The finally block always reapplies the sort sequence, raises
        /// RecordCountText and re-enables refresh, even after an error.
        /// </summary>
        public async Task ApplySpecialFilterListAsync()
        {
            // Loading the Grid with the Special filters applied
            try
            {
                var newList = new List<mainTable>();

                ShowSplashScreen();
                SetSplashScreenState("Loading Data...");
                SetSplashScreenProgress(0, 10);

                // tempMainDataTable is interpolated directly into the query, so it must hold a
                // table name.
                var _selectionFilterSQLScript = $@"SELECT * FROM {tempMainDataTable} WHERE FuturePrice > 0;";

                bool showedCapacityMessage = false;

                IList<mainTable> matchingSkus = new List<mainTable>();
                bool outOfMemory = false;

                try
                {
                    var results = await databaseService.QueryAsync<mainTable>(_selectionFilterSQLScript,
                        commandTimeout: 600);
                    // A null result becomes an empty list, so matchingSkus is never null after a
                    // successful query.
                    matchingSkus = (results ?? new List<mainTable>()).ToList();
                }
                catch (OutOfMemoryException ex)
                {
                    logger.LogError(ex, ex.Message);
                    outOfMemory = true;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, ex.Message);
                    // If the server indicates out-of-memory, treat as OOM to trigger partial-load handling
                    if (ex.Message?.Contains("OutOfMemoryException", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        outOfMemory = true;
                    }
                }

                // When the query failed or matched nothing, newList stays empty and the grid is
                // replaced with an empty list.
                if (matchingSkus != null && matchingSkus.Count > 0)
                {
                    ShowSplashScreen();
                    SetSplashScreenState($"Loading Skus for {applySpecialFiltersType} [{matchingSkus.Count} skus]");
                    newList.AddRange(matchingSkus);
                }

                if (outOfMemory)
                {
                    // Reduce to 80% of loaded if any exist, then warn the user
                    if (newList.Count > 0)
                    {
                        try
                        {
                            newList.TrimExcess();
                            // With integer division, 1,000 rows gives remove = 1000 / 10 * 2 =
                            // 200. RemoveRange(199, 200) then drops 200 rows starting at index
                            // 199, leaving 800. Any exception here replaces newList with an empty
                            // list.
                            var remove = newList.Count / 10 * 2; // remove 20%
                            newList.RemoveRange(remove - 1, remove);
                            newList.TrimExcess();
                        }
                        catch (Exception exTrim)
                        {
                            logger.LogError(exTrim, exTrim.Message);
                            newList = new List<mainTable>();
                        }
                    }

                    // Setting this flag stops the maximum-records notice from also showing, so the
                    // user sees a single warning.
                    showedCapacityMessage = true;
                    ShowNotification("Memory Full",
                        $"Unable to load additional records.  {newList.Count} Loaded!",
                        "Loading Cancelled!");
                }

                // This notice does not shorten newList; all of its rows are still passed on below.
                if (newList.Count > MaximimRecordsToLoad && !showedCapacityMessage)
                {
                    showedCapacityMessage = true;

                    ShowNotification("Maximim Records Exceeded",
                                    $"Maximum of {MaximimRecordsToLoad:n0} records can be loaded!",
                                    "Loading Cancelled!");
                }

                // The Normal list type is one of the types for which CanDeleteSkus allows
                // deleting.
                MainTableListType = MainTableListTypeEnum.Normal;
                MainTableList = GenerateMainTableViewModelsFrommainTableList(newList);
                return;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                return;
            }
            finally
            {
                SetSortSequence();
                RaisePropertyChanged(nameof(RecordCountText));
                RefreshEnabled = true;
            }
        }

        public void BackgroundDataProcessingContinue()
        {
            BackgroundDataProcessing = false;
        }

        public bool CanSybefenZoneStoreMatchUp()
        {
            return applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SybefenZone;
        }

        /// <summary>
        /// Any exception from SkuVendorType is swallowed and reported as not allowed.
        /// </summary>
        public bool CanCatalogItemAdd()
        {
            try
            {
                // Can only add catalog items on these vendor types
                return applicationSettingsService.SkuVendorType() switch
                {
                    VendorTypeEnum.SybefenZone or
                    VendorTypeEnum.ProvigoAffiliated or
                    VendorTypeEnum.ProvigoCorporate or
                    VendorTypeEnum.Acc => true,
                    _ => false,
                };
            }
            catch (Exception)
            {

            }
            return false;
        }

        public bool CanCreateMailboxBatch()
        {
            return MainTableList != null && MainTableList.Count > 0;
        }

        public bool CanDeleteSku()
        {
            return CurrentMainTableItem != null;
        }

        /// <summary>
        /// Other list types disable bulk delete even when rows are loaded.
        /// </summary>
        public bool CanDeleteSkus()
        {
            if (MainTableList == null || MainTableList.Count == 0)
            {
                return false;
            }

            // You can always delete items when list is normal or new items
            return MainTableListType switch
            {
                MainTableListTypeEnum.Normal or
                MainTableListTypeEnum.NewProductItems => true,
                _ => false,
            };
        }
        /// <summary>
        /// Export and import share the same test: both are enabled only for the Counterpoint point
        /// of sale.
        /// </summary>
        public bool CanFtpFilesExport()
        {
            return (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Counterpoint);
        }

        public bool CanFtpFilesImport()
        {
            return (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Counterpoint);
        }

        public bool CanLoadSavedSelection() { return DoButtonsWork; }

        /// <summary>
        /// SyreLin enables printing even when no rows are loaded. Every other point-of-sale type
        /// needs at least one row.
        /// </summary>
        public bool CanPrintAsync()
        {
            return applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SyreLin ||
                (MainTableList != null && MainTableList.Count > 0);
        }

        /// <summary>
        /// True only when at least one loaded row has FuturePrice equal to CurrentPrice. The
        /// Where/Count scans the whole list on each call.
        /// </summary>
        public bool CanRemoveCPEqualsFPDisplayed()
        {
            if (MainTableList == null || MainTableList.Count == 0)
            {
                return false;
            }

            if (MainTableList.Where(x => x.FuturePrice == x.CurrentPrice).Count() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when at least one loaded row has a FuturePrice below its CurrentPrice. The
        /// full list is scanned on each call.
        /// </summary>
        public bool CanRemoveDecreasesDisplayed()
        {
            if (MainTableList == null || MainTableList.Count == 0)
            {
                return false;
            }

            if (MainTableList.Where(x => x.FuturePrice < x.CurrentPrice).Count() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads CatalogVendorType, not SkuVendorType. Unlike CanUpdateVendorData, it leaves out
        /// ProvigoCorporate and Acc.
        /// </summary>
        public virtual bool CanShowDataAgingView
        {
            get
            {
                return (applicationSettingsService.CatalogVendorType() switch
                {
                    VendorTypeEnum.SybefenZone or
                    VendorTypeEnum.ProvigoAffiliated or
                    VendorTypeEnum.Other => true,
                    _ => false,
                });
            }
        }

        /// <summary>
        /// Looks up the price level chosen in the future price panel by its selected index. The
        /// count check avoids reading past the end of PriceLevelList, and any exception gives
        /// false. Each level has its own rule: for example, Margin with "12.5" gives true, while
        /// "0" or "abc" gives false.
        /// </summary>
        public bool CanTakeSnapshot()
        {
            // Take Audit
            try
            {
                // Only allow an accumulation of future price by department if you have a selection
                if (PriceLevelList != null && FuturePricePanel != null && PriceLevelList.Count > FuturePricePanel.FuturePriceSetToSelectedIndex)
                {
                    switch (PriceLevelList[FuturePricePanel.FuturePriceSetToSelectedIndex].PriceLevelEnum)
                    {
                        case SetToPriceLevelEnum.NotSet:
                            return false;

                        case SetToPriceLevelEnum.Margin:

                            // Text box of specific margin must be greater than zero
                            if (decimal.TryParse(FutureSpecificMarginValue, out decimal value))
                            {
                                return (value > 0);
                            }
                            else
                            {
                                return false;
                            }

                        // The Sku level needs a non-empty sku value.
                        case SetToPriceLevelEnum.Sku:
                            if (string.IsNullOrEmpty(FutureSpecificSkuValue))
                            {
                                return false;
                            }
                            else
                            {
                                return true;
                            }

                        case SetToPriceLevelEnum.CostBreak:
                            // The literal "<< New >>" is rejected the same way as an empty cost
                            // break value.
                            if (string.IsNullOrEmpty(FutureSpecificCostBreakValue) || FutureSpecificCostBreakValue == "<< New >>")
                            {
                                return false;
                            }
                            else
                            {
                                return true;
                            }

                        // Price levels without their own case need no extra input.
                        default:
                            return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Uses CatalogVendorType, and adds Other to the vendor types allowed for catalog adds. An
        /// exception gives false.
        /// </summary>
        public bool CanUpdateVendorData()
        {
            try
            {
                switch (applicationSettingsService.CatalogVendorType())
                {
                    case VendorTypeEnum.SybefenZone or
                        VendorTypeEnum.ProvigoAffiliated or
                        VendorTypeEnum.ProvigoCorporate or
                        VendorTypeEnum.Acc or
                        VendorTypeEnum.Other:
                        return true;
                }
            }
            catch (Exception)
            { }

            return false;
        }

        // A specific method for the UI button.
        public bool CanUpdateVendorDataButton()
        {
            // It uses the underlying logic AND checks the pipeline state.
            return CanUpdateVendorData() && !IsPipelineBusy;
        }

        public virtual bool CanSyrelinGroups()
        {
            return SyrelinLoadStoreGroupsVisible;
        }

        /// <summary>
        /// The editor opens only when the single-click setting is on (it defaults to false) and the
        /// field is FuturePrice. When the event carries no column, the grid's focused column
        /// decides.
        /// </summary>
        public void CenterGridShowingEditor(ShowingEditorEventArgs e)
        {
            if (!applicationSettingsService.GetValue(ApplicationSettingKey.UseSingleClickToSetFuturePrice, false))
            {
                e.Cancel = true;
                return;
            }

            string? fieldName = e.Column?.FieldName
                ?? (CenterGridControl?.View as TableView)?.FocusedColumn?.FieldName;

            if (fieldName != nameof(MainTableViewModel.FuturePrice))
            {
                e.Cancel = true;
            }
        }

        public async Task CenterGridCellValueChanged(CellValueChangedEventArgs e)
        {
            var fieldName = e.Column?.FieldName;
            if (fieldName != nameof(MainTableViewModel.FuturePrice))
            {
                return;
            }

            if (e.Row != null)
            {
                // Get the MainTableViewModel from the row
                MainTableViewModel viewModel = (MainTableViewModel)e.Row;

                // Get some of the fields you need to update in the database like StoreNumber and SKU and so forth
                var _sku = viewModel.SKU;
                var _storeNumber = viewModel.StoreNumber;

                // Blank or null edits are not written to the database.
                if (e.Value == null || string.IsNullOrWhiteSpace(e.Value.ToString()))
                {
                    return;
                }

                StringBuilder sb = new StringBuilder();

                var _mainTableNameTemplate = applicationSettingsService.PointOfSaleSystemTypeName + "_" + _storeNumber + "_mainTable";

                sb.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = 'store' and xtype = 'U') ");
                sb.AppendLine("   UPDATE Store SET FuturePrice = @FuturePrice WHERE StoreNumber = @StoreNumber AND SKU = @SKU;");

                // Backward support of mainTable
                sb.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = 'mainTable' and xtype = 'U') ");
                sb.AppendLine("   UPDATE mainTable SET FuturePrice = @FuturePrice WHERE StoreNumber = @StoreNumber AND SKU = @SKU;");

                sb.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = @TableName and xtype = 'U') ");
                sb.AppendLine($"   UPDATE [{_mainTableNameTemplate.Replace("]", "]]")}] SET FuturePrice = @FuturePrice WHERE StoreNumber = @StoreNumber AND SKU = @SKU;");

                await databaseService.ExecuteAsync(sb.ToString(),
                    new { FuturePrice = e.Value, StoreNumber = _storeNumber, SKU = _sku, TableName = _mainTableNameTemplate });
            }
        }

        /// <summary>
        /// On every sort, captures the grid if none is held yet, then moves focus to row handle 0.
        /// </summary>
        public void CenterGridEndSorting(GridEventArgs obj)
        {
            try
            {
                if (obj != null)
                {
                    if (obj.OriginalSource is DevExpress.Xpf.Grid.GridControl grid)
                    {
                        if (CenterGridControl == null)
                        {
                            CenterGridControl = grid;
                        }

                        grid.View.FocusedRowHandle = 0;
                    }
                }
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Keeps the first GridControl that raises Loaded, and never replaces it later. Any
        /// exception is ignored.
        /// </summary>
        public void CenterGridLoaded(RoutedEventArgs obj)
        {
            try
            {
                if (obj.OriginalSource is DevExpress.Xpf.Grid.GridControl grid && CenterGridControl == null)
                {
                    CenterGridControl = grid;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Field names that are null leave the sort to the grid's default ordering.
        /// </summary>
        public void MainGridCustomColumnSort(CustomColumnSortEventArgs e)
        {
            try
            {
                if (e?.Column?.FieldName == null)
                {
                    return;
                }
                // StoreNumber, matched case-insensitively, is compared with NumericStringComparer.
                if (e.Column.FieldName.Equals("StoreNumber", StringComparison.OrdinalIgnoreCase))
                {
                    e.Result = AlveTro.Helper.NumericStringComparer.Instance.Compare(
                        e.Value1 as string,
                        e.Value2 as string);
                    e.Handled = true;
                }
                else if (e.Column.FieldName == nameof(MainTableViewModel.Static1ViewModel))
                {
                    var f1 = (e.Value1 as Mi9MainRetailtemViewModel)?.FuturePrice ?? 0m;
                    var f2 = (e.Value2 as Mi9MainRetailtemViewModel)?.FuturePrice ?? 0m;
                    e.Result = f1.CompareTo(f2);
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Handles two independent behaviours. The single-click setting defers opening the
        /// FuturePrice editor. Click-to-set copies the clicked column's value into FuturePrice,
        /// both in memory and in every table for the current store.
        /// </summary>
        public async Task CenterGridPreviewMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            var source = e.Source;
            if (source is not TableView tableView)
            {
                return;
            }

            if (applicationSettingsService.GetValue(ApplicationSettingKey.UseSingleClickToSetFuturePrice, false))
            {
                // Defer to Dispatcher so the tunneled UseLeftButtonDoubleClickForEditing handler finishes first
                // (grid hit-test requires visual children; invoking inside Preview can NRE in Find).
                tableView.Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        // This check runs after the deferral, so it tests whichever column is
                        // focused at that later point.
                        if (tableView.FocusedColumn?.FieldName == nameof(MainTableViewModel.FuturePrice))
                        {
                            tableView.ShowEditor();
                        }
                    }));
            }

            TableViewHitInfo info = tableView.CalcHitInfo((DependencyObject)e.OriginalSource);
            if (!info.InRowCell)
            {
                return;
            }

            // Only columns whose field name parses as a MainTableFieldTypeEnum member can act as a
            // click-to-set source.
            if (!Enum.TryParse<MainTableFieldTypeEnum>(info.Column.FieldName, out var field))
            {
                return;
            }
            if (!SetFuturePriceOnClick)
            {
                return;
            }
            // TryGetClickToSetFuturePriceSource decides whether the field can be a source and
            // supplies the value set in memory.
            if (!TryGetClickToSetFuturePriceSource(field, out decimal? value))
            {
                return;
            }
            if (CurrentMainTableItem == null)
            {
                return;
            }

            // Handled is set before the in-flight check, so a click that arrives while an update
            // is running is still consumed by this handler.
            e.Handled = true;
            // Interlocked.Exchange stores 1 and returns the previous value. A returned 1 means
            // another click's update is still running, so this click is dropped. The finally block
            // resets the flag to 0.
            if (Interlocked.Exchange(ref _setFpClickInFlight, 1) == 1)
            {
                return;
            }

            try
            {
                // The in-memory future price is set first, before any table is written.
                CurrentMainTableItem.FuturePrice = value;
                var query = new Dictionary<string, List<string>>
                {
                    { nameof(CurrentMainTableItem.StoreNumber), new() { CurrentMainTableItem.StoreNumber } }
                };
                // The store number alone selects the tables to search, so each table for the
                // focused row's store is updated.
                var tablesToUpdate = await databaseService.GetMainTablesToSearchAsync(query);
                // Single quotes are doubled so the SKU can sit inside a SQL string literal.
                var skuEscaped = CurrentMainTableItem.SKU?.Replace("'", "''");
                foreach (var tableName in tablesToUpdate)
                {
                    // The SET copies from the column named by the clicked field, so each table's
                    // stored value for that source column becomes the new future price; the row is
                    // matched by SKU across every table for the store, and also by store number in
                    // the single main table, which holds the rows of every store.
                    _ = await databaseService.ExecuteAsync($"UPDATE {tableName} SET FuturePrice = {info.Column.FieldName} WHERE SKU = '{skuEscaped}'{(databaseService.UseSingleMainTable ? " AND StoreNumber = @StoreNumber" : string.Empty)};",
                        new { StoreNumber = CurrentMainTableItem.StoreNumber });
                }

                // After all tables are written, the FocusedRow and FuturePrice notifications fire
                // and only the clicked row is redrawn.
                RaisePropertiesChanged(nameof(FocusedRow), nameof(MainTableViewModel.FuturePrice));
                tableView.DataControl.RefreshRow(info.RowHandle);
            }
            catch (Exception ex)
            {
                // The error is logged with the full method name as its message.
                logger.LogError(ex, AlveTro.Helper.MethodHelper.FullMethodName(MethodInfo.GetCurrentMethod()));
            }
            finally
            {
                Interlocked.Exchange(ref _setFpClickInFlight, 0);
            }
        }

    }
}
