/*
 * Resets the main screen's selection, sort and future-price state, builds the module and database
 * menus, and reports progress to the splash screen or, when headless, to headlessReporter. It also
 * marshals work onto the UI dispatcher and runs one-off data migrations against the database. Most
 * methods catch their own exceptions and log or drop them, so a failed step does not stop the ones
 * after it. ResetFuturePriceToZeroAsync is the exception: it rethrows to its caller. The splash
 * helpers feed ExecuteOnDispatcher, which runs work inline when headless, when there is no
 * dispatcher, or when already on the UI thread, and otherwise queues it.
 */
using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.LayoutControl;
using DevExpress.Xpf.Printing;
using DevExpress.XtraReports.Data;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.ComponentLicensing;
using AlveTro.Database;
using AlveTro.DataImport.Helpers;
using AlveTro.DXSplashScreen;
using AlveTro.Ftp;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Models.Menu;
using AlveTro.ValreTra.UserControls;
using AlveTro.Services;
using AlveTro.Services.Modules;
using AlveTro.Services.Theming;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using static DevExpress.Drawing.Printing.Internal.DXPageSizeInfo;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, System.IDisposable, IWhatsNewUi
{
    #region Methods

    /// <summary>
    /// Returns the screen to an unfiltered state: the group panel and SKU search are cleared, the
    /// list type goes back to Normal, and every selection box in every tab is deselected. After
    /// that the taxonomy, the future-price panel, the store summaries, the tab index and the main
    /// table list are reset.
    /// </summary>
    private void ResetAllSelectionControls()
    {
        ShowGroupPanel = false;
        SearchSku = string.Empty;
        MainTableListType = MainTableListTypeEnum.Normal;
        // Gives the loop below a collection to walk even if no tabs were ever created.
        MainTabs ??= new ObservableCollection<DXTabItem>();

        try
        {
            LoadedSavedSelectionName = string.Empty;
            NoPricingRuleFilterActive = false;
            NoPricingRuleFilterPillVisible = false;
            foreach (var tab in MainTabs)
            {
                // Each tab's content must be a Panel. If it is not, the cast throws, the outer
                // catch logs it, and the remaining reset steps after the loops are skipped.
                foreach (var contentControl in ((Panel)tab.Content).Children)
                {
                    // The per-control try lets one failing box be passed over without stopping the
                    // reset of the other boxes.
                    try
                    {
                        // Let's deselect all items in the selection box
                        if (contentControl is UC_MMSelectionBox userControl)
                        {
                            userControl.DeselectAll();
                            // Only this box type also gets its full item list restored; the price,
                            // cost, int and date boxes are only deselected.
                            userControl.ShowAllItems();
                            continue;
                        }

                        if (contentControl is UC_MMFPriceSelectionBox userControlFPrice)
                        {
                            userControlFPrice.DeselectAll();
                            continue;
                        }

                        if (contentControl is UC_MMCPriceSelectionBox userControlCPrice)
                        {
                            userControlCPrice.DeselectAll();
                            continue;
                        }

                        if (contentControl is UC_MMCostSelectionBox userControlCost)
                        {
                            userControlCost.DeselectAll();
                            continue;
                        }

                        if (contentControl is UC_MMIntSelectionBox userControlInt)
                        {
                            userControlInt.DeselectAll();
                            continue;
                        }

                        if (contentControl is UC_MMDateSelectionBox userControlDate)
                        {
                            userControlDate.DeselectAll();
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }

            // Runs after every box has been deselected, so it sees the cleared selections.
            ApplyDravezaTaxonomy(false, false);

            RaisePropertyChanged("RecordCountText");
            FuturePricePanel?.ResetSelections();
            StoreChangeSummaries = new ObservableCollection<StoreChangeSummary>();
            SelectedTabIndex = 0;
            // Replaces the collection rather than clearing it, so bindings pick up a new empty
            // list.
            MainTableList = new ObservableCollection<MainTableViewModel>();
            NoDecreasesChecked = false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }

        // Raised again outside the try so the record count text refreshes even when a step above
        // threw.
        RaisePropertyChanged("RecordCountText");
    }

    /// <summary>
    /// For every main table returned by the database service, runs the MeltaNex reset statement
    /// with the table's grain scope and updates the splash text and progress. resetRuleHistory is
    /// passed through to the statement builder.
    /// </summary>
    private async Task ResetFuturePriceToZeroAsync(bool resetRuleHistory,
        CancellationToken token = default)
    {
        try
        {
            // An empty filter dictionary is passed, so the search list is requested with no filter
            // criteria.
            var mainTableNamesToSearch =
                await databaseService.GetMainTablesToSearchAsync(
                    new Dictionary<string, List<string>>());

            foreach (string mainTableName in mainTableNamesToSearch)
            {
                SetSplashScreenState(
                    $"Resetting Future Prices for {mainTableName}");

                // IndexOf gives the 0-based position, so the third of five tables shows progress 3
                // of 5. A duplicate name reports the position of its first occurrence.
                SetSplashScreenProgress(
                    mainTableNamesToSearch.IndexOf(mainTableName) + 1,
                    mainTableNamesToSearch.Count);

                // Grain scope: reset must not overwrite a different outlet's pricing.
                await databaseService.ExecuteAsync(
                    MeltaNex.ResetFuturePriceForStore(
                        mainTableName,
                        string.Empty,
                        resetRuleHistory,
                        databaseService.GrainScopeSql(mainTableName, string.Empty)),
                    null,
                    null,
                    PricingStepCommandTimeout);

                // Cancellation is checked only after a table's statement has finished, so a cancel
                // request never interrupts a statement halfway through.
                token.ThrowIfCancellationRequested();
            }
        }
        catch (TaskCanceledException taskCanceledException)
        {
            // Both handlers rethrow unchanged, so cancellation and database errors reach the
            // caller with the tables done so far already reset.
            throw;
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// Sets all the sort sequences to the explicit -1 (cleared) value rather than null. 
    /// DO NOT set SortIndex to null as this breaks the binding and prevents the changes from applying.
    /// </summary>
    private void ResetSortSequence()
    {
        // Only columns that still carry a sort index are written, so already-cleared columns raise
        // no change. When MainTableColumns is null, nothing happens.
        if (MainTableColumns != null)
        {
            foreach (var c in from GridColumn x in MainTableColumns
                              where x.SortIndex != -1
                              select x)
            {
                c.SortIndex = -1;
            }
        }
    }


    /// <summary>
    /// Finds searchTerm, skips four characters from its start, reads up to the next '|', parses
    /// that text as a decimal and writes back the value divided by SKU_BATCH_SIZE. Example:
    /// ruleText "X|Am=250|Y" with searchTerm "|Am=" gives beforeAmount "X|Am=", amountValue "250"
    /// and afterAmount "|Y". A '|' must follow the amount, because the Substring calls depend on
    /// that position.
    /// </summary>
    private string RuleTextAmountToPercentage(string ruleText, string searchTerm)
    {
        // Find the position where "|5=" ends (after the 4 characters)
        int amountStart = ruleText.IndexOf(searchTerm) + 4;

        // Get the part before the amount (including "Amount=")
        string beforeAmount = ruleText.Substring(0, amountStart);

        // Find where the amount ends (next "|" character)
        int amountEnd = ruleText.IndexOf('|', beforeAmount.Length + 1);

        // Get the amount value
        string amountValue = ruleText.Substring(beforeAmount.Length, amountEnd - beforeAmount.Length);

        // Get everything after the amount
        string afterAmount = ruleText.Substring(beforeAmount.Length + (amountEnd - beforeAmount.Length));

        // Parse and divide the amount by 100
        if (decimal.TryParse(amountValue, out decimal originalAmount))
        {
            // The quotient keeps decimal precision, so the rebuilt text can contain a fractional
            // value. When the amount does not parse, the text is returned unchanged.
            decimal dividedAmount = originalAmount / SKU_BATCH_SIZE;

            // Reconstruct the string with the divided amount
            return $"{beforeAmount}{dividedAmount}{afterAmount}";
        }

        return ruleText; // Return original if amount couldn't be parsed
    }

    /// <summary>
    /// Creates a text file named Version {Current Version}.txt in C:\ProgramData\LorraBex\AlveTro\VersionHistory
    /// The file is either created in the folder or overwritten. The file contains the version and the last time the version was run.  
    /// This method also deletes all but the most recent ten version files.
    /// </summary>
    private void SaveApplicationVersion()
    {
        // Create a file name, it's the version name in a file
        try
        {
            // The file name is keyed by the SemVer string, so each run of the same version
            // rewrites one file.
            string versionHistoryFileName = "Version " + AlveTroVersionSettings.ProgramVersionSemVer + ".txt";

            // The D and T formats follow the current culture, so the recorded text varies with
            // regional settings.
            string fileContents =
                $"Application Version {AlveTroVersionSettings.ProgramVersionLong} was last run at {DateTime.Now:D} {DateTime.Now:T}";

            string versionHistoryFolder =
                Common.Helper.PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(
                    LorraBexApplicationType.Main, "VersionHistory");

            // Creates the folder on first run so the write below does not fail on a missing path.
            if (!Directory.Exists(versionHistoryFolder))
            {
                Directory.CreateDirectory(versionHistoryFolder);
            }

            string versionHistoryFilePath = Path.Combine(versionHistoryFolder, versionHistoryFileName);

            // Deletes the existing file first, with up to three retries if it is locked, before
            // writing it again.
            TryDeleteVersionFile(versionHistoryFilePath, 3);
            File.WriteAllText(versionHistoryFilePath, fileContents);

            // We need to remove any past Version History file, we only want to keep the most recent ten versions
            string[] allFiles = Directory.GetFiles(versionHistoryFolder, "Version*.txt");
            List<FileInfo> fileData = new List<FileInfo>();
            foreach (string file in allFiles)
            {
                FileInfo fi = new FileInfo(file);
                fileData.Add(fi);
            }

            // Sorts by last write time, newest first, and deletes everything past the tenth. The
            // file just written is among the newest, so it survives.
            foreach (var fi in fileData.OrderByDescending(x => x.LastWriteTime).Skip(10).ToList())
            {
                TryDeleteVersionFile(fi.FullName, 1);
            }
        }
        catch (Exception ex)
        {
            // Any I/O error, including one thrown by TryDeleteVersionFile for an exception type it
            // does not handle, is logged here and not rethrown, so startup continues.
            logger.LogError(ex, ex.Message);
        }
    }

    /// <summary>
    /// Deletes a version history file, retrying while it is locked. A file that stays locked is skipped.
    /// </summary>
    private void TryDeleteVersionFile(string path, int retries)
    {
        // Makes retries + 1 attempts in total. With retries 3, up to four deletes are tried. A
        // missing file counts as success.
        for (int attempt = 0; attempt <= retries; attempt++)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                // Between attempts the calling thread blocks for SKU_BATCH_SIZE milliseconds. No
                // wait follows the last attempt.
                if (attempt < retries)
                {
                    Thread.Sleep(SKU_BATCH_SIZE);
                    continue;
                }

                // Only access and I/O errors are retried and logged. Any other exception leaves
                // the loop and goes to the caller.
                logger.LogWarning(ex,
                    "Could not delete version history file {File} (in use or access denied) — skipping.", path);
            }
        }
    }

    /// <summary>
    /// Returns false when no view manager exists; otherwise returns whatever the view manager
    /// reports for the save.
    /// </summary>
    private bool SaveColumnViewChanges(List<ColumnChangeModel> list)
    {
        return viewManagerViewModel is not null && viewManagerViewModel.SaveColumnViewChanges(list);
    }

    /// <summary>
    /// Handles theme selection changes from both theme collections.
    /// This is the theme container changed handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SelectedThemeIsChanged(object sender, bool e)
    {
        // Acts only when the sender is a theme that is now checked. Unchecking a theme changes
        // nothing except the property notification at the end.
        if (sender is ApplicationThemeViewModel clickedTheme && clickedTheme.IsChecked)
        {
            //Uncheck all other themes
            foreach (ApplicationThemeViewModel theme in ApplicationThemeNames
                         .Where(x => x.ThemeName != clickedTheme.ThemeName)
                         .ToList())
            {
                theme.IsChecked = false;
            }

            //Change theme and save setting, using the deployed theme name
            string resolvedThemeName =
                DeployedThemeService.ResolveDeployedOrDefault(clickedTheme.ThemeName);
            // The resolved name can differ from the clicked name, and that resolved name is both
            // applied and saved as the active theme.
            DevExpress.Xpf.Core.ApplicationThemeHelper.ApplicationThemeName = resolvedThemeName;
            applicationSettingsService.ActiveThemeName = resolvedThemeName;
        }

        // Raised on every call, including unchecks, so the theme list bindings refresh.
        RaisePropertyChanged("ApplicationThemeNames");
    }

    /// <summary>
    /// Rebuilds the application/module menu from the authorization service, then the saved database
    /// list, then raises toolbar notifications. Each stage has its own try, so a failure in one
    /// stage does not skip the stages after it.
    /// </summary>
    private async Task SetDatabaseMenuItems()
    {
        // This early return also skips the database menu and the toolbar notifications below.
        if (!GlobalProperties.MenuBarEnabledInMainApp)
        {
            return;
        }

        try
        {
            AppModHeaderMenuItems.Clear();
            SetSplashScreenState("Loading Modules");

            // Clear out old menu items
            var header = new AppModHeaderMenu();
            // The header is added first, so it sits above every application menu.
            AppModHeaderMenuItems.Add(header);

            // Get distinct applications
            var auth = new AuthorizationBase(new UserDetails());

            // The application list request is given a five-second timeout.
            var apps = await auth.GetApps(TimeSpan.FromSeconds(5));

            foreach (var app in apps)
            {
                // Create a ribbonMenu item for each application
                var newMenu = new AppMenu();
                newMenu.InitViewModel(app.AuthorizationName, app.AuthorizationDescription);
                AppModHeaderMenuItems.Add(newMenu);

                SetSplashScreenState($"Loading {app.AuthorizationDescription}");
                // Asks ModuleRegistry for this application's modules, passing the current user
                // name, and attaches them as submenus.
                var availableModules =
                    ModuleRegistry.GetModules(app, currentUserLoginName: applicationSettingsService.UserName);
                newMenu.AddSubMenuItems(availableModules);
            }

            SetSplashScreenState("Done Loading Modules");
        }
        catch (HttpRequestException httpRequestException)
        {
            // Network failures get their own log and message text that points to the connection;
            // any other failure shows the generic message.
            logger.LogError(httpRequestException,
                $"{httpRequestException.Message}. Check VPN connection or contact technical support.");
            ShowError(
                $"{httpRequestException.Message}. Network connection error.  Stop and proceed to log file for details.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
            ShowError(ex.Message + ".  Stop and proceed to log file for details.");
        }

        // The recent-databases menu is rebuilt from the saved connections; the saved items carry
        // the check mark of the active database.
        try
        {
            // A null result from the settings service is treated as an empty list.
            var savedItems = applicationSettingsService.GetDatabaseMenuItems() ?? new List<DatabaseMenuItem>();
            // The collection is replaced on the UI thread because the menu is bound there. The
            // menu is shown only when at least one saved item exists.
            ExecuteOnDispatcher(() =>
            {
                DatabaseMenuItems = new ObservableCollection<DatabaseMenuItemViewModel>(savedItems.Select(DatabaseMenuItemViewModel.Create));
                ShowDatabaseMenuItems = DatabaseMenuItems.Count > 0;
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not rebuild the database menu");
        }

        try
        {
            // These notifications are raised whether or not the earlier stages succeeded.
            RaisePropertyChanged(nameof(ToolbarTypeToCreate));
            RaisePropertyChanged("IsFloatingPanelVisible");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }

    /// <summary>
    /// Fills in the user name and the three FTP address settings only where no value is stored yet.
    /// There is no await inside, so it finishes synchronously.
    /// </summary>
    private async Task SetDefaultAppSettingsAsync()
    {
        if (applicationSettingsService == null)
        {
            return;
        }

        // Adding this so that username text box is not null if New Windows account has been created.
        // If the value is null in the Gridcontextstore it wont' save so that's why we are doing this.
        SetDefaultIfEmpty(ApplicationSettingKey.UserUserName1TextEntry, applicationSettingsService.UserName);

        SetDefaultIfEmpty(ApplicationSettingKey.TransactionalImportsFTPAddress,
            AlveTroVersionSettings.TransactionalImportsFTPAddress);
        SetDefaultIfEmpty(ApplicationSettingKey.TimedImportsFTPAddress,
            AlveTroVersionSettings.TimedImportsFTPAddress);
        SetDefaultIfEmpty(ApplicationSettingKey.PriceBookAutoImportFTPAddress,
            AlveTroVersionSettings.PriceBookAutoImportFTPAddress);
    }

    private void SetDefaultIfEmpty(ApplicationSettingKey key, string defaultValue)
    {
        // A stored null or empty string counts as missing. Any non-empty value, even one that
        // differs from the default, is kept.
        if (string.IsNullOrEmpty(applicationSettingsService.GetValue(key, string.Empty)))
        {
            applicationSettingsService.SetValue(key, defaultValue);
        }
    }

    /// <summary>
    /// Applies one sort level to the first column whose field name matches, ignoring case.
    /// sortDirection 0 means ascending and any other value means descending. Unknown field names
    /// are ignored.
    /// </summary>
    private void SetSortField(string fieldName, int sortDirection, int sortIndex)
    {
        try
        {
            // If MainTableColumns is null, this throws and the catch below leaves the sort
            // untouched.
            var gridColumn = MainTableColumns.Where(x => x.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            if (gridColumn != null)
            {
                gridColumn.SortIndex = sortIndex;

                // Example: SetSortField("Sku", 1, 0) makes the Sku column the first sort level, in
                // descending order.
                if (sortDirection == 0)
                {
                    gridColumn.SortOrder = ColumnSortOrder.Ascending;
                }
                else
                {
                    gridColumn.SortOrder = ColumnSortOrder.Descending;
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Copies up to three sort choices from SortSequenceViewModel onto the grid columns as sort
    /// indexes 0, 1 and 2. Earlier sorts are not cleared here; ResetSortSequence does that.
    /// </summary>
    private void SetSortSequence()
    {
        if (MainTableColumns != null && SortSequenceViewModel != null)
        {
            try
            {
                // Sets the sort value to the column itself
                if (SortSequenceViewModel.SelectedField1 != null &&
                    SortSequenceViewModel.SelectedField1.FieldName != "<none>")
                {
                    SetSortField(SortSequenceViewModel.SelectedField1.FieldName,
                        SortSequenceViewModel.AscendingDescending1, 0);
                }

                if (SortSequenceViewModel.SelectedField2 != null &&
                    SortSequenceViewModel.SelectedField2.FieldName != "<none>")
                {
                    SetSortField(SortSequenceViewModel.SelectedField2.FieldName,
                        SortSequenceViewModel.AscendingDescending2, 1);
                }

                if (SortSequenceViewModel.SelectedField3 != null &&
                    SortSequenceViewModel.SelectedField3.FieldName != "<none>")
                {
                    SetSortField(SortSequenceViewModel.SelectedField3.FieldName,
                        SortSequenceViewModel.AscendingDescending3, 2);
                }
            }
            catch (Exception ex)
            {
            }
        }
    }

    /// <summary>
    /// Unpacks the event arguments and forwards them to the numeric overload.
    /// </summary>
    private void SetSplashScreenProgress(SetSplashScreenProgressEventArgs splashScreenProgressEventArgs)
    {
        SetSplashScreenProgress(splashScreenProgressEventArgs.Progress, splashScreenProgressEventArgs.MaxProgress);
    }

    /// <summary>
    /// In headless mode the raw values go to the headless reporter. Otherwise the values are
    /// clamped, scaled to a 0–100 range and posted to the splash view model at Background priority.
    /// </summary>
    private void SetSplashScreenProgress(double progress, double maxProgress)
    {
        // The headless branch returns before clamping, so the reporter can receive progress above
        // maxProgress.
        if (IsHeadless)
        {
            headlessReporter?.Progress(progress, maxProgress);
            return;
        }

        try
        {
            // Clamps progress so the bar never passes its maximum.
            progress = progress > maxProgress ? maxProgress : progress;

            // Convert progress to a percentage of maxProgress
            if (maxProgress > 0 && maxProgress != 100)
            {
                // Example: progress 3 of 8 becomes Math.Round(37.5), which is 38, of 100. A
                // maxProgress of 0 or less, or exactly 100, is passed through unscaled.
                progress = Math.Round(progress / maxProgress * 100);
                maxProgress = 100;
            }

            // pa stays null when the splash view model is not the extended type, and
            // ExecuteOnDispatcher then does nothing.
            Action pa = null;
            if (SplashScreenService.ViewModel is DXSplashScreenViewModelEx viewModel)
            {
                pa = () => viewModel.SetSplashScreenProgress(progress, maxProgress);
            }

            // Background priority lets other pending UI work run ahead of progress updates.
            ExecuteOnDispatcher(pa, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Fire-and-forget: runs the action now when headless, when there is no dispatcher, or when
    /// already on the UI thread. Otherwise it queues the action and returns at once. A null action
    /// is ignored.
    /// </summary>
    private void ExecuteOnDispatcher(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (action == null)
        {
            return;
        }

        try
        {
            // Headless: run inline on the single worker thread — there is no UI dispatcher.
            if (IsHeadless || dispatcher == null || dispatcher.CheckAccess())
            {
                // The inline path runs synchronously, so its exceptions are caught and logged just
                // below.
                action();
                return;
            }

            // Exceptions thrown later by a queued action surface on the dispatcher, not in this
            // catch.
            dispatcher.BeginInvoke(action, priority);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "ExecuteOnDispatcher failed.");
        }
    }

    /// <summary>
    /// Runs UI work on the dispatcher and returns a task that completes when it has run.
    /// </summary>
    private Task BeginInvokeOnUiAsync(Action action,
        DispatcherPriority priority = DispatcherPriority.Send)
    {
        // Unlike ExecuteOnDispatcher, this lets callers await completion, and it defaults to Send,
        // the highest priority.
        if (action == null)
        {
            return Task.CompletedTask;
        }

        // On the inline path, exceptions propagate straight to the caller rather than through the
        // returned task.
        if (IsHeadless || dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        // The task completes, or faults, when the dispatcher has run the action.
        return dispatcher.InvokeAsync(action, priority).Task;
    }

    /// <summary>
    /// Runs an async delegate on the UI thread and waits for its whole Task, logging any failure
    /// instead of rethrowing.
    /// </summary>
    private async Task ExecuteOnDispatcherAsync(Func<Task> actionAsync)
    {
        if (actionAsync == null)
        {
            return;
        }

        try
        {
            // There is no headless check here, so a present dispatcher on another thread is always
            // used.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                await actionAsync().ConfigureAwait(false);
                return;
            }

            // InvokeAsync of an async lambda yields a task of a task. Unwrap makes the wait cover
            // the delegate's full run, not only its first synchronous part. ApplicationIdle defers
            // the run until the UI is otherwise idle.
            await dispatcher.InvokeAsync(async () =>
            {
                await actionAsync().ConfigureAwait(false);
            }, DispatcherPriority.ApplicationIdle).Task.Unwrap().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "ExecuteOnDispatcherAsync failed.");
        }
    }

    /// <summary>
    /// Calls that pass one argument bind to this overload, because C# prefers a candidate with no
    /// omitted optional parameters. It passes a null substatus.
    /// </summary>
    private void SetSplashScreenState(string e)
    {
        SetSplashScreenState(e, null);
    }

    /// <summary>
    /// Logs the status, sends it to the headless reporter when headless, and otherwise posts it to
    /// the splash screen on the UI thread.
    /// </summary>
    private void SetSplashScreenState(string status, string substatus = null)
    {
        // Persistent trail: the log is the only record when no splash is visible.
        // Keep the message template constant and pass the status as an argument.
        if (!string.IsNullOrEmpty(status) &&
            !string.Equals(status, _lastLoggedSplashStatus, StringComparison.Ordinal))
        {
            // Only a change of status is logged, so repeated identical updates produce one log
            // entry. This happens before the headless check, so headless runs are logged too.
            _lastLoggedSplashStatus = status;
            logger.LogInformation("Splash phase: {Status}", status);
        }

        // Headless runs skip the splash screen completely, and the reporter also receives empty
        // statuses.
        if (IsHeadless)
        {
            headlessReporter?.State(status, substatus);
            return;
        }

        try
        {
            // Empty statuses, and calls made while no splash view model exists, update nothing on
            // screen.
            if (string.IsNullOrEmpty(status) || SplashScreenService?.ViewModel == null)
            {
                return;
            }

            // Updates must run on the UI thread.
            ExecuteOnDispatcher(() =>
            {
                // windowLoaded is read when the queued action runs, so a status posted before the
                // window has loaded is dropped, not held back.
                if (windowLoaded)
                {
                    UpdateInitializedSplashScreen(status, substatus);
                }
            }, DispatcherPriority.Normal);
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Writes the status to the extended splash view model; any other view model type is left
    /// unchanged.
    /// </summary>
    private void UpdateInitializedSplashScreen(string status, string substatus)
    {
        if (SplashScreenService.ViewModel is DXSplashScreenViewModelEx viewModel)
        {
            viewModel.Status = status;

            // An empty substatus leaves the previous substatus on screen.
            if (!string.IsNullOrEmpty(substatus))
            {
                viewModel.SubStatus = substatus;
            }
        }
    }

    private bool ShouldAddField(string fieldName)
    {
        return true;
    }

    /// <summary>
    /// Clears all filters, optionally limits the view to one active store, sets the SKU search and
    /// reloads the grid, logging any failure.
    /// </summary>
    private async Task ShowSkuInCenterGridAsync(string sku, string storeNumber)
    {
        try
        {
            ResetAllSelectionControls();

            // "ALL", in any letter case, skips the store filter. A null storeNumber throws here
            // and the error is logged.
            if (!storeNumber.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            {
                await LoadUIFromFromSavedSelectionNameStringAsync("QuickFind",
                    "StoreNumber~" + storeNumber + "|ACTIVE~TRUE");
            }

            // SearchSku is set after the reset and the saved-selection load, because
            // ResetAllSelectionControls empties it.
            SearchSku = sku;
            await RefreshDataAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }

    /// <summary>
    /// Once per system version, outside the debugger, removes leading zeros from store and member
    /// number columns in every table and in the StoreNumber favorites list. The result is true
    /// whenever the method returns.
    /// </summary>
    private async Task<bool> StoreNumberLeadingZeroFix()
    {
        var currentSystemVersion = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.CoalesceLogicApplied, "1.0.0.0");
        if (VersionComparer.IsUpdateRequired(currentSystemVersion,
                AlveTroVersionSettings.SystemVersion.ToString()) &&
            !Debugger.IsAttached)
        {
            // The new version is recorded before any work starts, so a failure below is not
            // retried on the next start.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.CoalesceLogicApplied,
                AlveTroVersionSettings.SystemVersion.ToString());

            try
            {
                SetSplashScreenState("Validating Store Number Formatting");
                // Finds every table column whose name contains StoreNumber or MemberNumber,
                // ordered by table and then column.
                var resultList =
                    await databaseService.QueryAsync<TableStoreNumberColumn>(
                        "SELECT t.name as TableName, c.name as ColumnName FROM Sys.columns c INNER JOIN sys.tables t on t.object_id = c.object_id where c.name Like '%StoreNumber%' or c.name Like '%MemberNumber%' ORDER BY t.name, c.name ");
                var tableColumns =
                    (resultList ?? new List<TableStoreNumberColumn>()).ToList();

                foreach (TableStoreNumberColumn tableColumn in tableColumns)
                {
                    // Progress is 1-based, for example 4 of 12 for the fourth column.
                    SetSplashScreenProgress(tableColumns.IndexOf(tableColumn) + 1, tableColumns.Count);

                    string updateDelete = string.Empty;
                    try
                    {
                        // Doubling ']' keeps names valid inside the [ ] brackets. The name used in
                        // the IF EXISTS string literal doubles single quotes instead.
                        string tableName = tableColumn.TableName.Replace("]", "]]");
                        string columnName = tableColumn.ColumnName.Replace("]", "]]");

                        // If it isn't set to another value in a table, there's no need to update that table
                        databaseService.AddToBlock(
                            $"IF EXISTS (SELECT * FROM sysobjects WHERE name = '{tableColumn.TableName.Replace("'", "''")}' and xtype = 'U') ",
                            false);

                        //Open block
                        databaseService.AddToBlock("BEGIN ", false);

                        // The named tables get a DELETE of rows whose value starts with '0'. Every
                        // other table, named below or not, gets the UPDATE.
                        switch (tableColumn.TableName.ToUpper())
                        {
                            case "DRAVEZA_COSTS":
                            case "MAINTABLE":
                            case "RMCOMPETITORSTORES":
                            case "RWEXCEPTIONS":
                            case "MINIMUMMARGINS":
                            case "LASTSTEPTOUCH":
                            case "STORE":
                            {
                                // Delete all these leading zeros as they aren't a store we communicate with.
                                databaseService.AddToBlock(
                                    $"  DELETE FROM [{tableName}] WHERE [{columnName}] LIKE '0%';",
                                    false);
                                // updateDelete only labels the log message. If a failure comes
                                // before this assignment, the log shows an empty action.
                                updateDelete = "Delete";

                                break;
                            }
                            case "IMPORTPROCESSING":
                            case "STOREGROUPDETAIL":
                            case "DIBMAILBOX_EXPORT":
                            case "DIBMAILBOX_EXPORTBATCH":
                            case "DIBMAILBOX_ITEMPRICING":
                            case "DIBMAILBOX_DELETEDITEMS":
                            case "DIBMAILBOX_DROPSHIPITEMS":
                            default:
                            {
                                // Strip the leading zeros
                                databaseService.AddToBlock(
                                    $"  UPDATE [{tableName}] SET [{columnName}] = SUBSTRING([{columnName}], PATINDEX('%[^0]%', [{columnName}]+'.'), LEN([{columnName}])) WHERE [{columnName}] Like '0%';",
                                    false);
                                // PATINDEX finds the first non-zero character, and the '.'
                                // appended to the value makes it non-zero when the whole value is
                                // zeros. Example: '0042' gives position 3 and becomes '42'. '000'
                                // gives position 4 and becomes an empty string.
                                updateDelete = "Update";

                                break;
                            }
                        }

                        //Close the block; Would be nice to put in a finally block
                        databaseService.AddToBlock("END ", false);

                        // The buffered IF EXISTS … BEGIN … END block runs as one batch, once per
                        // column.
                        await databaseService.ExecuteBlockAsync();
                    }
                    catch (Exception ex)
                    {
                        // A failed table is logged and the loop moves on to the next column.
                        logger.LogError(ex, "  UNABLE to " + updateDelete);
                    }
                }

                // SelectionLists is the source of the Favorites options in the UC_SelectionNameBox
                // control.  This fixes the Favorite Panel box selections, like deleting and whatnot
                var listSelections = await databaseService.QueryAsync<SelectionLists>(
                    "SELECT * FROM SelectionLists WHERE [SelectionListName] = 'StoreNumber';");
                // A null query result is treated as no rows, and the favorites step is skipped.
                var selectionLists = listSelections ?? new List<SelectionLists>();
                if (selectionLists.Any())
                {
                    List<string> itemTextList = selectionLists
                        .Where(x => !string.IsNullOrEmpty(x.ItemText) &&
                                    x.ItemText.StartsWith('0'))
                        .Select(x => x.ItemText).ToList();
                    if (itemTextList.Count > 0)
                    {
                        foreach (string itemText in itemTextList)
                        {
                            // Example: "007" becomes "7". "000" trims to an empty string and
                            // PadLeft restores "0".
                            string noZero = itemText.TrimStart('0')
                                .PadLeft(1, '0');

                            // Check if a ItemText string with no zeroes already exists. 
                            // If it doesn't exist then update this one
                            // If it exists delete this one
                            if (selectionLists
                                    .Where(x => x.ItemText != null &&
                                                x.ItemText.Equals(noZero,
                                                    StringComparison.OrdinalIgnoreCase))
                                    .Select(x => x.ItemText).ToList()
                                    .Count == 0)
                            {
                                // When no favorite with the trimmed text exists in the list loaded
                                // above, this row is renamed, and its ItemValue is set to the same
                                // text. Otherwise the zero-padded row is deleted.
                                await databaseService.ExecuteAsync(
                                    "UPDATE SelectionLists SET ItemText = @NoZero, ItemValue = @NoZero WHERE [SelectionListName] = 'StoreNumber' AND ItemText = @ItemText",
                                    new { ItemText = itemText, NoZero = noZero });
                            }
                            else
                            {
                                // This one is purging with 0's, so delete it
                                await databaseService.ExecuteAsync(
                                    "DELETE FROM SelectionLists WHERE [SelectionListName] = 'StoreNumber' AND ItemText = @ItemText",
                                    new { ItemText = itemText });
                            }
                        }
                    }
                }

                // ReSharper disable once EmptyGeneralCatchClause
            }
            catch (Exception ex)
            {
            }
        }

        // A false result is never produced; failures inside are logged or dropped.
        return true;
    }

    /// <summary>
    /// Fires when anything changes the filter criteria in a selection box.  This causes a full refresh. I should exempt a few of the options here, and create a secondary
    /// filter box for them. There are a bunch, the combo boxes and checkboxes.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="selectionBoxChangedEventArgs"></param>
    private void SelectionBox_OnMMSelectionBoxChanged(object sender,
        SelectionBoxChangedEventArgs selectionBoxChangedEventArgs)
    {
        // Handles a selection change in a box. It applies the DRAVEZA taxonomy for taxonomy
        // fields, clears the FuturePrice box for some User1/User2 changes, and keeps StoreNumber
        // and StoreGroup exclusive on one system type.
        string selectionBoxName = selectionBoxChangedEventArgs.BoxName;

        try
        {
            // The worklist factory reads Item*/DRAVEZA_Cost* selections per-key, so every
            // collapse-set field's boxes must be instantiated up front or those
            // selections would silently never apply in a fresh session.
            if (AlveTro.Common.Services.DravezaTaxonomy.DravezaTaxonomyIndex.TryGetField(selectionBoxName,
                    out var dravezaField))
            {
                // The taxonomy is applied only when the changed box is a DRAVEZA taxonomy field.
                ApplyDravezaTaxonomy(true, false);
            }

            // Only when the point-of-sale type is LightSpeedRetail, a selection made in a User1 or
            // User2 box of the NoneSelectable list type clears the FuturePrice box.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.LightSpeedRetail)
            {
                // Handle that a future price has been selected to make a future price bool control selectable if needed
                if (selectionBoxName.Equals("User1", StringComparison.OrdinalIgnoreCase) ||
                    selectionBoxName.Equals("User2", StringComparison.OrdinalIgnoreCase))
                {
                    if (sender is UC_MMSelectionBox selectionBox)
                    {
                        if (selectionBox.ListBoxDetail.MMSelectionListType == MMListSelectionType.NoneSelectable)
                        {
                            // A null selection list counts as no selection here, so FuturePrice is
                            // kept.
                            if (selectionBox.ListBoxDetail.ValuesCurrentlySelected?.Count > 0)
                            {
                                ResetSelectionBoxByFieldName("FuturePrice");
                            }
                        }
                    }
                }
            }

            // For customers with far larger stores models, select either from store number or store group
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.PclBmsSystems)
            {
                if (sender is UC_MMSelectionBox selectionBox)
                {
                    SelectionBoxDetail lb = selectionBox.DataContext as SelectionBoxDetail;
                    if (lb != null)
                    {
                        // `?.Count != 0` is also true when ItemsCurrentlySelected is null, so a
                        // box with no list still clears the other box.
                        if (lb.ItemsCurrentlySelected?.Count != 0)
                        {
                            // These names are compared with case, unlike the User1/User2 check
                            // above.
                            if (selectionBoxName == "StoreNumber")
                            {
                                ResetSelectionBoxByFieldName("StoreGroup");
                            }
                            else if (selectionBoxName == "StoreGroup")
                            {
                                ResetSelectionBoxByFieldName("StoreNumber");
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The log message is built as "Type.Method" from reflection, with empty parts when
            // either name is unavailable.
            var res = MethodBase.GetCurrentMethod();
            var name = res?.Name ?? string.Empty;
            var reflectedTypeName = res?.ReflectedType?.Name ?? string.Empty;
            logger.LogError(ex, reflectedTypeName + "." + name);
        }
    }

    /// <summary>
    /// Fix for settings used from October 2025 to March 2026 that applied future strategy ACTIONMINMAX as a default.  Most customers don't need the future price to be placed in the min and max columns by default 
    /// </summary>
    /// <returns></returns>
    private async Task FixTalveliaMi9MinMaxAsync()
    {
        // Only on the PclBmsSystems type, and only while the MergeFieldData setting is false, it
        // creates a "MaxLevel2Rounded" min/max strategy and repoints matching strategy settings to
        // it.
        if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.PclBmsSystems)
        {
            return;
        }

        // MergeFieldData defaults to false, so the step runs until it has once succeeded.
        var minMaxActiveSetting = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.MergeFieldData,false);
        if (!minMaxActiveSetting)
        {
            try
            {
                // A successful lookup means the strategy already exists. Nothing runs then and the
                // setting stays false, so the lookup repeats on each call.
                var currentMinMaxStrategyModelResult =
                    await minMaxService.GetMinMaxStrategyModelAsync("MaxLevel2Rounded");
                if (!currentMinMaxStrategyModelResult.IsSuccess)
                {
                    // The new strategy uses the Talvelia59 rounding scheme, with rounding on, and
                    // sets the value to price level 2.
                    var newMinMaxModel = new MinMaxStrategyModel
                        { ApplyRounding = true, Name = "MaxLevel2Rounded", 
                            RoundingSchemeName = "Talvelia59", SetToPriceLevelEnum = SetToPriceLevelEnum.Level2 };
                    var r = await minMaxService.SaveMinMaxStrategyModelAsync(newMinMaxModel);
                    if (r.IsSuccess)
                    {
                        // Example: "A~1|ACTIONMINMAX~TRUE|B~2" becomes
                        // "A~1|ACTIONMINMAX~MaxLevel2Rounded|B~2". When TRUE is the last entry,
                        // the ELSE branch adds nothing after the new value. Only OldBucketTest
                        // rows in the STRATEGIES section are touched.
                        string fixSql = @"
UPDATE GlobalFileConfig
SET Value = 
    SUBSTRING(Value, 1, CHARINDEX('|ACTIONMINMAX~', Value) - 1) +
    '|ACTIONMINMAX~MaxLevel2Rounded' +
    CASE 
        WHEN CHARINDEX('|', Value, CHARINDEX('|ACTIONMINMAX~', Value) + 1) > 0 
        THEN SUBSTRING(Value, 
                      CHARINDEX('|', Value, CHARINDEX('|ACTIONMINMAX~', Value) + 1), 
                      LEN(Value))
        ELSE ''
    END
WHERE Section = 'STRATEGIES' 
  AND Name = 'OldBucketTest' 
  AND Value LIKE '%|ACTIONMINMAX~TRUE%';";

                        await databaseService.ExecuteAsync(fixSql);

                        // The setting is set to true only after both the save and the update have
                        // run, so this step does not repeat after success.
                        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MergeFieldData, true.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                //ignore
            }
        }
    }

    #endregion
}
