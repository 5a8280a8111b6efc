using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.Licensing;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services.SingleMainTable;
using AlveTro.Extensions;
using AlveTro.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    #region Compass import

    /// <summary>
    /// Processes the MySQL specific post Compass import script that updates the extended fields of a Store table
    /// </summary>
    /// <param name="mySqlStoreManagerInfoViewModel"></param>
    /// <param name="storemainTableName"></param>
    private async Task  ProcessMySqlCompassPostImportScriptAsync(StoreManagerInfo mySqlStoreManagerInfoViewModel, string storemainTableName)
    {
        // Awaiting a zero delay does not yield when it completes; it only keeps the method shaped
        // as async ahead of the awaited database calls.
        await Task.Delay(0);
        SetSplashScreenState($"Updating extended fields for Store {mySqlStoreManagerInfoViewModel.EpicorStoreChar}/{mySqlStoreManagerInfoViewModel.VendorStoreNumber}...");

        var compassTableName = "Compass_IN";

        var updateUserE1Sql = "UPDATE [" + storemainTableName + "] ";
        var joinClause = ($"FROM [{compassTableName}] c INNER JOIN [{storemainTableName}] m on m.[SKU] = c.[in_item_number] AND ASCII(c.in_store) = @PosStoreCharOrdinal ");
        // The CASE yields 'Y' or NULL while the right side is ISNULL'd to '', so NULL <> '' is
        // unknown and non-'D' rows are never rewritten by this statement; the trailing NULL-to-'N'
        // update fills them instead.
        var userE1Sql = updateUserE1Sql + " SET [UserE1] = CASE WHEN ISNULL(c.[in_item_number],'') LIKE '%D' THEN 'Y' ELSE NULL END " + joinClause + " WHERE CASE WHEN [in_item_number] LIKE '%D' THEN 'Y' ELSE NULL END <> ISNULL(m.[UserE1],''); ";
        var userE2Sql = updateUserE1Sql + " SET [UserE2] = ISNULL(c.[in_disc_item], 'N') " + joinClause + " WHERE ISNULL([in_disc_item], 'N') <> ISNULL(m.[UserE2],''); ";
        var userE3Sql = updateUserE1Sql + " SET [UserE3] = ISNULL(c.[in_discontinued], 'N') " + joinClause + " WHERE ISNULL([in_discontinued], 'N') <> ISNULL(m.[UserE3], ''); ";
      
        // These defaults run after the joined update in the same batch, so rows with no match in
        // the import table also end up as 'N' rather than NULL.
        var userE1Null = "UPDATE [" + storemainTableName + "] SET [UserE1] = 'N' WHERE [UserE1] IS NULL;";
        var userE2Null = "UPDATE [" + storemainTableName + "] SET [UserE2] = 'N' WHERE [UserE2] IS NULL;";
        var userE3Null = "UPDATE [" + storemainTableName + "] SET [UserE3] = 'N' WHERE [UserE3] IS NULL;";

        // Each field runs as its own batch with a 300-second timeout, so a slow store table fails
        // one field at a time rather than all three together.
        await databaseService.ExecuteAsync(userE1Sql + userE1Null, new { mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal }, commandTimeout: 300);
        await databaseService.ExecuteAsync(userE2Sql + userE2Null, new { mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal }, commandTimeout: 300);
        await databaseService.ExecuteAsync(userE3Sql + userE3Null, new { mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal }, commandTimeout: 300);

        // Only for these vendor types with the leading-I override on is a trailing 'D' stripped
        // before matching dates. For example, item 12345D is matched as 12345; every other
        // configuration matches the raw item number.
        var normalizedSkuForEpicorDateSql =
            applicationSettingsService.PrimaryVendorType
                is VendorTypeEnum.Old or VendorTypeEnum.RetailPOSSystem
            && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.EpicorRetitemIttypeOverrideLeadingI)
                ? "CASE WHEN c.[in_item_number] LIKE '%D' THEN LEFT(c.[in_item_number], LEN(c.[in_item_number]) - 1) ELSE c.[in_item_number] END"
                : "c.[in_item_number]";

        var restoreDate = await databaseService.ExecuteAsync(
            EpicorCompassSingleTableSql.RestoreCompassCreateDateForStoreTable(storemainTableName, normalizedSkuForEpicorDateSql),
            new { PosStoreCharOrdinal = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal },
            commandTimeout: 300);
        logger.LogInformation("Restored Epicor date added on {Rows} rows of {Table}", restoreDate, storemainTableName);

        var compassINXTableName = "Compass_INX";
        // The INX table is optional. A null query result is treated as an empty list, so a missing
        // table simply skips the UserE4 step instead of failing.
        var tableExists = ((await databaseService.QueryAsync<dynamic>(
            $"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{compassINXTableName}'",
            commandTimeout: 600)) ?? new List<dynamic>()).FirstOrDefault();

        if (tableExists is not null)
        {
            // The LEFT JOIN touches every row of the store table: a SKU that is present in INX for
            // this store becomes 'Y', and any other becomes 'N'. The item number is trimmed before
            // comparing.
            var updateUserE4Sql = $@"UPDATE [{storemainTableName}]
                         SET UserE4 = CASE WHEN inx.inx_item_number IS NULL THEN 'N' ELSE 'Y' END
	                     FROM [{storemainTableName}] m 
	                     LEFT OUTER JOIN [{compassINXTableName}] inx on TRIM(inx.inx_item_number) = m.SKU AND ASCII(inx.inx_store) = @PosStoreCharOrdinal ; ";
            var userE4Null = "UPDATE [" + storemainTableName + "] SET [UserE4] = 'N' WHERE [UserE4] IS NULL;";
            await databaseService.ExecuteAsync(updateUserE4Sql + userE4Null, new { mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal }, commandTimeout: 300);
        }
    }

    private async Task<bool> UseMySqlCompassImportAsync()
    {
        return await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.UseUnifiedEpicorInventorySingleTableFlow);
    }

    #endregion
    #region License handling
    #region Demo license detection

    public bool IsDemoLicense => LicenseActivationPolicy.RequiresActivation(
        applicationSettingsService.ApplicationLicense, IsDemoMode);
    #endregion
    #region License Activation View

    /// <summary>
    /// Wires up the license activation view.
    /// </summary>
    protected IDialogService DialogService_LicenseActivation => this.GetService<IDialogService>("LicenseActivationView");
    #endregion

    #region Activate My License (manual path)

    /// <summary>
    /// The View toolbar's "Activate My License" button. Runs an unthresholded
    /// activation through the same shared routine a gated action uses.
    /// </summary>
    [Command]
    public async Task ActivateMyLicenseAsync()
    {
        // An already active license gets a message here rather than silently doing nothing.
        if (!IsDemoLicense)
        {
            _ = MessageBoxService.ShowMessage(
                "Your AlveTro license is already active.",
                "Activate My License",
                MessageButton.OK,
                MessageIcon.Information);
            return;
        }

        if (await EnsureLicenseActiveForActionAsync(LicenseActivationTrigger.ActivateLicenseButtonClicked) == true)
        {
            _ = MessageBoxService.ShowMessage(
                "Your AlveTro license is now active. Thank you!",
                "Activate My License", MessageButton.OK, MessageIcon.Information);
        }
    }


    /// <summary>
    /// Activates the demo license before a demo-gated action proceeds, or for the View
    /// toolbar's "Activate My License" button with no threshold.
    ///
    /// Shows the activation dialog; on Accept it activates the license, refreshes the
    /// license validation, flips the demo bar off, and returns true. On Cancel or a
    /// declined/failed activation it shows a clear message and returns false — the
    /// caller must cancel its operation.
    ///
    /// A license that does not require activation bypasses all of this and returns true.
    /// </summary>
    public async Task<bool> EnsureLicenseActiveForActionAsync(LicenseActivationTrigger trigger,
        int? recordCount = null)
    {
        // Bypass first: a license that needs no activation at this record count returns true
        // without touching the dispatcher or showing any UI, so gated actions cost nothing for
        // licensed users.
        if (!LicenseActivationPolicy.RequiresActivation(
                applicationSettingsService.ApplicationLicense, IsDemoMode, recordCount))
            return true;

        // May be reached from a background task; any UI it touches has to hop onto the dispatcher.
        if (!Application.Current.Dispatcher.CheckAccess())
            return await Application.Current.Dispatcher.InvokeAsync(
                () => EnsureLicenseActiveForActionAsync(trigger, recordCount)).Task.Unwrap();

        var activationViewModel = AlveTro.Extensions.DI.Get<LicenseActivationViewModel>();
        activationViewModel.Initialize(trigger, recordCount);

        var acceptCommand = new UICommand
        {
            IsDefault = false,
            IsCancel = false,
            Caption = activationViewModel.ContinueCaption,
            Id = MessageBoxResult.Yes
        };
        var cancelCommand = new UICommand
        {
            IsDefault = true,
            IsCancel = true,
            Caption = "Cancel",
            Id = MessageBoxResult.Cancel
        };
        var commands = new List<UICommand> { acceptCommand, cancelCommand };

        // No silent proceed-without-activation path: anything but Accept cancels the caller's operation.
        var dialogResult = DialogService_LicenseActivation.ShowDialog(
            commands, "Activate AlveTro", activationViewModel);

        BringWindowToFront();

        // Reference equality is the test here, so only the accept command instance counts as
        // consent; closing the window or any other result is treated as a decline.
        if (!ReferenceEquals(dialogResult, acceptCommand))
        {
            logger.LogInformation(
                "Demo license activation declined ({Trigger}, {RecordCount} records); the action was not run",
                trigger, recordCount);
            return false;
        }

        ShowSplashScreen();
        SetSplashScreenState("Activating your AlveTro license...");
        Result<LicenseActivationResult> activationResult;
        // The finally block hides the splash even when the API call throws, so an exception never
        // leaves it on screen.
        try
        {
            activationResult = await apiClientService.ActivateLicenseAsync(activationViewModel.BuildRequest());
        }
        finally
        {
            HideSplashScreen();
        }

        // Normalise every failure shape (an unreachable API call, or a
        // non-success activation) to one readable reason before anything
        // acts on them.
        var activationFailure = activationResult.IsSuccess
            ? (activationResult.Value is { Success: true } ? null : activationResult.Value?.ErrorMessage ?? "The license could not be activated.")
            : activationResult.ErrorMessage;

        if (activationFailure is not null)
        {
            logger.LogWarning("Demo license activation failed ({Trigger}): {Failure}", trigger, activationFailure);
            _ = MessageBoxService.ShowMessage(
                $"Your AlveTro license could not be activated, so {LicenseActivationPolicy.ActionName(trigger)} did not run.\n\n" +
                $"What happened: {activationFailure}\n\n" +
                "Please check your internet connection and try again. If it keeps happening, contact support at support@vendor.example.",
                "License Not Activated", MessageButton.OK, MessageIcon.Warning);
            return false;
        }

        logger.LogInformation(
            "Demo license activated ({Trigger}); expires {Expiration:d}",
            trigger, activationResult.Value.ExpirationDate);

        // Refresh the license validation so from here on the app behaves as licensed.
        try
        {
            // A failed refresh is only logged. Activation already succeeded on the server, so the
            // caller still gets true and the in-memory update below still runs.
            await AlveTro.Extensions.DI.Get<AlveTro.Startup.Services.ILicenseValidationService>()
                .ValidateLicenseAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "License refresh after activation failed");
        }

        // Reflect the full license right away: clear the in-memory demo flag and carry
        // the freshly activated status and expiration into the license record.
        var license = applicationSettingsService.ApplicationLicense;
        // Only a license still flagged as demo is changed. The expiration moves only forward: a
        // returned date earlier than the stored one, or no date at all, leaves the stored date as
        // it is.
        if (license is { IsDemoStatus: true })
        {
            license.IsDemoStatus = false;
            license.LicenseStatusId = activationResult.Value.LicenseStatusId;
            if (activationResult.Value.ExpirationDate is { } expirationDate && expirationDate > license.ExpirationDate)
                license.ExpirationDate = expirationDate;

            applicationSettingsService.ApplicationLicense = license;
        }

        // IsDemoLicense is computed, not stored, so bound views only see the new state when this
        // change is raised by hand.
        RaisePropertiesChanged(nameof(IsDemoLicense));
        return true;
    }
    #endregion
    #endregion
    #region Load Saved Selection

    /// <summary>
    /// Shows the Load Saved Selection dialog and loads the chosen saved selection or custom group
    /// </summary>
    public async Task LoadSavedSelection()
    {
        try
        {
            await UpdateOldMarginRuleTextAsync();
            var loadSavedSelectionViewModel = DI.Get<LoadSavedSelectionViewModel>();

            if (!string.IsNullOrEmpty(LoadedSavedSelectionName))
                await loadSavedSelectionViewModel.SetInitialSavedSelectionNameAsync(LoadedSavedSelectionName);

            var loadCommand = new UICommand
            {
                Caption = "Load",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(_ => { }, _ => loadSavedSelectionViewModel.SelectedStrategyItem != null)
            };

            var cancelCommand = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            loadSavedSelectionViewModel.SetParentViewModel(this);

            BringWindowToFront();
            var dialogResult = DialogService_LoadSavedSelection.ShowDialog(
            new List<UICommand> { cancelCommand, loadCommand },
            "Load Saved Selection",
            "Dialog",
            loadSavedSelectionViewModel);

            BringWindowToFront();
            if (dialogResult == loadCommand)
            {
                // The "Custom Groups" entry is a fixed label, not a saved selection name, so it
                // goes down its own path and leaves LoadedSavedSelectionName as it was.
                if (loadSavedSelectionViewModel.SelectedStrategyItem.ItemText == "Custom Groups")
                {
                    await LoadCustomGroup();
                }
                else
                {
                    LoadedSavedSelectionName = loadSavedSelectionViewModel.SelectedStrategyItem.ItemText;
                    var refreshData = loadSavedSelectionViewModel.LoadSavedSelection_RefreshDataOnLoad;
                    await LoadSavedSelectionByNameAsync(loadSavedSelectionViewModel.SelectedStrategyItem.ItemText, refreshData);
                }
            }
            else
            {
                // Any result other than Load, cancel included, clears the remembered name, so the
                // next dialog opens with no preselection.
                LoadedSavedSelectionName = string.Empty;
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so this entry point never throws to its
            // caller.
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            BringWindowToFront();
        }
    }

    /// <summary>
    /// Records the outcome of gathering a comparison data set's multi-selections into the
    /// "un-loaded selections" dictionary: an empty <paramref name="unresolvedOperands"/> list clears any
    /// stale entry (everything the set needed resolved), anything else replaces the set's entry.
    /// </summary>
    private static void RecordComparisonLoadOutcome(
        Dictionary<string, string> unMatchedSelectionsDictionary,
        string key,
        List<string> unresolvedOperands)
    {
        // An empty list means everything resolved, so a stale entry is removed. Otherwise the
        // entry is overwritten with a comma-separated list, for example "A, B".
        if (unresolvedOperands.Count == 0)
            unMatchedSelectionsDictionary.Remove(key);
        else
            unMatchedSelectionsDictionary[key] = string.Join(", ", unresolvedOperands);
    }

    #endregion

    /// <summary>
    /// Shows the strategy load error action dialog and returns the selected action.  Persists the choice to user settings.
    /// When perExecutionPreference is non-null (e.g., headless scheduled runs) it takes precedence over the persisted application
    /// setting as the dialog's remembered selection.
    ///
    /// Second tuple element is <c>closedByCountdown</c> — true when the countdown fired and auto-closed the dialog,
    /// or when the dialog was not shown because the action is applied automatically.
    /// </summary>
    private (StrategyLoadErrorAction action, bool closedByCountdown) ShowStrategyLoadErrorDialog(string stepHeader, string errorDetails, StrategyLoadErrorAction? perExecutionPreference = null)
    {
        // A per-execution preference overrides the persisted setting even when that setting holds
        // a different action.
        var previouslySelectedAction = (perExecutionPreference ?? applicationSettingsService.GetEnum<StrategyLoadErrorAction>("StrategyLoadErrorAction"))?.ToDialogChoice();

        // If an action other than SKIP is set and the prompt is hidden on automation, apply it without showing the dialog
        if (previouslySelectedAction is not null && previouslySelectedAction != StrategyLoadErrorAction.Skip && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.StrategyLoadErrorHidePromptOnAutomation))
        {
            return (previouslySelectedAction.Value, ClosedByCountdown: true);
        }

        // Defaults to 10 seconds when the setting is absent.
        var countdownSeconds = applicationSettingsService.GetValue(ApplicationSettingKey.StrategyLoadErrorCountdownSeconds, 10);
        var errorViewModel = serviceProvider.GetRequiredService<StrategyLoadErrorViewModel>();
        errorViewModel.Initialize(stepHeader, errorDetails, previouslySelectedAction, countdownSeconds);

        var okCommand = new UICommand
        {
            IsCancel = false,
            IsDefault = true,
            Caption = "Accept and Continue",
            Command = new DelegateCommand<CancelEventArgs>(
                _ => errorViewModel.StopCountdown(),
                _ => true)
        };

        BringWindowToFront();
        // The dialog result is ignored. Its only command stops the countdown, so the outcome is
        // whatever the view model holds when the window closes, whether the user chose it or the
        // countdown expired.
        DialogService_StrategyLoadErrorView.ShowDialog(
            [okCommand],
            "Strategy Step Load Error",
            errorViewModel);
        BringWindowToFront();

        // Stopping again after the dialog returns covers a close that did not go through the OK
        // command.
        errorViewModel.StopCountdown();

        var selectedAction = errorViewModel.SelectedAction;
        try
        {
            // Whatever was chosen, including Skip, becomes the remembered action for the next
            // error, unless a per-execution preference overrides it.
            applicationSettingsService.SetEnum("StrategyLoadErrorAction", selectedAction);
        }
        catch (Exception ex)
        {
            // Settings persistence failure must never block the user's load action; swallow and continue.
            logger.LogWarning(ex, "Failed to save strategy load error preference");
        }

        return (selectedAction, errorViewModel.ClosedByCountdown);
    }

    private int CountSelectionPanelControls()
    {
        // Every UserControl in a DXTabItem content panel counts.
        try
        {
            // A null MainTabs counts as 0. Tabs whose content is not a Panel add nothing, and only
            // direct UserControl children are counted.
            return MainTabs?
                .Select(t => t.Content)
                .OfType<System.Windows.Controls.Panel>()
                .Sum(p => p.Children.OfType<System.Windows.Controls.UserControl>().Count()) ?? 0;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Unable to count selection panel controls");
            return 0;
        }
    }


    /// <summary>
    /// True when none of the selected values exists in any main table's own column, checked per filter field.
    /// Guards against empty/unsafe field names and empty result sets (nothing to check against); a query exception
    /// is caught and reported as false.
    /// </summary>
    private async Task<bool> AreAllValuesAbsentFromDataAsync(Dictionary<string, List<string>> fieldsToValues)
    {
        // False means that absence could not be proven. An empty map, an empty value list, no main
        // tables, a field name with characters other than letters, digits or '_', or any query
        // error all give false.
        if (fieldsToValues.Count == 0)
            return false;
        try
        {
            var tableNames = databaseService.MainTableNameList();
            if (tableNames.Count == 0)
                return false;
            foreach (var (fieldName, values) in fieldsToValues)
            {
                // The field name is placed in the SQL text directly, so it is limited to letters,
                // digits and underscores before it can reach the query.
                if (values.Count == 0 || !fieldName.All(c => char.IsLetterOrDigit(c) || c == '_'))
                    return false;
                foreach (var tableName in tableNames)
                {
                    // Grain scope: the pre-load membership check runs before the
                    // selections are applied, so it must scope by grain rather than rely on them.
                    var grainClause = databaseService.GrainScopeSql(tableName, "");
                    var grainAnd = string.IsNullOrEmpty(grainClause) ? string.Empty : " AND " + grainClause;
                    // Values are compared as text up to 100 characters. A single hit in any table
                    // for any field ends the search with false.
                    var sql = $"SELECT TOP 1 1 FROM [{tableName}] WHERE CAST([{fieldName}] AS NVARCHAR(100)) IN @Values{grainAnd};";
                    var found = await databaseService.QueryFirstOrDefaultAsync<int?>(sql, new { Values = values }, 600);
                    if (found.HasValue)
                        return false;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Unable to verify filter values against main tables; treating as a load failure");
            return false;
        }
    }

    /// <summary>
    /// Reports whether the scheduled-runner / preference path will resolve the strategy-load-error dialog before it displays.
    /// Mirrors the resolution order inside <see cref="ShowStrategyLoadErrorDialog"/>:
    ///   1. Per-execution preference (e.g., written by the scheduler from the strategy's own StrategyLoadErrorAction).
    ///   2. Persisted StrategyLoadErrorAction user setting.
    /// Returns false whenever the dialog would actually open.
    /// </summary>
    private bool WillAutoApplyStrategyLoadError(StrategyLoadErrorAction? perExecutionPreference)
    {
        // This must keep the same conditions as the early return in ShowStrategyLoadErrorDialog,
        // or callers will predict a dialog that never appears, or the reverse.
        var previouslySelectedAction = (perExecutionPreference ?? applicationSettingsService.GetEnum<StrategyLoadErrorAction>("StrategyLoadErrorAction"))?.ToDialogChoice();
        return previouslySelectedAction is not null
               && previouslySelectedAction != StrategyLoadErrorAction.Skip
               && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.StrategyLoadErrorHidePromptOnAutomation);
    }

    private string NewProductImportPath => Path.Combine(applicationSettingsService.GetAlveTroFolder(), "NewProductImport");

    #region New Product Import Results

    /// <summary>
    /// Wires up the NPI results view.
    /// </summary>
    protected IDialogService DialogService_NewProductImportResults => this.GetService<IDialogService>("NewProductImportResultsView");


    #endregion
}
