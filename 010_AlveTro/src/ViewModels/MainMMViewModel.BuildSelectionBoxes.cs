/*
 * Configures the center grid's future-price column and double-click behaviour, handles small
 * commands (internet check, SKU copy, exit), and rebuilds the selection-box tabs. The rebuild
 * publishes a TaskCompletionSource in _selectionBoxRebuildGate, which
 * WaitForSelectionBoxRebuildAsync awaits with a timeout, so readers of the selection panel can
 * wait for a rebuild in progress. It first runs index maintenance through
 * queryStoreDiagnosticsService, then creates each tab on the dispatcher and fills its grid with
 * CreateAndAddSelectionBoxAsync. It swaps MainTabs in a single assignment, then prunes stale
 * indexes and may auto-create recommended ones. The gate is released in finally, whether the
 * rebuild returns early, finishes or throws.
 */
using DevExpress.Mvvm;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;
using Dapper.FastCrud;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Switches the FuturePrice column between two modes. With the setting on, it is a plain
        /// text editor formatted as currency and edited in place. With it off, it uses the
        /// FuturePriceUpDownTemplate resource and in-place editing is turned off. It does nothing
        /// until the grid and the column exist, so call it after CenterGridControl is assigned.
        /// </summary>
        private void ApplyFuturePriceColumnEditingSettings()
        {
            if (CenterGridControl == null)
                return;

            var futurePriceColumn = CenterGridControl.Columns.FirstOrDefault(c => c.FieldName == nameof(MainTableViewModel.FuturePrice));
            if (futurePriceColumn == null)
                return;

            // A missing setting reads as false, so the template mode is the default.
            if (applicationSettingsService.GetValue(ApplicationSettingKey.DoNotAllowSettingUnitPriceAtMainTableLevel, false))
            {
                futurePriceColumn.CellTemplate = null;
                futurePriceColumn.EditSettings = new TextEditSettings { DisplayFormat = "C2" };
                futurePriceColumn.AllowEditing = DevExpress.Utils.DefaultBoolean.True;
            }
            else
            {
                futurePriceColumn.CellTemplate = (DataTemplate)Application.Current.Resources["FuturePriceUpDownTemplate"];
                futurePriceColumn.EditSettings = new TextEditSettings();
                futurePriceColumn.AllowEditing = DevExpress.Utils.DefaultBoolean.False;
            }
        }

        /// <summary>
        /// Returns true for every listed price field even when CurrentMainTableItem is null; value
        /// is then null. So true means the field type is a recognised price source, not that a
        /// price exists. Any other type gives false and null.
        /// </summary>
        private bool TryGetClickToSetFuturePriceSource(MainTableFieldTypeEnum fieldType, out decimal? value)
        {
            var item = CurrentMainTableItem;
            switch (fieldType)
            {
                case MainTableFieldTypeEnum.Retail: value = item?.Retail; return true;
                case MainTableFieldTypeEnum.RetailZone: value = item?.RetailZone; return true;
                case MainTableFieldTypeEnum.Level1: value = item?.Level1; return true;
                case MainTableFieldTypeEnum.Level2: value = item?.Level2; return true;
                case MainTableFieldTypeEnum.Level3: value = item?.Level3; return true;
                case MainTableFieldTypeEnum.Level4: value = item?.Level4; return true;
                case MainTableFieldTypeEnum.Level5: value = item?.Level5; return true;
                case MainTableFieldTypeEnum.Level1Zone: value = item?.Level1Zone; return true;
                case MainTableFieldTypeEnum.Level2Zone: value = item?.Level2Zone; return true;
                case MainTableFieldTypeEnum.Level3Zone: value = item?.Level3Zone; return true;
                case MainTableFieldTypeEnum.Level4Zone: value = item?.Level4Zone; return true;
                case MainTableFieldTypeEnum.Level5Zone: value = item?.Level5Zone; return true;
                case MainTableFieldTypeEnum.Comp1: value = item?.Comp1; return true;
                case MainTableFieldTypeEnum.Comp2: value = item?.Comp2; return true;
                case MainTableFieldTypeEnum.Comp3: value = item?.Comp3; return true;
                case MainTableFieldTypeEnum.Comp4: value = item?.Comp4; return true;
                case MainTableFieldTypeEnum.Comp5: value = item?.Comp5; return true;
                case MainTableFieldTypeEnum.DRAVEZA_SuggestedRetail: value = item?.DRAVEZA_SuggestedRetail; return true;
                case MainTableFieldTypeEnum.MemberRetail: value = item?.MemberRetail; return true;
                case MainTableFieldTypeEnum.Sybefen_MSURetail: value = item?.Sybefen_MSURetail; return true;
                case MainTableFieldTypeEnum.Sybefen_MapPriceAmt: value = item?.Sybefen_MapPriceAmt; return true;
                case MainTableFieldTypeEnum.Sybefen_ImapPriceAmt: value = item?.Sybefen_ImapPriceAmt; return true;
                case MainTableFieldTypeEnum.CurrentPrice: value = item?.CurrentPrice; return true;
                default:
                    value = null;
                    return false;
            }
        }

        /// <summary>
        /// Does nothing while DoButtonsWork is false. Every exception is logged and swallowed, so a
        /// failure never reaches the grid's event handling.
        /// </summary>
        public async Task CenterGridRowDoubleClick(DevExpress.Xpf.Grid.RowDoubleClickEventArgs e)
        {
            if (!DoButtonsWork)
                return;
            try
            {
                var columnId = e.HitInfo.Column;
                if (columnId == null
                    || columnId.FieldName == "OptionsColumn"
                    || columnId.FieldName == "CheckStates")
                {
                    // Clicks outside any column, or on the option and check-state columns, are
                    // marked handled and open no detail.
                    e.Handled = true;
                    return;
                };

                // In direct-edit mode, a double-click on FuturePrice leaves the event unhandled
                // and opens no SKU detail, because that column is edited in place in this mode.
                if (columnId.FieldName == nameof(MainTableViewModel.FuturePrice)
                    && applicationSettingsService.GetValue(ApplicationSettingKey.DoNotAllowSettingUnitPriceAtMainTableLevel, false))
                {
                    return;
                }


                if (CurrentMainTableItem != null)
                {
                    var rowHanlde = e.Source.DataControl.GetRow(e.HitInfo.RowHandle) as MainTableViewModel;
                    var currentRows = MainTableList ?? new ObservableCollection<MainTableViewModel>();

                    // Collects the positions of every row with the same SKU before the detail is
                    // awaited, then refreshes them after it closes. One SKU can span several rows,
                    // and changes made in the detail must show on all of them. RefreshRow receives
                    // positions in MainTableList, used here as row handles.
                    var rowsWithSku = currentRows.Where(x => x.SKU == rowHanlde.SKU).Select(x => currentRows.IndexOf(x)).ToList();
                    await ShowSkuDetail(CurrentMainTableItem.SKU, CurrentMainTableItem.StoreNumber);
                    rowsWithSku.ForEach(x => { e.Source.DataControl.RefreshRow(x); });
                }


                var i = e.HitInfo.RowHandle;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                return;
            }
        }


        /// <summary>
        /// Only the column-header menu is changed: its column chooser and group box items are
        /// removed. Other menu types pass through unchanged.
        /// </summary>
        public void CenterGridShowGridMenu(GridMenuEventArgs e)
        {
            if ((GridMenuType?)e.MenuType == GridMenuType.Column)
            {
                e.Customizations.Add(new RemoveAction { ElementName = "ItemColumnChooser" });
                e.Customizations.Add(new RemoveAction { ElementName = "ItemGroupBox" });
            }
        }
        /// <summary>
        /// The forced check is negated into an offline flag and compared with IsOffline. Example:
        /// IsOffline is true and a connection is found, so the flag is false and differs; "Internet
        /// is now Available!" is shown and IsOffline becomes false. A matching flag reports "still
        /// Online" or "still Offline".
        /// </summary>
        public void CheckInternetStatus()
        {
            var currentInternetStatus = !apiClientService.InternetConnectionIsAvailableForce;
            if (IsOffline == currentInternetStatus)
            {
                var currentStatus = currentInternetStatus ? "Offline" : "OnLine";
                ShowNotification("Internet Check", $"Internet is still {currentStatus}", string.Empty);
            }
            else
            {
                if (!currentInternetStatus)
                {
                    ShowNotification("Internet Check", "Internet is now Available!", string.Empty);
                }
                else
                {
                    ShowNotification("Internet Check", "Internet is not Available!", string.Empty);

                }

            }
            IsOffline = currentInternetStatus;

            return;
        }
        public void CloseApplication()
        {
            // Ends the process at once with exit code 0, without the normal window-closing
            // sequence.
            Environment.Exit(0);
        }

        public void Closing()
        {

        }

        public void ColumnHeaderSizeChanged()
        {

        }

        /// <summary>
        /// Anything that is not a MainTableViewModel row is ignored. If TrySetText fails, the user
        /// is told the clipboard is held by another application.
        /// </summary>
        public void CopySkuToClipboard(object row)
        {
            if (row is not MainTableViewModel mainTableViewModel)
                return;

            if (ClipboardService.TrySetText(mainTableViewModel.SKU))
                ShowNotification($"SKU {mainTableViewModel.SKU}", "Copied to Clipboard", string.Empty);
            else
                ShowNotification($"SKU {mainTableViewModel.SKU}", "Could not copy", "The clipboard is in use by another application.");
        }

        #region Public Method

        #region MainTab Helper Methods

        public AlveTro.Models.FieldPairModel FieldPairs
        {
            get
            {
                // Created by the factory on first access and cached in fieldPairs; the factory
                // runs again only if it returned null.
                return fieldPairs ??= fieldPairModelFactory();
            }
        }

        #endregion MainTab Helper Methods
        #endregion Public Methods

        #region Private Method
        #region Tab Helper

        /// <summary>
        /// Builds the taxonomy selection boxes for the current selection box view.
        /// </summary>
        public async Task BuildSelectionBoxesAsync()
        {
            // Load the custom price-level boxes from the current view.
            compList = viewManagerViewModel.GetSelectionBoxPriceLevels();

            // Sybefen price-level boxes are only meaningful for that vendor type.
            // Recalled views predate that distinction, so drop any Sybefen_ tab here rather than
            // building a box whose EXISTS filter joins against a table this retailer lacks.
            if (applicationSettingsService.PrimaryVendorType != VendorTypeEnum.NationalConsolidators)
                compList.RemoveAll(x => x.FieldName != null
                    && x.FieldName.StartsWith("Sybefen_", StringComparison.OrdinalIgnoreCase));

            // Fetched once here and passed to every index step and every box below.
            var mainTableNameList = databaseService.MainTableNameList(true);

            // Published for the gate below: it must block while this method is on an async
            // await point (an overlapping request would otherwise see whatever boxes happened
            // to exist mid-await). Lives only for the duration of this call.
            var rebuildGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before the try block, so any reader arriving from here on waits.
            // RunContinuationsAsynchronously keeps TrySetResult in finally from running waiters
            // inline on this thread. A later rebuild overwrites the field, which is why finally
            // clears it only if it still holds this call's gate.
            _selectionBoxRebuildGate = rebuildGate;

            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Rebuilding Selection Panel...");

                var
                    nameToUse = string.Empty;


                // The label passed to every box is "Store" for NotSet and PointOfSale. Otherwise
                // it is read from GlobalFileConfig (section MMConfig2, name "Vendor-" plus the
                // vendor name, key NameShort) and stays empty when no row matches.
                if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.NotSet ||
                    applicationSettingsService.PrimaryVendorType == VendorTypeEnum.PointOfSale)
                {
                    nameToUse = "Store";
                }
                else
                {
                    var name = $"Vendor-{applicationSettingsService.LorraBexVendor.Name}";
                    var key = "NameShort";
                    var configFromDB = (await databaseService.FindAsync<GlobalFileConfig>(x => x.Where($"Section = 'MMConfig2' AND Name = @Name AND [Key] = @Key").WithParameters(new { Name = name, Key = key }))).FirstOrDefault();
                    if (configFromDB != null)
                    {
                        nameToUse = configFromDB.Value;
                    }
                }

                // Ensure the tab collection exists.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Created on the UI thread only when null, because MainTabs is bound. An
                    // existing collection stays in place until it is replaced after all tabs are
                    // built.
                    MainTabs ??= new ObservableCollection<DevExpress.Xpf.Core.DXTabItem>();
                });

                ShowSplashScreen();
                SetSplashScreenState("Checking selection box indexes...");

                // Seed critical indexes first so selection box rebuilds have fast filtering
                var usingPosMode = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.GMFoodDepartmentPosMode;
                // These three steps run in order before any box is built, so the distinct queries
                // below run against the indexes they leave.
                await queryStoreDiagnosticsService.SeedCriticalIndexesAsync(mainTableNameList, usingPosMode);
                await queryStoreDiagnosticsService.CleanupNonSeedIndexesOnMainTablesAsync(mainTableNameList);
                await queryStoreDiagnosticsService.RebuildAllManagedIndexesAsync();

                // Check the existing indexes on disk once, then for each field just check
                // whether its index(es) exist.
                var existingIndexesOnDisk = await queryStoreDiagnosticsService.CheckIndexExistenceOnDiskAsync();

                var mainTabItems = new List<DevExpress.Xpf.Core.DXTabItem>();
                var selectionBoxView = viewManagerViewModel.CurrentSelectionBoxView;

                // Both early returns still go through finally, which releases the gate and hides
                // the splash screen.
                if (selectionBoxView == null)
                {
                    logger.LogError("BuildSelectionBoxesAsync: CurrentSelectionBoxView is null - cannot build selection boxes");
                    HideSplashScreen();
                    return;
                }

                if (selectionBoxView.Tabs == null || selectionBoxView.Tabs.Count == 0)
                {
                    logger.LogError("BuildSelectionBoxesAsync: SelectionBoxView '{ViewName}' has no tabs - cannot build selection boxes", selectionBoxView.ViewName);
                    HideSplashScreen();
                    return;
                }

                foreach (var selectionBoxTab in selectionBoxView.Tabs)
                {
                    // One-based and taken from the first matching entry. Example: the third of
                    // five tabs shows "Tab 3 of 5".
                    int tabIndex = selectionBoxView.Tabs.IndexOf(selectionBoxTab) + 1;
                    int tabCount = selectionBoxView.Tabs.Count;

                    var tabName = selectionBoxTab.TabName;
                    if (string.IsNullOrWhiteSpace(tabName))
                    {
                        // The fallback name is used for both the header and the control Name.
                        tabName = $"Tab {tabIndex}";
                        logger.LogWarning("BuildSelectionBoxesAsync: tab {TabIndex} of view '{ViewName}' has no name - showing it as '{TabName}'", tabIndex, selectionBoxView.ViewName, tabName);
                    }

                    SetSplashScreenState($"Creating '{tabName}' [Tab {tabIndex} of {tabCount}]...");
                    SetSplashScreenProgress(tabIndex, tabCount);

                    // WPF controls must be created on the dispatcher thread. The grid is returned
                    // with the tab item so boxes can be added to it. Only spaces are stripped from
                    // the Name: "Price Levels" becomes "tabPriceLevels".
                    var (tabItem, tabPanelGrid) = await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        var item = new DXTabItem
                        {
                            Name = $"tab{tabName.Replace(" ", string.Empty)}",
                            Header = tabName
                        };
                        var grid = new Grid { Margin = new Thickness(-10) };
                        item.Content = grid;
                        return (item, grid);
                    });


                    // A null field list counts as empty, so the tab is still added with an empty
                    // grid.
                    foreach (MainTableField field in selectionBoxTab.SelectionBoxTabFields ?? [])
                    {
                        SetSplashScreenState($"Adding {field.FieldName} to {selectionBoxTab.TabName} [Tab {selectionBoxView.Tabs.IndexOf(selectionBoxTab) + 1} of {selectionBoxView.Tabs.Count}]");
                        SetSplashScreenProgress(tabIndex, tabCount);

                        // The mapping is looked up before the ShouldAddField check, so it is
                        // looked up even for fields that are skipped.
                        var fieldNameMapping = fieldSettingsService.NameMapping(field.FieldName);

                        // Skipped fields get neither an index nor a box.
                        if (!ShouldAddField(field.FieldName))
                            continue;

                        // Each field has its own try block, so a failing field is logged and the
                        // rest of the tab is still built.
                        try
                        {
                            // Ensure the selection box indexes exist for this field, so the
                            // distinct query per table does not run without an index.
                            if (FieldRequiresDistinctQuery(field))
                            {
                                var indexesCreated = await queryStoreDiagnosticsService.EnsureSelectionBoxFieldIndexesAsync(field.FieldName, mainTableNameList, existingIndexesOnDisk);

                                // The returned count is reported only when it is positive.
                                if (indexesCreated > 0)
                                    SetSplashScreenState($"Created {indexesCreated} index(es) for {field.FieldName}");
                            }

                            await CreateAndAddSelectionBoxAsync(field, fieldNameMapping, nameToUse, tabPanelGrid, mainTableNameList);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "BuildSelectionBoxesAsync: ERROR processing field '{FieldName}' in tab '{TabName}'", field.FieldName, selectionBoxTab.TabName);
                        }
                    }

                    if (tabItem is not null)
                        mainTabItems.Add(tabItem);
                }

                ShowSplashScreen();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A new collection is assigned in one step rather than filled item by item, so
                    // bindings see the complete set of tabs in a single change.
                    MainTabs = new ObservableCollection<DXTabItem>(mainTabItems);
                });

                SetSplashScreenState("Preparing taxonomy selections...");
                // Runs only after the new tabs are published.
                await InitializeDravezaTaxonomyAsync(mainTableNameList);

                // Remember the field names used by the active selection boxes
                activeSelectionBoxFieldNames = viewManagerViewModel.CurrentSelectionBoxView.Tabs
                    .OfType<SelectionBoxTab>()
                    .SelectMany(t => t.SelectionBoxTabFields)
                    .Select(f => f.FieldName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Keep the managed indexes on disk; only remove those that are neither part of
                // the active selection panel nor of the critical index list.
                // Stale-index removal is unsafe when the saved views did not load — activeSelectionBoxFieldNames
                // is computed from the (possibly stale) fallback view, not the user's actual selection box.
                if (!viewManagerViewModel.SavedViewsLoadFailed)
                {
                    SetSplashScreenState("Removing stale indexes...");
                    // The active list comes from the view itself, not from the boxes actually
                    // built, so indexes of fields skipped by ShouldAddField or failed above are
                    // still kept. Names are compared case-insensitively.
                    var stale = await queryStoreDiagnosticsService.RemoveStaleIndexesAsync(activeSelectionBoxFieldNames, mainTableNameList);
                    if (stale > 0)
                        logger.LogInformation("Removed {Count} stale managed index(es) at startup", stale);
                }
                else
                {
                    logger.LogWarning("Skipping stale index removal — saved selection box views failed to load, fallback view may not represent actual field usage");
                }

                // Single-mainTable mode uses a curated index set, so skip the auto-creation step entirely.
                if (databaseService.UseSingleMainTable)
                {
                    // In single-mainTable mode no recommended indexes are created, whatever the
                    // audit interval.
                    logger.LogInformation("Skipping DMV high-impact index auto-creation: single-mainTable mode uses a curated index set.");
                }
                else if (applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.LastSelectionBoxIndexAuditDate, TimeSpan.FromDays(1)))
                {
                    // Auto-create missing non-critical indexes recommended by SQL Server DMVs
                    var threshold = applicationSettingsService.GetAutoIndexImpactThreshold();
                    // N0 adds group separators to the threshold, for example 150000 shown as
                    // "150,000" in an en-US culture.
                    SetSplashScreenState($"Checking for high-impact index recommendations (threshold: {threshold:N0})...");
                    var autoCreated = await queryStoreDiagnosticsService.AutoCreateHighImpactIndexesAsync(threshold);
                    if (autoCreated > 0)
                        SetSplashScreenState($"Auto-created {autoCreated} recommended index(es)");
                }

                // The splash screen is hidden before the possible warning below is shown.
                HideSplashScreen();

                // Tell the user that their custom selection box view could not be loaded
                // and that the app is using the default view.
                if (viewManagerViewModel.SavedViewsLoadFailed)
                {
                    logger.LogError("Custom selection box view failed to load — user is seeing default views");
                    // BeginInvoke queues the message box on the dispatcher; awaiting it keeps the
                    // warning inside this rebuild, before finally runs.
                    await DispatcherService.BeginInvoke(() =>
                    {
                        MessageBoxService.ShowMessage(
                            "Your custom selection box view could not be loaded due to a startup timing issue.\n\n" +
                            "The application is using default views. Your saved views are not lost.\n" +
                            "Please restart the application to restore your custom view.",
                            "Selection Box View",
                            MessageButton.OK,
                            MessageIcon.Warning);
                    });
                }
                return;
            }
            catch (Exception ex)
            {
                // Any failure in the rebuild is logged and swallowed. The method then completes
                // normally, so callers cannot tell a failed rebuild from a finished one.
                HideSplashScreen();
                logger.LogError(ex, ex.Message);
                return;
            }
            finally
            {
                // Release the rebuild gate so waiting readers can proceed.
                if (ReferenceEquals(_selectionBoxRebuildGate, rebuildGate))
                    _selectionBoxRebuildGate = null;
                // The gate is completed in every outcome, so no waiter is left blocked.
                rebuildGate.TrySetResult(true);

                // The FullPanelAtLaunch post-update step is removed whether the rebuild succeeded,
                // returned early or failed. Invoke then blocks until the splash screen is hidden
                // on the UI thread.
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.FullPanelAtLaunch, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
                DispatcherService.Invoke(() =>
                {
                    HideSplashScreen();
                });


            }
        }

        /// <summary>
        /// Waits for an in-flight selection box rebuild to finish before this code starts
        /// reading the selection panel.
        ///
        /// Returns immediately when no rebuild is in progress. The gate is bounded: a rebuild
        /// that never completes must not hang the caller forever — the caller just
        /// proceeds with whatever boxes exist.
        /// </summary>
        // True if it actually waited on a rebuild.
        private async Task<bool> WaitForSelectionBoxRebuildAsync()
        {
            // Read into a local once, so the gate being cleared between the null check and the
            // await has no effect on this call.
            var gate = _selectionBoxRebuildGate;
            if (gate is null)
                return false;

            logger.LogInformation("Waiting for an in-flight selection box rebuild before reading the selection panel");

            // Item1 is false when the timeout elapsed first. The method still returns true,
            // because it did wait, even though the rebuild had not finished.
            var completed = await TaskTimeoutHelper.WaitOrTimeoutAsync(gate.Task, SelectionBoxRebuildWaitTimeout);
            if (!completed.Item1)
                logger.LogWarning("Selection box rebuild did not finish within {Timeout} — continuing without it", SelectionBoxRebuildWaitTimeout);

            return true;
        }


        #endregion Tab Helper


        #endregion Private Methods
    }
}
