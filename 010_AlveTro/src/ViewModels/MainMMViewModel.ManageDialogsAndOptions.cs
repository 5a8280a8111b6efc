/*
 * Opens the main window's modal management dialogs: fields, mailbox batches, pricing strategies,
 * SKU exceptions, MySQL scripts, Options and Print. Each method follows the same pattern. It
 * resolves a view model from DI, initializes it, and shows a splash while loading, hiding it
 * before the dialog. It brings the main window forward around ShowDialog and reads flags off the
 * view model after close to choose one follow-up action. The pricing-strategy and Options dialogs
 * each have a new and a legacy version that can hand off to each other.
 * `_useSessionLegacyStrategyManager` makes the legacy strategy choice stick for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Azure.Core;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Models;
using AlveTro.Properties;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using AlveTro.ViewModels.OptionViewModels.Base;
using AlveTro.Training.Hosting;
using AlveTro.Views;
using AlveTro.Views.OptionViews;
using DevExpress.Mvvm.POCO;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel
{
    /// <summary>
    /// Shows the field manager. Only when the dialog reports ChangesMade does it rebuild everything
    /// that depends on field names: the field list, the selection boxes, the sort sequence view
    /// model, the columns and the sort order.
    /// </summary>
    public async Task ManageFields()
    {
        try
        {
            FieldManagerViewModel vm = DI.Get<FieldManagerViewModel>();
            vm.SetParentViewModel(this);
            BringWindowToFront();
            // No buttons are passed, so closing the dialog is the only outcome. What happened is
            // read afterwards from vm.ChangesMade.
            DialogService_FieldManagerView.ShowDialog(
                Array.Empty<UICommand>(), "Manager Field Names", "Dialog", vm);
            BringWindowToFront();
            if (vm.ChangesMade)
            {
                // The cached field list is reset first so that the selection boxes, sort sequence
                // and columns built next read the updated names.
                fieldSettingsService.ResetFieldItemList();
                await BuildSelectionBoxesAsync();
                SortSequenceViewModel = null;
                // A new sort sequence view model is resolved and initialized instead of keeping
                // the old instance.
                SortSequenceViewModel = DI.Get<EditSortSequenceViewModel>();
                await SortSequenceViewModel.InitializeAsync();
                await LoadColumnUsingViewManagerAsync();
                ResetSortSequence();
            }
        }
        finally
        {
            // There is no catch, so a failure in the rebuild propagates to the caller, but the
            // main window is still brought forward.
            BringWindowToFront();
        }
    }

    /// <summary>
    /// Opens the mailbox batch dialog in the mode given by `mode`. Any value other than 1, 2 or 3
    /// keeps the Finalize default. For example, mode 7 opens in Finalize mode.
    /// </summary>
    public async Task ManageMailboxBatch(int mode)
    {
        try
        {
            // Load = 1, Finalize = 2, Manage = 3
            ManageMailboxBatchViewModel.ManageMode manageMode = ManageMailboxBatchViewModel.ManageMode.Finalize;
            switch (mode)
            {
                case 1:
                    manageMode = ManageMailboxBatchViewModel.ManageMode.Load;
                    break;
                case 2:
                    manageMode = ManageMailboxBatchViewModel.ManageMode.Finalize;
                    break;
                case 3:
                    manageMode = ManageMailboxBatchViewModel.ManageMode.Manage;
                    break;
            }

            // Member numbers are updated before the batch view model is initialized.
            await UpdateDRAVEZAMemberNumbersAsync();
            ManageMailboxBatchViewModel vm = DI.Get<ManageMailboxBatchViewModel>();
            await vm.InitializeAsync(manageMode);
            // The execute actions of these button commands do nothing. Their can-execute delegates
            // track the view model's flags, so the buttons enable and disable while the dialog is
            // open. The action itself runs after close, chosen by which UICommand instance
            // ShowDialog returns.
            UICommand finalizeCommand = new UICommand
            {
                Caption = "Finalize/Export",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                    (x) =>
                    {
                        return;
                    },
                    (x) => vm.CanFinalize)
            };
            UICommand loadCommand = new UICommand
            {
                Caption = "Load",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                    (x) =>
                    {
                        return;
                    },
                    (x) => vm.CanLoad)
            };
            UICommand deleteCommand = new UICommand
            {
                Caption = "Delete",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                    (x) =>
                    {
                        return;
                    },
                    (x) => vm.CanDelete)
            };
            UICommand cancelCommand = new UICommand
            {
                Id = System.Windows.MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false,
            };
            // Cancel is always offered. Load, Finalize/Export and Delete are added in that order,
            // only if the matching flag is true right after initialization.
            List<UICommand> commands = new List<UICommand>(1) { cancelCommand };
            if (vm.CanLoad)
            {
                commands.Add(loadCommand);
            }

            if (vm.CanFinalize)
            {
                commands.Add(finalizeCommand);
            }

            if (vm.CanDelete)
            {
                commands.Add(deleteCommand);
            }

            vm.SetParentViewModel(this);
            BringWindowToFront();
            UICommand clickedButton =
                DialogService_ManageMailboxBatchView.ShowDialog(commands, vm.HeaderText, "Dialog", vm);
            BringWindowToFront();
            // Results are compared by reference to the command objects built above. Cancel, or any
            // other return value, matches none of them and falls through to do nothing.
            if (clickedButton == finalizeCommand)
            {
                // Finalize acts on every batch row with IsChecked set.
                List<DRAVEZAMailBox_ExportBatchViewModel> model = vm.Batches.Where(x => x.IsChecked).ToList();
                await DRAVEZAMailboxBatch_Finalize(model);
                return;
            }

            if (clickedButton == loadCommand)
            {
                // Load and Delete act on the single BatchSelected rather than on the checked rows.
                await DRAVEZAMailboxBatch_Load(vm.BatchSelected);
                return;
            }

            if (clickedButton == deleteCommand)
            {
                await DRAVEZAMailboxBatch_Delete(vm.BatchSelected);
            }

            return;
        }
        finally
        {
            BringWindowToFront();
        }
    }


    /// <summary>
    /// Entry point for the strategy manager. It does nothing while a strategy run is in progress.
    /// </summary>
    public async Task ManagePricingStrategy()
    {
        if (strategyRunInProgress)
        {
            return;
        }

        // Once the user has switched to the legacy dialog in this session,
        // always show the legacy view for the rest of the session.
        if (_useSessionLegacyStrategyManager)
        {
            await ManagePricingStrategyLegacy();
            return;
        }

        // The new dialog is the default until the user switches to legacy during this session.
        await ManagePricingStrategyV2();
    }

    /// <summary>
    /// New strategy manager. The splash appears at once. The strategy service is then initialized
    /// and the ActiveStrategy columns are ensured before the view model is created. After close, at
    /// most one follow-up runs: AI review, switch to legacy, show affected SKUs, or load a saved
    /// selection, checked in that order.
    /// </summary>
    private async Task ManagePricingStrategyV2()
    {
        ManagePricingStrategyV2ViewModel vm = null;
        try
        {
            // When DoButtonsWork is false it returns early. The finally block still runs, with vm
            // still null, so only the splash and window steps take effect.
            if (!DoButtonsWork)
            {
                return;
            }

            // Show splash immediately — before any awaits — so the user sees
            // it the moment they trigger the click.
            ShowSplashScreenImmediate("Loading Pricing Strategies...");

            await pricingStrategyService.EnsureInitializedAsync();
            await EnsureStrategyColumnsPresentAsync(ActiveStrategy);

            SetSplashScreenState(
                $"Loading {pricingStrategyService.CurrentStrategySteps.Count} strategy steps...");
            vm = DI.Get<ManagePricingStrategyV2ViewModel>();
            string takeInitialStep = TakeStrategyManagerInitialStepName();
            // A pending initial step name takes precedence over the last loaded saved selection.
            // For example, with no pending name and LoadedSavedSelectionName "A", the dialog opens
            // with "A" preselected. If both are null or empty, nothing is preselected.
            string initialStepName = takeInitialStep ?? LoadedSavedSelectionName;
            if (!string.IsNullOrEmpty(initialStepName))
            {
                SetSplashScreenState("Loading Saved Selection...");
                await vm.SetInitialSavedSelectionByNameAsync(initialStepName);
            }

            BringWindowToFront();
            HideSplashScreenImmediate();
            // Yielding lets work already queued on the dispatcher run before the modal dialog
            // starts its own loop.
            await System.Threading.Tasks.Task.Yield();
            DialogService_ManagePricingStrategyV2View.ShowDialog(
                null, "Manage Pricing Strategies", "Dialog", vm);

            if (vm.ReviewRequestedOnClose)
            {
                await ReviewStrategyWithAi();
                return;
            }

            if (vm.SwitchToLegacy)
            {
                // The session flag is set before the handoff, so later ManagePricingStrategy calls
                // go straight to the legacy dialog.
                _useSessionLegacyStrategyManager = true;
                await ManagePricingStrategyLegacy();
                return;
            }

            if (!string.IsNullOrWhiteSpace(vm.ShowAffectedForStepName))
            {
                await ShowSkusForStrategyStepAsync(vm.ShowAffectedForStepName);
                return;
            }

            if (!string.IsNullOrEmpty(vm.LoadSavedSelectionName))
            {
                // "Custom Groups" is treated as a special entry. It loads the custom group and
                // leaves LoadedSavedSelectionName unchanged.
                if (vm.LoadSavedSelectionName == "Custom Groups")
                {
                    await LoadCustomGroup();
                    return;
                }

                // The name is remembered as the next opening's preselection even when
                // LoadSavedSelectionOnClose is false.
                LoadedSavedSelectionName = vm.LoadSavedSelectionName;
                if (vm.LoadSavedSelectionOnClose)
                {
                    // RememberGrouping defaults to true when no stored value exists.
                    bool value = applicationSettingsService.GetValue(
                        ApplicationSettingKey.RememberGrouping, true);
                    await LoadSavedSelectionByNameAsync(vm.LoadSavedSelectionName, value);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the caller always completes normally.
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            // Handoffs are awaited inside the try block. After a switch to legacy, this view model
            // is therefore disposed only once the legacy dialog and its follow-ups have finished.
            vm?.Dispose();
            HideSplashScreen();
            BringWindowToFront();
        }
    }

    /// <summary>
    /// Legacy strategy manager. Unlike the new one, it refreshes the Old Margin Rule text and
    /// initializes its view model before showing the splash, which is then hidden almost at once.
    /// Its close outcomes are checked in order: switch to the new view, show affected SKUs, load a
    /// saved selection. It has no AI review outcome.
    /// </summary>
    private async Task ManagePricingStrategyLegacy()
    {
        ManagePricingStrategyViewModel managePricingStrategyViewModel = null;
        try
        {
            if (!DoButtonsWork)
            {
                return;
            }

            await pricingStrategyService.EnsureInitializedAsync();
            // Update Old Margin Rule field before opening dialog so grid is fully populated when shown.
            await UpdateOldMarginRuleTextAsync();

            managePricingStrategyViewModel = DI.Get<ManagePricingStrategyViewModel>();
            managePricingStrategyViewModel.SetParentViewModel(this);
            await managePricingStrategyViewModel.InitializeManagePricingStrategyViewModelAsync();
            string takeInitialStep = TakeStrategyManagerInitialStepName();
            string initialStepName = takeInitialStep ?? LoadedSavedSelectionName;
            if (!string.IsNullOrEmpty(initialStepName))
            {
                SetSplashScreenState("Loading Saved Selection...");
                await managePricingStrategyViewModel.SetInitialSavedSelectionByNameAsync(initialStepName);
            }

            ShowSplashScreenImmediate("Loading Pricing Strategies...");
            SetSplashScreenState(
                $"Loading {pricingStrategyService.CurrentStrategySteps.Count} strategy steps...");
            BringWindowToFront();
            HideSplashScreenImmediate();

            await System.Threading.Tasks.Task.Yield();
            _ = DialogService_ManagePricingStrategyView.ShowDialog(
                null, "Manage Pricing Strategies", "Dialog", managePricingStrategyViewModel);

            // StrategyManagerDisplayed is cleared as soon as the dialog closes, before any
            // follow-up runs.
            StrategyManagerDisplayed = false;

            if (managePricingStrategyViewModel.SwitchToNewView)
            {
                // User explicitly clicked "Switch to New View" in the legacy dialog.
                // Reset session flag so ManagePricingStrategy reopens the new UI.
                _useSessionLegacyStrategyManager = false;
                // Each switch between the two dialogs adds another awaited nested call. Every view
                // model in the chain is disposed as the calls unwind.
                await ManagePricingStrategyV2();
                return;
            }

            if (!string.IsNullOrWhiteSpace(managePricingStrategyViewModel.ShowAffectedForStepName))
            {
                await ShowSkusForStrategyStepAsync(managePricingStrategyViewModel.ShowAffectedForStepName);
                return;
            }

            if (!string.IsNullOrEmpty(managePricingStrategyViewModel.LoadSavedSelectionName))
            {
                if (managePricingStrategyViewModel.LoadSavedSelectionName == "Custom Groups")
                {
                    await LoadCustomGroup();
                    return;
                }

                LoadedSavedSelectionName = managePricingStrategyViewModel.LoadSavedSelectionName;
                if (managePricingStrategyViewModel.LoadSavedSelectionOnClose)
                {
                    bool value = applicationSettingsService.GetValue(
                        ApplicationSettingKey.RememberGrouping, true);
                    await LoadSavedSelectionByNameAsync(
                        managePricingStrategyViewModel.LoadSavedSelectionName, value);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            managePricingStrategyViewModel?.Dispose();
            HideSplashScreen();
            BringWindowToFront();
        }
    }

    /// <summary>
    /// Does nothing unless DoButtonsWork is true. The Old Margin Rule text is refreshed before the
    /// dialog opens, and the view model is disposed right after the dialog closes.
    /// </summary>
    public async Task ManageSkuExceptions()
    {
        if (DoButtonsWork)
        {
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Loading Sku Exceptions...");
                // Update Old Margin Rule field before opening dialog so grid is fully populated when shown.
                await UpdateOldMarginRuleTextAsync();
                BringWindowToFront();
                SetSplashScreenState("Loading Sku Exceptions...");
                SkuLevelExceptionsViewModel model = DI.Get<SkuLevelExceptionsViewModel>();
                await model.InitializeSkuLevelExceptionsModelAsync(string.Empty);
                model.SetParentViewModel(this);
                HideSplashScreen();
                UICommand result = DialogService_ManageSkuLevelExceptions.ShowDialog(
                    Array.Empty<UICommand>(), "Manage Sku Level Exceptions", "Dialog", model);
                BringWindowToFront();
                model.Dispose();
                if (result != null)
                {
                    HideSplashScreen();
                }

                return;
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. The finally block still restores the window
                // and hides the splash.
                logger.LogError(ex, ex.Message);
                return;
            }
            finally
            {
                BringWindowToFront();
                HideSplashScreen();
            }
        }
    }

    /// <summary>
    /// Shows the MySQL scripts dialog and takes no follow-up action. There is no catch, so
    /// exceptions reach the caller after the window is brought forward.
    /// </summary>
    public async Task MySqlScriptsManager()
    {
        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Loading MYSQL Scripts Manager");
            MySqlScriptsManagerViewModel vm = DI.Get<MySqlScriptsManagerViewModel>();
            vm.SetParentViewModel(this);
            HideSplashScreen();
            BringWindowToFront();
            DialogService_MySqlScriptsManagerView.ShowDialog(
                null, "My SQL Scripts Manager", "Dialog", vm);
            BringWindowToFront();
            return;
        }
        finally
        {
            BringWindowToFront();
        }
    }

    public async Task OptionsEditMenuAsync()
    {
        // Every Options entry point here ends in OptionsEditNewAsync, which opens the Options
        // dialog with no initial tab.
        await OptionsEditAsync(false);
    }

    public async Task OptionsEditAsync(bool runningOptionsFromStartup = false)
    {
        await OptionsEditNewAsync();
    }

    /// <summary>
    /// Opens the legacy Options dialog (frmOptions). Kept for rollback only —
    /// invoked when the new OptionsView sets UseLegacyOptions after the user
    /// clicks the "View Legacy Options" link.
    /// </summary>
    public async Task OptionsEditLegacyAsync(bool runningOptionsFromStartup = false)
    {
        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Loading Options...");
            bool useCurrentGrouping = GetCurrentUseStoreGrouping();
            string VendorName = applicationSettingsService.LorraBexVendor.VendorTypeName;
            HideSplashScreen();
            frmOptions frmOptions = DI.Get<frmOptions>();
            // Demo licence caps the Support-only settings OFF in the legacy form too.
            frmOptions.ApplyDemoModeRestrictions(IsSupportMachine);
            // Setting the owner to the main window keeps the modal form tied to it.
            frmOptions.Owner = System.Windows.Application.Current.MainWindow;
            frmOptions.ShowDialog();
            BringWindowToFront();
            // After a switch, the new dialog's method runs its own refreshes. The return here
            // skips the menu and data-aging refresh at the end of this method, though the finally
            // block still runs first.
            if (frmOptions.SwitchToNewView)
            {
                HideSplashScreen();
                await OptionsEditNewAsync();
                return;
            }
        }

        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            // Runs on every path. It clears the pending future-price click state, reapplies the
            // column editing settings for future prices, and refreshes the licence if it has
            // expired.
            setFuturePriceOnClick = null;
            ApplyFuturePriceColumnEditingSettings();
            BringWindowToFront();
            HideSplashScreen();
            if (LicenseExpired)
            {
                await RefreshLicense();
            }
        }

        await RaiseMenuItemVisibilityAsync();
        await RefreshDataAgingIndicatorAsync();
    }

    /// <summary>
    /// DevExpress's Command attribute exposes this method as a bindable command on the view model.
    /// </summary>
    [Command]
    public Task OptionsEditNewAsync()
    {
        return OpenOptionsOnTabAsync(null);
    }

    /// <summary>
    /// Opens Options. When initialTab is given, it selects the first tab that is an instance of
    /// that type (subclasses included) and is visible. For example, passing a base tab type selects
    /// the first visible tab derived from it. If no tab matches, the dialog keeps its default
    /// selection.
    /// </summary>
    public async Task OpenOptionsOnTabAsync(Type initialTab)
    {
        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Loading Options...");
            OptionsViewModel vm = DI.Get<OptionsViewModel>();
            // IsSupportMachine is passed in so the view model can decide which settings to offer.
            await vm.InitializeAsync(IsSupportMachine);
            if (initialTab != null)
            {
                OptionsTabViewModelBase target = vm.Tabs?.FirstOrDefault(t => initialTab.IsInstanceOfType(t) && t.TabIsVisible);
                if (target != null)
                {
                    vm.SelectedTab = target;
                }
            }

            HideSplashScreen();
            BringWindowToFront();
            TrainingSignals.Raise("OptionsOpened");
            DialogService_OptionsView.ShowDialog(null, "Options", "Dialog", vm);
            BringWindowToFront();
            // After close, at most one follow-up branch runs: legacy handoff, main table mode
            // switch, vendor keying rebuild, or grain check plus selection-box rebuild.
            if (vm.UseLegacyOptions)
            {
                // User explicitly clicked "View Legacy Options" — open the rollback
                // frmOptions and skip any post-save side effects from the new dialog.
                HideSplashScreen();
                await OptionsEditLegacyAsync(false);
                return;
            }
            else if (vm.RequiresMainTableRebuild && vm.PendingSingleMainTableMode is bool targetSingleTable)
            {
                // Main Table Mode changed — move between the per-store table and
                // the combined table.
                await SwitchMainTableModeFromOptionsAsync(targetSingleTable);
            }
            else if (vm.RequiresVendorKeyingRebuild)
            {
                // Primary Vendor / Primary Store changed, or ObriTo was toggled,
                // so rebuild the main tables.
                await RebuildMainTablesAfterVendorKeyingChangeAsync();
            }
            else if (!await EnsureActiveGrainAfterOptionsAsync() &&
                     vm.RequiresSelectionBoxRebuild)
            {
                // Rebuild the selection boxes. Skipped when the active grain was
                // adopted above: that path already handled it.
                ShowSplashScreen();
                SetSplashScreenState("Updating selection lists...");
                await BuildSelectionBoxesAsync();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            setFuturePriceOnClick = null;
            ApplyFuturePriceColumnEditingSettings();
            BringWindowToFront();
            HideSplashScreen();
            if (LicenseExpired)
            {
                await RefreshLicense();
            }
        }

        await RaiseMenuItemVisibilityAsync();
        await RefreshDataAgingIndicatorAsync();
    }

    // Rebuilds the main tables after a Tools > Options save changes the vendor keying
    // (Primary Vendor, Primary Store, or ObriTo transitioned toggled on/off).
    // Queues the record count and MyVendorInfo post-update steps, then processes
    // the steps after PopulateMainDataset.
    private async Task RebuildMainTablesAfterVendorKeyingChangeAsync()
    {
        // Logs the primary vendor type and the ObriTo transitioned state.
        logger.LogInformation(
            "Options changed the vendor keying (Primary Vendor {Vendor}, ObriTo transitioned {Transitioned}); rebuilding the main tables",
            applicationSettingsService.PrimaryVendorType,
            applicationSettingsService.IsObriToTransitioned());
        // The splash stays up after this method returns. The caller's finally block hides it.
        ShowSplashScreen();
        SetSplashScreenState("Rebuilding main tables for the new vendor setup...");
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(
            PostUpdateProcessingStepType.RecordCount,
            PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(
            PostUpdateProcessingStepType.MyVendorInfo,
            PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
        await ProcessStepsAfterPopulateMainDataset();
    }

    // Moves the live main data between the per-store main table and the combined
    // table when Options changes Main Table Mode.
    private async Task SwitchMainTableModeFromOptionsAsync(bool targetSingleTable)
    {
        // The result message is shown with an Information icon on success and an Error icon
        // otherwise. When MessageBoxService is null, no message is shown.
        MainTableModeSwitchResult result = await SwitchMainTableModeCoreAsync(targetSingleTable);
        HideSplashScreen();
        MessageBoxService?.ShowMessage(
            result.Message,
            "Main Table Processing",
            MessageButton.OK,
            result.Success ? MessageIcon.Information : MessageIcon.Error);
    }

    // After an Options save: makes sure an active grain is set. Returns true when
    // the grain was adopted (the caller must then skip its own selection-box rebuild).
    private async Task<bool> EnsureActiveGrainAfterOptionsAsync()
    {
        // A null result means no grain was adopted, so it returns false without a message.
        MainTableModeSwitchResult result = await EnsureActiveGrainCoreAsync();
        HideSplashScreen();
        if (result == null)
        {
            return false;
        }

        MessageBoxService?.ShowMessage(
            result.Message,
            "Main Table Processing",
            MessageButton.OK,
            result.Success ? MessageIcon.Information : MessageIcon.Error);
        // Returns true even when result.Success is false, so a failed adoption also suppresses the
        // caller's selection-box rebuild.
        return true;
    }
    /// <summary>
    /// Resets FuturePrice to CurrentPrice, sets PSRule to 'GI' and appends 'GI|' to PSRuleHistory.
    /// This applies to non-discontinued SKUs with no pending price change whose effective price
    /// differs from their average retail across the group's stores. Stores count when not deleted
    /// and not excluded, matched by the character code of in_store. For example, CurrentPrice 10,
    /// FuturePrice 0 and store prices 9 and 12 give an average of 10.5, so the row is updated.
    /// Prices 9 and 11 average 10, so it is left alone.
    /// </summary>
    private async Task UpdateGroupStoreInconsistencyAsync(string mainTableName, string whereSQL, int storeGroupID)
    {
        // Every ] in the table name is doubled, so the name cannot close the bracketed identifier
        // early.
        string safeTableName = mainTableName?.Replace("]", "]]");
        string updateSQL = $@"
UPDATE [{safeTableName}]
SET FuturePrice = CurrentPrice, PSRule = 'GI', PSRuleHistory = ISNULL(PSRuleHistory,'')+'GI|'
--SELECT SKU, CurrentPrice as NewFuturePrice, PSRule = 'Group Inconsistency'
FROM [{safeTableName}] m
INNER JOIN (
SELECT in_item_number, AVG(in_retail_price) as AverageRetail FROM [Compass_IN] WHERE ASCII([in_store]) IN
    (
	    SELECT PosStoreCharOrdinal
	    FROM StoreManagerInfo
	    WHERE StoreGroupID = @StoreGroupID AND DeleteDate IS NULL AND Excluded = 0
    ) GROUP BY in_item_number
) c on c.in_item_number = m.SKU 
WHERE (ISNULL(m.FuturePrice,0) = 0 OR m.CurrentPrice = m.FuturePrice) AND c.AverageRetail <> ISNULL(NULLIF(m.FuturePrice,0), m.CurrentPrice) AND m.Discontinued = 0{(string.IsNullOrEmpty(whereSQL) ? string.Empty : " AND " + whereSQL)};";
        try
        {
            // Whatever whereSQL holds is appended after AND as given. Any failure of the update is
            // discarded and the method returns normally.
            _ = await databaseService.ExecuteAsync(updateSQL,
            new { StoreGroupID = storeGroupID }
            , commandTimeout: 300);
        }
        catch (Exception)
        {
        }
    }

    public async Task PrintAsync()
    {
        try
        {
            // Prints the visible rows. If none are visible, or VisibleData is null, it falls back
            // to the whole MainTableList.
            List<mainTable> mainTableList = (VisibleData?.OfType<MainTableViewModel>() ?? Array.Empty<MainTableViewModel>()).Select(x => x.AsmainTable).ToList();
            if (mainTableList.Count <= 0)
            {
                mainTableList = (MainTableList ?? new ObservableCollection<MainTableViewModel>()).Select(x => x.AsmainTable).ToList();
            }

            PrintViewModel model = DI.Get<PrintViewModel>();
            // A demo licence sets the export limit to 3. Otherwise the limit is null.
            model.DemoExportLimit = IsDemoLicense ? 3 : (int?)null;
            await model.InitializeAsync(mainTableList);
            model.SetParentViewModel(this);
            DialogService_PrintView.ShowDialog(null, "Print/Export", "Dialog", model);
            BringWindowToFront();
            if (!model.Cancelled)
            {
                // LabelMaster goes to label printing. Every other destination goes to record
                // printing.
                if (model.PrintDestination == PrintViewModel.PrintDestinationEnum.LabelMaster)
                {
                    await LabelMasterPrintAsync(model);
                }
                else
                {
                    await PrintRecordsAsync(model);
                }
            }

            // A loaded mailbox batch is stamped as printed only when the print dialog was not
            // cancelled. The status only ever moves up to 1, never down. The ID is cleared
            // afterwards, so a second print does not stamp the batch again.
            if (!model.Cancelled && DRAVEZAMailboxBatchIdLoaded > 0)
            {
                // PrintDate is written on each stamping. The status update has its own guard, so
                // for example status 0 becomes 1 while status 2 stays 2.
                _ = await databaseService.ExecuteAsync("UPDATE DRAVEZAMailBox_ExportBatch SET PrintDate = @PrintDate WHERE ID = @ID", new
                {
                    PrintDate = DateTime.Now,
                    ID = DRAVEZAMailboxBatchIdLoaded
                }, commandTimeout: 300);
                _ = await databaseService.ExecuteAsync("UPDATE DRAVEZAMailBox_ExportBatch SET BatchStatus = 1 WHERE ID = @ID AND BatchStatus < 1", new
                {
                    ID = DRAVEZAMailboxBatchIdLoaded
                }, commandTimeout: 300);
                DRAVEZAMailboxBatchIdLoaded = 0;
            }
            return;
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown. If a failure happens before the ID is cleared,
            // the loaded batch ID is left as it was.
            logger.LogError(ex, ex.Message);
            return;
        }
        finally
        {
            BringWindowToFront();
        }
    }

    /// <summary>
    /// Opens the support scripts dialog through the launcher, passing the service provider and the
    /// main window as owner. Failures are logged with a fixed message.
    /// </summary>
    public void SupportScripts()
    {
        try
        {
            BringWindowToFront();
            AlveTro.Startup.Services.SupportScriptsLauncher.Show(
                serviceProvider,
                System.Windows.Application.Current.MainWindow);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error opening Support Scripts dialog");
        }
        finally
        {
            BringWindowToFront();
        }
    }

}
