/*
 * Gathers this view model's dialog and window plumbing and several menu actions that open modal
 * dialogs. Each dialog service property looks up a DevExpress service by its registered key on
 * every access, while the splash-screen and headless dispatcher services are cached in fields
 * after first use. The menu actions follow one pattern: build or resolve a child view model,
 * define Cancel and confirm UICommands, show the dialog between two BringWindowToFront calls, then
 * act only if the returned command is the confirm one. Catalog add and change-batch creation then
 * call database or batch services, showing a splash while they work and a message box or
 * notification afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using Microsoft.Extensions.Logging;
using AlveTro.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Services;
using AlveTro.DXSplashScreen;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Nothing here is cached: every read calls GetService with the key, so the key string must
    /// match the name the service was registered under in the view, or the lookup finds nothing.
    /// The same holds for each keyed dialog property in this class.
    /// </summary>
    protected IDialogService DialogService_CatalogAddItemsView => this.GetService<IDialogService>("CatalogAddItemsView");
    protected IDialogService DialogService_CheckForUpdates => this.GetService<IDialogService>("CheckForUpdatesView");
    protected IDialogService DialogService_VersionHistory => this.GetService<IDialogService>("VersionHistoryView");
    protected IDialogService DialogService_StoreNumberMatchUpView => this.GetService<IDialogService>("StoreNumberMatchUpView");
    protected IDialogService DialogService_ChooseDatabase => this.GetService<IDialogService>("ChooseDatabaseView");
    protected IDialogService DialogService_CostBreakView => this.GetService<IDialogService>("CostBreakView");
    protected IDialogService DialogService_PricingEquationView => this.GetService<IDialogService>("PricingEquationView");
    protected IDialogService DialogService_ManageMinMaxStrategies => this.GetService<IDialogService>("ManageMinMaxStrategiesView");
    protected IDialogService DialogService_CreateMailboxBatchView => this.GetService<IDialogService>("CreateMailboxBatchView");
    protected IDialogService DialogService_StoreImportSelectorView => this.GetService<IDialogService>("StoreImportSelectorView");
    protected IDialogService DialogService_StoreManagerView => this.GetService<IDialogService>("StoreManagerView");
    protected IDialogService DialogService_CustomGroupSelectView => this.GetService<IDialogService>("CustomGroupSelectView");
    protected IDialogService DialogService_DataAgingView => this.GetService<IDialogService>("DataAgingView");
    protected IDialogService DialogService_SubmitIssueView => this.GetService<IDialogService>("SubmitIssueView");
    protected IDialogService DialogService_SybefenCriticalPricingOptionsView => this.GetService<IDialogService>("SybefenCriticalPricingOptionsView");
    protected IDialogService DialogService_DatabaseNameView => this.GetService<IDialogService>("DatabaseNameView");
    protected IDialogService DialogService_DatabaseResetView => this.GetService<IDialogService>("DatabaseResetView");
    protected IDialogService DialogService_DataDiagnosticsView => this.GetService<IDialogService>("DataDiagnosticsView");
    protected IDialogService DialogService_MissingIndexRecommendationsView => this.GetService<IDialogService>("MissingIndexRecommendationsView");
    protected IDialogService DialogService_DRAVEZAFinalizeAndExportConfirmation => this.GetService<IDialogService>("DRAVEZAFinalizeAndExportConfirmationView");
    protected IDialogService DialogService_EditColumnsView => this.GetService<IDialogService>("EditColumnsView");
    protected IDialogService DialogService_EditSelectionBoxesView => this.GetService<IDialogService>("EditSelectionBoxesView");
    protected IDialogService DialogService_EditSortSequenceView => this.GetService<IDialogService>("EditSortSequenceView");
    protected IDialogService DialogService_EffectiveDate => this.GetService<IDialogService>("EffectiveDateView");
    protected IDialogService DialogService_EpicorThreeDigitStoreManager => this.GetService<IDialogService>("EpicorThreeDigitStoreManager");
    protected IDialogService DialogService_ExcelImporterMainView => this.GetService<IDialogService>("ExcelImporterMainView");
    protected IDialogService DialogService_FTPExportView => this.GetService<IDialogService>("FTPExportView");
    protected IDialogService DialogService_FTPImportView => this.GetService<IDialogService>("FTPImportView");
    protected IDialogService DialogService_FieldManagerView => this.GetService<IDialogService>("FieldManagerView");
    protected IDialogService DialogService_GetInputView => this.GetService<IDialogService>("GetInputView");
    protected IDialogService DialogService_GroupSkuDetailView => this.GetService<IDialogService>("GroupSkuDetailView");
    protected IDialogService DialogService_ImplementationPlanView => this.GetService<IDialogService>("ImplementationPlanView");
    protected IDialogService DialogService_DRAVEZAMailboxManagerView => this.GetService<IDialogService>("DRAVEZAMailboxManagerView");
    protected IDialogService DialogService_ImportFilesView => this.GetService<IDialogService>("ImportFilesView");
    protected IDialogService DialogService_LabelMasterView => this.GetService<IDialogService>("LabelMasterView");
    /// <summary>
    /// Looked up without a key, so it gets the default window service; the nullable type and the ?.
    /// in ActivateWindow let callers proceed quietly when none is attached.
    /// </summary>
    protected IWindowService? WindowService => this.GetService<IWindowService>();

    /// <summary>
    /// Activates the main window.
    /// </summary>
    public void ActivateWindow() => WindowService?.Activate();
    protected IDialogService DialogService_LoadSavedSelection => this.GetService<IDialogService>("LoadSavedSelectionView");
    protected IDialogService DialogService_DatabaseMaintenance => this.GetService<IDialogService>("DatabaseMaintenanceView");
    protected IDialogService DialogService_StrategyLoadErrorView => this.GetService<IDialogService>("StrategyLoadErrorView");
    protected IDialogService DialogService_DatabaseConfigurationView => this.GetService<IDialogService>("DatabaseConfigurationView");
    protected IDialogService DialogService_ManageCustomGroups => this.GetService<IDialogService>("ManageCustomGroupsView");
    protected IDialogService DialogService_ManageMailboxBatchView => this.GetService<IDialogService>("ManageMailboxBatchView");
    protected IDialogService DialogService_ManageSkuLevelExceptions => this.GetService<IDialogService>("SkuLevelExceptionsView");
    protected IDialogService DialogService_MySqlScriptsManagerView => this.GetService<IDialogService>("MySqlScriptsManagerView");
    protected IDialogService DialogService_OptionsView => this.GetService<IDialogService>("OptionsView");
    protected IDialogService DialogService_SupportIssuesView => this.GetService<IDialogService>("SupportIssuesView");
    protected IDialogService DialogService_CatalogLookupView => this.GetService<IDialogService>("CatalogLookupView");
    protected IDialogService DialogService_OneClickView => this.GetService<IDialogService>("OneClickView");
    protected IDialogService DialogService_PrintView => this.GetService<IDialogService>("PrintView");
    protected IDialogService DialogService_ProfitAnalyzerView => this.GetService<IDialogService>("ProfitAnalyzerView");
    protected IDialogService DialogService_StrategyAiResultView => this.GetService<IDialogService>("StrategyAiResultView");
    protected IDialogService DialogService_StrategyExecutionSummaryView => this.GetService<IDialogService>("StrategyExecutionSummaryView");
    protected IDialogService DialogService_RestoreDatabaseView => this.GetService<IDialogService>("RestoreDatabaseView");
    protected IDialogService DialogService_SupportDatabaseRestoreView => this.GetService<IDialogService>("SupportDatabaseRestoreView");
    protected IDialogService DialogService_ReplicateIssueFilesView => this.GetService<IDialogService>("ReplicateIssueFilesView");
    protected IDialogService DialogService_SubmitIssueResolvedView => this.GetService<IDialogService>("SubmitIssueResolvedView");
    protected IDialogService DialogService_ConfirmIssueFixView => this.GetService<IDialogService>("ConfirmIssueFixView");
    protected IDialogService DialogService_SubmitUserIssueResolvedView => this.GetService<IDialogService>("SubmitUserIssueResolvedView");
    protected IDialogService DialogService_SelectIssueToConfirmView => this.GetService<IDialogService>("SelectIssueToConfirmView");
    protected IDialogService DialogService_BeginWorkingOnIssueView => this.GetService<IDialogService>("BeginWorkingOnIssueView");
    protected IDialogService DialogService_RoundingEdit => this.GetService<IDialogService>("RoundingEditView");
    protected IDialogService DialogService_SaveSelection => this.GetService<IDialogService>("SaveSelectionView");
    protected IDialogService DialogService_SkuDetail => this.GetService<IDialogService>("SkuDetailView");
    protected IDialogService DialogService_SkuLookup => this.GetService<IDialogService>("SkuLookupView");
    protected IDialogService DialogService_SqlScriptsManagerView => this.GetService<IDialogService>("SqlScriptsManagerView");
    protected IDialogService DialogService_SQLServiceView => this.GetService<IDialogService>("SQLServiceView");
    protected IDialogService DialogService_StartupView => this.GetService<IDialogService>("StartupView");
    protected IDialogService DialogService_ManagePricingStrategyView => this.GetService<IDialogService>("ManagePricingStrategyView");
    protected IDialogService DialogService_ManagePricingStrategyV2View => this.GetService<IDialogService>("ManagePricingStrategyV2View");
    protected IDialogService DialogService_UpdateView => this.GetService<IDialogService>("UpdateView");
    protected IDialogService DialogService_DowngradeApplication => this.GetService<IDialogService>("DowngradeApplicationView");
    protected IDialogService DialogService_UpdateStatusView => this.GetService<IDialogService>("UpdateStatusView");
    protected IDialogService DialogService_UpdateSnoozeView => this.GetService<IDialogService>("UpdateSnoozeView");
    protected IDialogService DialogService_UpdateProblemView => this.GetService<IDialogService>("UpdateProblemView");
    protected IDialogService DialogService_PosImportFailureView => this.GetService<IDialogService>("PosImportFailureView");
    protected IDialogService DialogService_StopServiceForUpdateView => this.GetService<IDialogService>("StopServiceForUpdateView");
    protected IDialogService DialogService_ServiceInstallOfferView => this.GetService<IDialogService>("ServiceInstallOfferView");

    // Falls back to a headless dispatcher when none is registered.
    protected IDispatcherService DispatcherService => this.GetService<IDispatcherService>() ?? (headlessDispatcherService ??= new AlveTro.Services.Headless.HeadlessDispatcherService());
    protected IOpenFileDialogService OpenFileDialogService { get { return this.GetService<IOpenFileDialogService>(); } }
    protected ISaveFileDialogService SaveFileDialogService { get { return this.GetService<ISaveFileDialogService>(); } }

    // Resolved lazily with a progress view model.
    protected ISplashScreenManagerService SplashScreenService
    {
        // The lookup runs only while the cached field is null, so a failed or empty lookup is
        // retried on the next read, and callers can still get null back.
        get
        {
            if (splashScreenService == null)
            {
                try
                {
                    // The "progress" key picks out one specific splash manager, and a fresh
                    // DXSplashScreenViewModelEx is set on it once, at first successful resolution;
                    // later reads return the same instance without resetting its view model.
                    splashScreenService = this.GetService<ISplashScreenManagerService>("progress");
                    if (splashScreenService != null)
                        splashScreenService.ViewModel = new DXSplashScreenViewModelEx();
                }
                catch (Exception) { }
            }
            return splashScreenService;
        }
    }

    /// <summary>
    /// Lets the user pick vendor catalog items and, on confirm, adds them to the store. Errors are
    /// logged and shown rather than thrown, and the finally block brings the window forward and
    /// hides any splash immediately, even one shown by the add step.
    /// </summary>
    public async Task CatalogItemAdd()
    {
        try
        {
            // The yard list comes from tables the catalog service reports only when the
            // point-of-sale system uses main tables for the current store number; otherwise it
            // starts empty.
            var posYardNumberList = applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)
                ? newProductSpreadsheetService.GetYardNumbersWithMainTables()
                : new List<string>();

            // An empty list from either branch falls back to the configured store numbers. For
            // example, with UsePOSMainTable false the list is empty, so StoreNumberList is passed
            // to the dialog.
            if (posYardNumberList.Count == 0)
                posYardNumberList = applicationSettingsService.StoreNumberList;

            // Search and bulk lookup are passed as delegates, so the dialog view model queries
            // through this class's methods rather than through services of its own.
            var viewModel = CatalogAddItemsViewModel.Create(
                storeNumberList: posYardNumberList,
                searchCallback: searchText => SearchCatalogItemsAsync(searchText),
                bulkLookupCallback: skus => LookupCatalogSkusAsync(skus));

            viewModel.SetParentViewModel(this);

            // The execute action does nothing; the command exists only so its can-execute check
            // keeps the button disabled until AddItemList has at least one entry. The Id is left
            // unset, so the result is recognised by reference comparison below.
            var uiCommand1 = new UICommand
            {
                Caption = $"Add {applicationSettingsService?.PrimaryVendorName} Catalog Items",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                    x => { },
                    x => viewModel.AddItemList.Count > 0)
            };

            var uiCommand2 = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            BringWindowToFront();
            // Commands are passed Cancel first, then the add command, which sets their order in
            // the dialog; ShowDialog blocks until the dialog closes and returns the UICommand that
            // closed it.
            var result = DialogService_CatalogAddItemsView.ShowDialog(new[] { uiCommand2, uiCommand1 },
                $"Add {applicationSettingsService?.PrimaryVendorName} Catalog Items", "Dialog", viewModel);
            BringWindowToFront();

            // The check is reference equality with uiCommand1, so closing by Cancel, the window's
            // close button or Escape all skip the add.
            if (result == uiCommand1)
            {
                if (viewModel.AddItemList?.Count > 0)
                {
                    // The "DRAVEZAMailBox_POSLoad" table is truncated, if it exists, before
                    // AddCatalogItemsToStore runs, so that step starts from an empty table. ToList
                    // passes a separate list rather than the dialog's collection.
                    await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.MeltaNex.TruncateTableIfExistsSQL("DRAVEZAMailBox_POSLoad"));
                    await AddCatalogItemsToStore(viewModel.AddItemList.ToList());
                }
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "CatalogItemAdd failed");
            MessageBoxService.ShowMessage($"Add from Catalog failed: {e.Message}", "Error", MessageButton.OK, MessageIcon.Error);
        }
        finally
        {
            BringWindowToFront();
            HideSplashScreenImmediate();
        }
    }

    /// <summary>
    /// Only shows a warning message; no database selection takes place here.
    /// </summary>
    public void ChooseDatabase()
    {
        MessageBoxService.ShowMessage("This feature is currently disabled while we work on improvements. Please contact support if you need assistance.", "Feature Disabled", MessageButton.OK, MessageIcon.Warning);
    }

    /// <summary>
    /// Returns the service's result, or false if creation throws; in that case the error message is
    /// shown after the splash is hidden.
    /// </summary>
    private async Task<bool> CreateNewDatabaseWithConnectionStringAsync(string newDatabaseConnectionString)
    {
        this.ShowSplashScreen();
        this.SetSplashScreenState("Creating New Database");

        bool result;
        try
        {
            result = await this.databaseService.CreateNewDatabaseFromConnectionString(newDatabaseConnectionString);

        }
        catch (Exception ex)
        {
            this.HideSplashScreen();
            this.MessageBoxService.ShowMessage("Database Creation Failed\n\n" + ex.Message, "Create Database Error!", MessageButton.OK, MessageIcon.Error);

            this.HideSplashScreen();

            return false;
        }

        return result;
    }       

    /// <summary>
    /// Has no catch block, so exceptions from the dialog or batch service reach the caller after
    /// the finally block brings the window forward. It also returns without a dialog when
    /// MainTableList is null.
    /// </summary>
    public async Task CreateMailboxBatch()
    {
        try
        {            
            if (this.MainTableList == null)
                return;

            // get smaller dataset to work with

            ObservableCollection<mainTable> mainTableViewList = new ObservableCollection<mainTable>(this.MainTableList.Select(x => x.AsmainTable).ToList());

            CreateMailboxBatchViewModel viewModel = DI.Get<CreateMailboxBatchViewModel>();
            viewModel.Initialize(mainTableViewList);

            // The Create Batch button stays disabled until the user enters a non-empty
            // description, which is later passed to the batch service as the batch description.
            var uiCommand1 = new UICommand
            {
                Caption = "Create Batch",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                x => { },
                x => !string.IsNullOrEmpty(viewModel.Description))
            };

            var uiCommand2 = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false,
            };

            this.BringWindowToFront();
            var result = this.DialogService_CreateMailboxBatchView.ShowDialog(new[] { uiCommand2, uiCommand1 }, "Create Change Batch", "Dialog", viewModel);
            this.BringWindowToFront();

            if (result == uiCommand1)
            {
                // The splash stays up only for the batch-creation call and is hidden before the
                // result is inspected, so the message boxes below are not covered by it.
                this.ShowSplashScreen();
                this.SetSplashScreenState("Creating Change Batch...");

                DRAVEZACreateBatchResultModel createBatchResult = await this.dravezaMailboxBatchService.CreateDIBMMailboxBatchAsync(mainTableViewList, viewModel.Description);

                this.HideSplashScreen();

                // On an exception, the batches the result reports as created are deleted before
                // the error is shown, so a partial failure does not leave batches behind.
                if (createBatchResult.Exception != null)
                {
                    await dravezaMailboxBatchService.DeleteBatchesCreatedAsync(createBatchResult.BatchesCreated);
                    this.MessageBoxService.ShowMessage($"Error Creating Batch.\n\n" + createBatchResult.Exception.Message, "Batch Creation Error", MessageButton.OK, MessageIcon.Error);
                    return;
                }
                else if (createBatchResult.SuccessfullItemCount == 0)
                {
                    await dravezaMailboxBatchService.DeleteBatchesCreatedAsync(createBatchResult.BatchesCreated);
                    this.MessageBoxService.ShowMessage($"ZERO items were added to the Batch.\n\nThis could be a problem.", "Zero Batch Items", MessageButton.OK, MessageIcon.Warning);
                    return;
                }
                else // if Something Was added show success message
                {
                    // Reached only when there is no exception and at least one item succeeded; the
                    // notification shows that count.
                    this.ShowNotification("Change Batch Created", $"{createBatchResult.SuccessfullItemCount} Items");
                }
            }
        }
        finally
        {
            this.BringWindowToFront();
        }
    }

    /// <summary>
    /// Opens the diagnostics dialog with only a Close command, so the dialog's result is ignored
    /// and nothing runs afterwards.
    /// </summary>
    public void DataDiagnostics()
    {
        try
        {
            DataDiagnosticsViewModel viewModel = DI.Get<DataDiagnosticsViewModel>();

            var uiCommand2 = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Close",
                IsCancel = true,
                IsDefault = false,
            };

            this.BringWindowToFront();
            this.DialogService_DataDiagnosticsView.ShowDialog(new[] { uiCommand2 }, "Data Diagnostics", "Dialog", viewModel);
            this.BringWindowToFront();
        }
        finally
        {
            this.BringWindowToFront();
        }
    }

    /// <summary>
    /// Opens a read-only recommendations dialog, giving the child view model the data and the
    /// rebuild callback it needs before showing it.
    /// </summary>
    public void MissingIndexRecommendations()
    {
        try
        {

            // Populate
            MissingIndexRecommendationsViewModel viewModel = DI.Get<MissingIndexRecommendationsViewModel>();
            // The child view model gets the rebuild as a delegate, so the rebuild runs through
            // this class's query-store diagnostics service whenever the dialog invokes it, passing
            // true.
            viewModel.RebuildAllIndexesCallback = async () => await this.queryStoreDiagnosticsService.RebuildAllManagedIndexesAsync(true);
            // These values are set before ShowDialog, so the dialog has the active selection-box
            // field names and the main table names when it opens.
            viewModel.ActiveFieldNames = activeSelectionBoxFieldNames;
            viewModel.MainTableNames = databaseService.MainTableNameList(true);

            var uiCommand2 = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Close",
                IsCancel = true,
                IsDefault = false,
            };

            this.BringWindowToFront();
            this.DialogService_MissingIndexRecommendationsView.ShowDialog(new[] { uiCommand2 }, "Missing Index Recommendations", "Dialog", viewModel);
            this.BringWindowToFront();
        }
        finally
        {
            this.BringWindowToFront();
        }
    }
}
