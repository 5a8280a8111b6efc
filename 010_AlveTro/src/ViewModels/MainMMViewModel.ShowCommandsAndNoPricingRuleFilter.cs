using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.ValreTra.UserControls;
using DevExpress.Xpf.Core;




namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {

    #region Methods

    [Command]
    public async Task ResetPosData()
    {
        var posName = applicationSettingsService.PointOfSaleSystemTypeName;

        // Ask for confirmation before any loading splash is shown.
        var isDravezaNonPos = applicationSettingsService.SkuVendorType() == VendorTypeEnum.DIT
            && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.TorlaTec;

        // The Do it Best mailbox wording applies only when the SKU vendor type is DIT and the
        // point of sale type is TorlaTec; every other setup gets the generic POS wording.
        var confirmationMessage = isDravezaNonPos
            ? "WARNING: Your store data was built from Do it Best mailbox downloads, not from a local Point of Sale system.\n\n" +
              "Resetting this data will require re-downloading and re-importing from the Do it Best mailbox, which may involve multiple steps.\n\n" +
              "This will delete all store data, mailbox data, and clear the main table.\n\n" +
              "For more information, visit:\nhttps://help.example/documents/database/resetting-data\n\n" +
              "Are you sure you want to continue?"
            : $"This will delete all {posName} Point of Sale data and clear the main table.\n\n" +
              $"You will need to re-import your POS data after this reset.\n\n" +
              $"For more information, visit:\nhttps://help.example/documents/database/resetting-data\n\n" +
              $"Are you sure you want to continue?";

        // Any answer other than Yes, including closing the box, leaves the data untouched and
        // shows no splash.
        if (MessageBoxService.ShowMessage(confirmationMessage, $"Reset {posName} Data?",
            MessageButton.YesNo, MessageIcon.Warning) != MessageResult.Yes)
        {
            return;
        }

        // Set only after the query and the reset both finish, so a failure skips the success
        // message; the error is logged and the user sees no dialog.
        var dataReset = false;
        ShowSplashScreen();
        try
        {
            SetSplashScreenState($"Resetting {posName} Point of Sale Data");

            // The per-store table count is read before the reset runs, because the reset drops
            // those tables and a count taken afterwards would always be zero.
            var droppedTableCount = await databaseService.QueryFirstOrDefaultAsync<int>(
                MeltaNex.CountPerStoreMainTablesSql(posName),
                commandTimeout: 600);
            await databaseService.ExecuteAsync(
                MeltaNex.ResetPosDataSql(posName),
                commandTimeout: 300);
            logger.LogInformation("Reset POS Data: dropped {Count} per-store {PosName} main tables.", droppedTableCount, posName);

            SetSplashScreenState($"{posName} Point of Sale Data Reset!");
            // The pause keeps the completion status visible on the splash for about one second
            // before it closes; it blocks the calling thread while it waits.
            Thread.Sleep(1000);
            HideSplashScreen();
            dataReset = true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error resetting POS data for {PosSystem}", posName);
            HideSplashScreen();
        }

        if (dataReset)
        {
            var resetMessage = isDravezaNonPos
                ? "Do it Best store data has been reset successfully.\n\n" +
                  "The main table is now empty and no data will be displayed until store data is re-imported.\n\n" +
                  "To rebuild your data, use the Manage Mailbox Data option to re-download your POSLoad file from the Do it Best mailbox."
                : $"{posName} Point of Sale data has been reset successfully.\n\n" +
                  $"The main table is now empty and no data will be displayed until " +
                  $"POS data is re-imported.\n\n" +
                  $"Please re-import your {posName} data to rebuild the main table.";
            MessageBoxService.ShowMessage(resetMessage, "POS Data Reset Complete", MessageButton.OK, MessageIcon.Information);
        }
    }

    /// <summary>
    /// The databaseName argument is not read anywhere in the shown body.
    /// </summary>
    public void RestartProgram(string databaseName = "")
    {
        IsBusy = true;
        // The path is read before the debugger check, though only the detached restart uses it.
        var appPath = PathHelper.AlveTroExeFilePath;

        // If debugger is attached, just close the application without restart
        if (Debugger.IsAttached)
        {
            // Close any splash screen that might be open
            HideSplashScreen();

            ShowNotification("Restart", "AlveTro will now restart!", "Please wait...");
            CloseApplication();
            return;
        }

        // Normal restart behavior - detached process approach
        ShowNotification("Restart", "AlveTro will now restart!", "Please wait...");

        // Start a completely detached process using cmd.exe
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            // /C tells cmd to carry out the command and then terminate.
            // choice waits one second, then START launches the program with an
            // empty title; the double quotes are critical for paths with spaces.
            Arguments = $"/C choice /C Y /N /D Y /T 1 & START \"\" \"{appPath}\"",
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        };

        // Start the cmd process and don't wait for it to exit
        // This allows the new AlveTro instance to be completely independent
        Process.Start(startInfo);

        // Close the current application
        CloseApplication();
    }

    #region Communication Test

    public void RunChangeSort()
    {
        if (!DoButtonsWork) return;
    }
    public void RunLoadWindowLayout()
    {
        if (!DoButtonsWork) return;
    }

    /// <summary>
    /// Tests communications with LorraBex servers with loading splash
    /// </summary>
    public async Task ShowCommunicationsTester()
    {
        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Testing Communications with LorraBex Servers");

            var result = await apiClientService.RunCommunicationsTestAsync();

            HideSplashScreen();

            // Show result in message box
            if (result.Contains("FAIL"))
            {
                MessageBoxService.ShowMessage(result, "Communication Test FAILURE", MessageButton.OK, MessageIcon.Error);
            }
            else
            {
                MessageBoxService.ShowMessage(result, "Communication Test SUCCESS", MessageButton.OK, MessageIcon.None);
            }
        }
        catch (Exception ex)
        {
            // An exception can come before the splash was ever shown; hiding it again here covers
            // both cases.
            HideSplashScreen();


            MessageBoxService.ShowMessage(ex.Message, "Communication Test FAILURE", MessageButton.OK, MessageIcon.Error);
        }
    }
    #endregion

    #region Data Aging View

    public async Task ShowDataAgingViewAsync()
    {
        if (!CanShowDataAgingView) return;

        // Names this call as the owner of the splash scope, so the close that follows is traced to
        // this dialog.
        const string DataAgingScopeOwner = nameof(ShowDataAgingViewAsync);
        // The splash must be gone before the modal dialog opens, or it would sit over the dialog.
        await EnsureSplashClosedAsync(DataAgingScopeOwner).ConfigureAwait(true);
        // The using block disposes the view model on every path, including the timeout and failure
        // returns.
        using (var dataAgingViewModel = DI.Get<DataAgingViewModel>())
        {
            try
            {
                // Initialization is bounded so a slow load skips the dialog instead of hanging.
                if (!await TaskTimeoutHelper.WaitOrTimeoutAsync(dataAgingViewModel.InitilizeAsync(), TimeSpan.FromSeconds(30)).ConfigureAwait(true))
                {
                    logger.LogWarning("Data Aging initialization timed out after 30s — skipping the dialog.");
                    return;
                }
                // The parent is set only after a successful initialization, so a dialog is never
                // shown with a half-loaded model.
                dataAgingViewModel.SetParentViewModel(this);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Data Aging initialization failed — skipping the dialog.");
                return;
            }

            await ShowModalAsync("Data Aging View", () =>
                DialogService_DataAgingView.ShowDialog(Array.Empty<UICommand>(), "Data Aging View", dataAgingViewModel))
                .ConfigureAwait(true);
            // Splash and busy state are logged after the dialog returns so a splash left stuck by
            // the dialog can be traced.
            logger.LogInformation(
                "Data Aging View returned — splashState={SplashState} pendingBusy={PendingBusy} phase='{Phase}'",
                SafeSplashState(), _pendingBusy, _lastLoggedSplashStatus);
        }
    }

    #endregion

    #region Filter Actions

    /// <summary>
    /// Loads saved selection "FP&gt;0" - Future Price greater than 0.00
    /// </summary>
    public async Task ShowGreaterThanZeroAsync()
    {
        if (!DoButtonsWork) return;

        ShowSplashScreen();
        SetSplashScreenState("Showing Future Price > 0.00");
        try
        {
            // The saved selection has two rules joined by "|": FuturePrice greater than 0 and
            // ACTIVE true, giving "FuturePrice~GREATER~0|ACTIVE~TRUE".
            List<string> ruleTextList = new()
                {
                    "FuturePrice~GREATER~0",
                    "ACTIVE~TRUE"
                };
            string ruleText = string.Join("|", ruleTextList);
            await LoadUIFromFromSavedSelectionNameStringAsync("FP>0", ruleText).ConfigureAwait(true);
            await ApplyFiltersAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            HideSplashScreen();
        }
    }

    #endregion
    #region Group SKU Detail View
    public void ShowGroupSkuDetailView()
    {
        try
        {
            // With store grouping off, the user gets a toast and no dialog opens.
            if (!databaseService.UseStoreGrouping)
            {
                ShowNotification("Store Grouping", "Is Not In Use", "");
                return;
            }
            var viewModel = DI.Get<GroupSkuDetailViewModel>();
            var cancelCommand = new UICommand
            {
                Id = MessageBoxResult.OK,
                Caption = "Close",
                IsCancel = true,
                IsDefault = false
            };
            var commands = new List<UICommand> { cancelCommand };
            DialogService_GroupSkuDetailView.ShowDialog(commands, "Group Sku Detail View", viewModel);
            // The main window is raised again once the modal dialog closes.
            BringWindowToFront();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }
    #endregion
    #region Logging

    public void ShowLogFiles()
    {
        if (!DoButtonsWork) return;
        try
        {
            ProcessHelper.StartProcess(
               PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.MainMM), "", null);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }
    #endregion

    #region Notifications

    public void ShowNotification(string header, string line1, string line2 = "")
    {
        // Headless runs have no toast surface; route the message to the reporter instead.
        if (IsHeadless)
        {
            headlessReporter?.Notify(header, line1, line2);
            return;
        }

        try
        {
            // The toast is shown fire-and-forget on the dispatcher; failures are
            // only logged because toasts are advisory.
            if (DefaultNotificationService is null) return;
            // Invoke runs the creation on the dispatcher, so this can be called from a background
            // thread.
            DispatcherService.Invoke(() =>
            {
                _ = DefaultNotificationService
                    .CreatePredefinedNotification(header, line1, line2)
                    .ShowAsync()
                    .ContinueWith(t =>
                    {
                        logger.LogDebug(t.Exception?.GetBaseException(),
                            "Toast notification could not be shown (Windows notifications may be disabled for this app).");
                    }, CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            });
        }
        catch (Exception)
        {
            // If notifications fail, don't let it crash the app
        }
    }

    public async Task ShowSkuDetailRC(object row)
    {
        // Any row that is not a MainTableViewModel, including null, is ignored.
        if (row is MainTableViewModel mainTableViewModel)
        {
            await ShowSkuDetail(mainTableViewModel.SKU, mainTableViewModel.StoreNumber);
        }

    }

    #endregion Notifications

    #region Skus Not In Strategy

    /// <summary>
    /// Toggles the "No Pricing Rule" filter on the currently eligible SKUs.
    /// A toggle, not a one-way switch: pressing it again while the filter is
    /// on clears it and resets the SKU type view.
    /// </summary>
    public async Task ShowSkusNotInStrategy()
    {
        // The new state is the opposite of the current one, read from both the flag and the
        // selection box, so a second press turns the filter off.
        await SetNoPricingRuleFilterAsync(!IsNoPricingRuleFilterOn());
    }

    /// <summary>
    /// Turns the "No Pricing Rule" filter on or off. On shows the blank-PS-Rule
    /// items within the current store selection; off removes it again.
    /// </summary>
    public async Task SetNoPricingRuleFilterAsync(bool on)
    {
        ShowSplashScreen();
        try
        {
            SetSplashScreenState(on
                ? "Showing SKUS NOT In Strategy"
                : "Clearing the No Pricing Rule filter");

            // When a PS Rule selection box exists, the filter is applied through
            // it; otherwise the flag carries the filter on its own.
            var noRuleFilterBox = FindNoPricingRuleFilterBox(out var noRuleFilterTabIndex);
            if (noRuleFilterBox is not null)
            {
                // A negative tab index means no tab was found, so the tab selection is left as it
                // is.
                if (on && noRuleFilterTabIndex >= 0)
                {
                    // Switch to the tab the box lives on so the filter is
                    // visibly at work.
                    SelectedTabIndex = noRuleFilterTabIndex;
                }
                // The flag is cleared when a box exists, so the selection box alone carries the
                // filter and the two cannot disagree.
                NoPricingRuleFilterActive = false;
                if (on)
                {
                    noRuleFilterBox.ListBoxDetail.SelectItemsInList(
                        new List<string> { "BLANK" }, MMListSelectionType.Include);
                    noRuleFilterBox.ScrollToValue("BLANK");
                }
                else
                {
                    noRuleFilterBox.DeselectAll();
                    noRuleFilterBox.ShowAllItems();
                }
            }
            else
            {
                NoPricingRuleFilterActive = on;
            }

            // Changing the SKU type view is a mode change; the reset must not
            // fire a second, competing search.
            SuppressSkuViewIndex = true;
            // Index 2 is the "ALL" SKU type view, matching the mapping used when a step is saved.
            VendorSkuTypeSelectedIndex = 2;
            SuppressSkuViewIndex = false;

            await ApplyFiltersAsync();

            // A null list counts as empty here.
            if (on && (MainTableList?.Count ?? 0) == 0)
            {
                // Close the splash first so it does not cover the notification.
                HideSplashScreen();
                ShowNotification(
                    "Every Item Was Covered",
                    $"Every SKU in the current selection was selected by at least one step of " +
                    $"'{ActiveStrategy}' the last time it ran.",
                    "Nothing was left unpriced.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            HideSplashScreen();
        }
    }

    /// <summary>
    /// Whether the "No Pricing Rule" filter is currently on: either the flag
    /// is set or the PS Rule selection box has a blank entry selected.
    /// </summary>
    private bool IsNoPricingRuleFilterOn()
    {
        if (NoPricingRuleFilterActive)
        {
            return true;
        }

        var box = FindNoPricingRuleFilterBox(out _);
        if (box is null)
        {
            return false;
        }
        var selected = box.ListBoxDetail.ValuesCurrentlySelected;
        // A blank value counts as selected whether shown as "BLANK", in any case and with padding,
        // or as an empty string; a null selection list counts as off.
        return selected?.Any(v =>
            v.Trim().Equals("BLANK", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(v))
            ?? false;
    }

    /// <summary>
    /// Finds the PS Rule selection box the filter toggles, scanning only the
    /// main table tabs' children and letting the policy pick the preferred box.
    /// </summary>
    private UC_MMSelectionBox FindNoPricingRuleFilterBox(out int tabIndex)
    {
        // Stays -1 whenever no box is returned.
        tabIndex = -1;

        // Candidate boxes by name, with the index of the tab each one sits on.
        var candidates = new Dictionary<string, (UC_MMSelectionBox Box, int TabIndex)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var index = 0;
            // A null tab list is treated as empty, so no boxes are found and null comes back.
            foreach (var tab in MainTabs ?? new ObservableCollection<DXTabItem>())
            {
                if (tab.Content is System.Windows.Controls.Panel panel)
                {
                    foreach (var child in panel.Children)
                    {
                        // Only direct children of a tab's Panel content are checked; boxes nested
                        // deeper are not found.
                        if (child is UC_MMSelectionBox box
                            && AlveTro.Common.Helper.NoPricingRuleFilterPolicy.BoxPreferenceOrder
                                .Contains(box.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            // When two tabs hold boxes with the same name, case ignored, the later
                            // tab wins.
                            candidates[box.Name] = (box, index);
                        }
                    }
                }
                // The index counts every tab, panel or not, so it matches the tab control's
                // position.
                index++;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not locate a PS Rule selection box");
            return null;
        }

        // The policy chooses among the names found; null means none of them is acceptable.
        var preferred = AlveTro.Common.Helper.NoPricingRuleFilterPolicy.PreferredBoxName(candidates.Keys);
        if (preferred is null)
        {
            return null;
        }
        tabIndex = candidates[preferred].TabIndex;
        return candidates[preferred].Box;
    }

    /// <summary>
    /// Whether the "No Pricing Rule" filter is toggled on while no PS Rule
    /// selection box is available to carry it.
    /// </summary>
    public virtual bool NoPricingRuleFilterActive { get; set; }

    /// <summary>
    /// Whether the pill currently offers a removable "No Pricing Rule" entry.
    /// </summary>
    public virtual bool NoPricingRuleFilterPillVisible { get; set; }

    /// <summary>
    /// Whether the "SKUs not in strategy" action is available. Answers from the
    /// last known snapshot so no database work runs on the UI thread.
    /// </summary>
    public bool CanShowSkusNotInStrategy()
    {
        // Null means availability has never been asked; it is set to false before the refresh
        // starts so later calls do not start another refresh.
        if (strategyResultsAvailable == null)
        {
            // Nothing has been asked yet, so the first request kicks off one
            // background refresh and answers from the last known value.
            strategyResultsAvailable = false;
            _ = RefreshStrategyResultsAvailabilityAsync();
        }

        // Stays false while a strategy run is in progress, whatever the last snapshot says.
        return DoButtonsWork && !strategyRunInProgress && strategyResultsAvailable == true;
    }

    /// <summary>
    /// Shows every SKU a particular strategy step selected the last time it
    /// ran, reading every store table in scope.
    /// </summary>
    public async Task ShowSkusForStrategyStepAsync(string stepName)
    {
        if (string.IsNullOrWhiteSpace(stepName))
        {
            return;
        }

        ShowSplashScreen();
        // The list is cleared before loading, so a failure leaves an empty table rather than the
        // previous results.
        MainTableList = new();
        try
        {
            SetSplashScreenState($"Showing Items Affected By '{stepName}'");

            var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
            // The step name goes in as a query parameter; only the table name is placed into the
            // SQL text.
            var parameters = AlveTro.Common.Helper.RoundingSql.PsRuleTouchedParameterValues(stepName);

            var mainTableList = new List<mainTable>();
            var showedCapacityMessage = false;
            foreach (var mainTableName in mainTableNamesToSearch)
            {
                // IndexOf gives the 1-based position, e.g. the 3rd of 10 tables reports 3/10; a
                // table name listed twice would report its first position.
                SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);
                // Any "]" in the table name is doubled so the name stays inside its square-bracket
                // quoting.
                var list = (await databaseService.QueryAsync<mainTable>(
                    $"SELECT * FROM [{mainTableName.Replace("]", "]]")}] WHERE " + AlveTro.Common.Helper.RoundingSql.PsRuleTouchedPredicate(), parameters))
                    ?.ToList() ?? new List<mainTable>();
                SetSplashScreenState($"Loading Skus for {mainTableName} [{list.Count} skus]");
                if (list.Count > 0)
                {
                    mainTableList.AddRange(list);
                }
                // The limit is checked after a table is added, so the list can go past the maximum
                // by up to one table before loading stops.
                if (mainTableList.Count > MaximimRecordsToLoad && !showedCapacityMessage)
                {
                    showedCapacityMessage = true;
                    ShowNotification("Maximim Records Exceeded", $"Maximum of {MaximimRecordsToLoad:n0} records can be loaded!", "Loading Cancelled!");
                    break;
                }
            }

            SuppressSkuViewIndex = true;
            VendorSkuTypeSelectedIndex = 2;
            SuppressSkuViewIndex = false;
            MainTableListType = MainTableListTypeEnum.StrategyStepAffected;
            // The rows already loaded are still shown even when loading stopped at the limit.
            MainTableList = GenerateMainTableViewModelsFrommainTableList(mainTableList);
            RaisePropertyChanged(nameof(RecordCountText));

            if (mainTableList.Count == 0)
            {
                // Close the splash first so it does not cover the notification.
                HideSplashScreen();
                ShowNotification(
                    "No Items Affected",
                    $"'{stepName}' did not price any items in the current store selection the last time the strategy ran.",
                    "Re-run the strategy, or widen the store selection, and try again.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            HideSplashScreen();
        }
    }

    #endregion

     /// <summary>
      /// Opens Manage Cost Breaks
      /// </summary>
      public async Task<bool> ManageCostBreaksAsync(ManageCostBreakMethod method, string costBreakName = "")
      {
          // There is no catch, so a failure goes to the caller; the finally still raises the
          // window, but the splash is not hidden on that path.
          try{
              ShowSplashScreen();
              SetSplashScreenState("Loading Cost Breaks");

              var CurrentSelectionFilters = GetFiltersDictionary();
              var tableNames = await databaseService.GetMainTablesToSearchAsync(CurrentSelectionFilters);
              var viewModel = DI.Get<CostBreakViewModel>();
              await viewModel.InitilizeAsync(method, tableNames, CurrentSelectionFilters, costBreakName);

            // A short pause after initialization, before the splash is hidden and the dialog
            // opens.
            await Task.Delay(300);
            viewModel.SetParentViewModel(this);
            HideSplashScreen();

            BringWindowToFront();
            // ShowDialog blocks until the dialog closes, so the timers are stopped only after
            // that.
            DialogService_CostBreakView.ShowDialog(null, "Manage Cost Breaks", viewModel);

            // Stop the dialog's background refresh timers so they
            // don't leak after the popup closes.
            viewModel.StopTimers();

            // Cost breaks are reloaded after any use of the dialog, since it may have added or
            // changed them.
            FuturePricePanel.LoadCostBreaks();

              // Only a SELECT call moves the chosen cost break into the future price panel; a new
              // entry resets the panel instead of using its name.
              if (viewModel.CostBreakModelSelected != null && method == ManageCostBreakMethod.SELECT)
              {
                  if (viewModel.CostBreakModelSelected.IsNew)
                  {
                      FuturePricePanel.ResetSelections();
                  }
                  else
                  {
                      FuturePricePanel.FutureSpecificCostBreakValue = viewModel.CostBreakModelSelected.Name;
                  }
              }
              return true;
          }
          finally
          {
              // Raise the main window back to the front once the dialog has closed.
              BringWindowToFront();
          }
      }
      /// <summary>
      /// Open min max strategy editor/manager
      /// </summary>
      /// <param name="method"></param>
      /// <returns></returns>
      public async Task<bool> ManageMinMaxStrategies(ManageMinMaxStrategyMethod method, string selectedStrategyName = "")
      {
          // Any exception here reaches the caller with the splash still showing, as this method
          // has no try block.
          ShowSplashScreen();
          SetSplashScreenState("Manage Min/Max Strategies");
          var viewModel = DI.Get<ManageMinMaxStrategiesViewModel>();

          await viewModel.InitilizeAsync(method);

          // Pre-select the specified strategy if provided
          viewModel.SetSelectedStrategyName(selectedStrategyName);

          await Task.Delay(300);
          HideSplashScreen();

          BringWindowToFront();
          DialogService_ManageMinMaxStrategies.ShowDialog(null, "Manage Min/Max Strategies", viewModel);
          if (viewModel.MinMaxStrategyViewModelSelected != null && method == ManageMinMaxStrategyMethod.Select)
          {
              FuturePricePanel.LoadMinMaxStrategyNames();
              if (viewModel.MinMaxStrategyViewModelSelected.IsNew)
              {
                  FuturePricePanel.ResetSelections();
              }
              else
              {
                  // The chosen min/max strategy name is written into the cost break value field.
                  FuturePricePanel.FutureSpecificCostBreakValue = viewModel.MinMaxStrategyViewModelSelected.Name;
              }

          }
          BringWindowToFront();
          return true;
      }

      public async Task ShowCostBreakModelAsync() => await ManageCostBreaksAsync(ManageCostBreakMethod.SELECT);
      public async Task ShowManageMinMaxStrategiesModelAsync() => await ManageMinMaxStrategies(ManageMinMaxStrategyMethod.Select);
    /// <summary>
    /// Manage Cost Breaks Clicked
    /// </summary>
    public async Task ManageCostBreaksClickedAsync() => await ManageCostBreaksAsync(ManageCostBreakMethod.Manage);

    #region Pricing Equation Analysis
    /// <summary>
    /// Opens the Pricing Equation Analysis dialog for the current selection.
    /// </summary>
    [Command]
    public async Task ShowPricingEquationAnalysisAsync()
    {
        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Loading Pricing Equation Analysis");

            var currentSelectionFilters = GetFiltersDictionary();
            var mainTableNames = await databaseService.GetMainTablesToSearchAsync(currentSelectionFilters);
            // No tables for the current selection means there is nothing to analyse, so the dialog
            // is not opened.
            if (mainTableNames.Count == 0)
            {
                HideSplashScreen();
                return;
            }

            var whereSql = selectionService.WhereMainTableSQL(currentSelectionFilters);

            var viewModel = DI.Get<PricingEquationViewModel>();
            // The splash update method is passed so the view model can report loading progress on
            // the splash.
            await viewModel.InitializeAsync(SetSplashScreenState, mainTableNames, whereSql);
            viewModel.SetParentViewModel(this);

            HideSplashScreen();

            BringWindowToFront();
            DialogService_PricingEquationView.ShowDialog(null, "Pricing Equation Analysis", viewModel);
            BringWindowToFront();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error opening Pricing Equation Analysis");
        }
        finally
        {
            HideSplashScreen();
            BringWindowToFront();
        }
    }

    #endregion

    #region A Manage Min/Max Strategies
    /// <summary>
    /// Opens the Manage Min/Max Strategies dialog without selection (for management)
    /// </summary>
    /// <returns></returns>
    public async Task ManageMinMaxStrategiesClickedAsync()
    {
        await ManageMinMaxStrategies(ManageMinMaxStrategyMethod.Manage);
        // Selection controls are reset after the manage dialog closes, whatever was done inside
        // it.
        ResetAllSelectionControls();
    }
    #endregion

    #endregion

    #region Fresh Stransction

    #region Transaction

    public async Task TakeSnapshot()
    {
        try
        {
            // This is always false, so the minimum margin step below never runs.
            var applyMarginAdjustments = false;
            var saveSelectionNameViewModel = GetSaveSelectionNameViewModel();
            if (saveSelectionNameViewModel is not null)
            {
                // The active strategy is switched before saving, so the step is saved into the
                // chosen strategy.
                if (saveSelectionNameViewModel.ReloadStrategy)
                {
                    globalFileConfigService.ActiveStrategyName = saveSelectionNameViewModel.StrategyName;
                }

                var stepNameToUse = saveSelectionNameViewModel.SelectionName; //use this for the step name
                var uiModel = new SavedSelectionUIModel
                {
                    selectionTabs = MainTabs,
                    priceLevels = PriceLevelList
                };
                uiModel.AddFuturePriceDetails(FuturePricePanel);

                uiModel.roundingScheme = roundingSchemeService.ActiveSchemeName;

                // Index 0 maps to "VEND", 1 to "NON", and any other value to "ALL".
                uiModel.vendorType = VendorSkuTypeSelectedIndex switch
                {
                    0 => "VEND",
                    1 => "NON",
                    _ => "ALL"
                };
                var ruleText = strategyFormulaService.GetSelectionFormula(uiModel);

                // "ALL" means no filter or action was chosen, so nothing is saved.
                if (ruleText != "ALL")
                {
                    // Every saved step gets the ACTIVE~TRUE rule added to the end of its rule
                    // text.
                    ruleText += "|ACTIVE~TRUE";
                    var stepFileSaveResult = await pricingStrategyService.SaveOrUpdateStrategyToActiveStrategyAsync(stepNameToUse, ruleText);
                    if (!stepFileSaveResult.IsSuccess)
                    {
                        MessageBoxService.ShowMessage($"Error Saving Selection: {stepFileSaveResult.ErrorMessage}", "Error", MessageButton.OK, MessageIcon.Error);
                        return;
                    }
                    var saveStrategyResult = stepFileSaveResult.Value;
                    LoadedSavedSelectionName = saveStrategyResult.StepName;
                    if (applyMarginAdjustments)
                    {
                        CalculateMinimumMargins();
                    }

                    // Any rule mentioning SnapshotMargin, in any case, also creates the snapshot
                    // margins under the step name.
                    if (ruleText.Contains("SnapshotMargin", StringComparison.OrdinalIgnoreCase))
                    {
                        await CreateSnapshotMarginAsync(stepNameToUse);
                        MessageBoxService.ShowMessage(
                            "Snapshot Margin Rules should be revised periodically.\n\n" +
                            "-Snapshot Rules WILL NOT automatically add new items to the selections.\n" +
                            "-Only items with a cost greater than zero will be included.\n" +
                            "-Snapshot rules can be updated by 'loading saved selection' and re-saving to update the rule.",
                            "Successfully Saved Snapshot Margins", MessageButton.OK, MessageIcon.Information);
                    }
                    else
                        ShowNotification("Successfully Saved Selections", $"Strategy step {LoadedSavedSelectionName} saved!", stepNameToUse);
                }
                else
                {
                    MessageBoxService.Show("No filters or actions selected!  Nothing to save!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            // Send the saved strategy to the cloud; the service logs its own failures.
            await backupService.SendStrategyToCloudAsync(coreSendIfDirty: false);
        }
    }

    #endregion Transaction
    #endregion
}
