/*
 * Handles the Tools and update menu commands of the main view model: guided SQL Server setup,
 * diagnostics, profit analysis, quick find, database optimize and reset, rounding schemes,
 * statistics, the SQL scripts manager, store-number matchup, downgrade and applying a downloaded
 * update. Most commands resolve a view model from DI, sometimes initialize it behind the splash
 * screen, set this as its parent and show it through a keyed dialog service, calling
 * BringWindowToFront around the dialog. SqlServerSetupAsync can reconnect the application to
 * another database and then hands the requested maintenance to RunRequestedMaintenanceAsync, which
 * calls DatabaseMaintenance, DatabaseOptimizeAsync or ResetDatabase. ApplyDownloadedUpdate drives
 * the auto-update service and shares _lastReportedUpdatePercent with ReportDownloadProgress so
 * that the splash text changes only when the percentage changes.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.ConfigurationServices.Models;
using AlveTro.Startup.Services;
using AlveTro.Startup.ViewModels;
using AlveTro.Startup.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Views;
using IDatabaseConnectionService = AlveTro.Startup.Services.IDatabaseConnectionService;
using AlveTro.Server.Operations;
using AlveTro.Views.DowngradeApplication;


namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Declared virtual so that, when this view model is created as a DevExpress POCO view
        /// model, the generated subclass can raise change notifications for the property.
        /// </summary>
        public virtual bool WaitIndicatorVisible { get; set; }

        /// <summary>
        /// Shows the guided setup window modally over the main window, then acts on what the setup
        /// view model recorded, in order: it invalidates the scanner cache, offers database setup
        /// on a newly installed instance, reopens the connect form for a requested existing
        /// database, and finally runs the requested maintenance. The new-instance branch and the
        /// requested-connection branch are checked independently, so both can run in one call.
        /// Exceptions are logged and not rethrown, and the main window is brought to the front
        /// whatever happens.
        /// </summary>
        [Command]
        public async Task SqlServerSetupAsync()
        {
            try
            {
                var setupVm = DI.Get<SqlServerSetupViewModel>();
                var setupWindow = new SqlServerSetupWindow(setupVm)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };
                setupWindow.ShowDialog();

                // After the setup tool has changed SQL Server, the scanner's cached results are
                // dropped so that its next use rescans instead of reusing the old list.
                if (setupVm.SqlChanged)
                {
                    DI.Get<ISqlServerScannerService>().InvalidateCache();
                }

                // If the user added a new SQL Server instance, offer to set AlveTro up on it now.
                if (setupVm.CompletedSuccessfully && setupVm.InstalledNewInstance && setupVm.InstalledServerName != null)
                {
                    // Only a Yes answer counts as acceptance; No or closing the box skips the
                    // new-instance setup.
                    var offerSetup = MessageBoxService.Show(
                        $"SQL Server is ready at {setupVm.InstalledServerName}.\n\nSet up your AlveTro database on the new instance now?",
                        "SQL Server Tools", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
                        == System.Windows.MessageBoxResult.Yes;

                    if (offerSetup)
                    {
                        var connectionService = DI.Get<IDatabaseConnectionService>();
                        // The new instance is opened with Windows authentication, empty
                        // credentials and no current database, so the user picks or creates the
                        // database in the connect window.
                        var result = await connectionService.ShowDatabaseConnectionWindowAsync(
                            serverName: setupVm.InstalledServerName,
                            isNewInstance: true,
                            useWindowsAuth: true,
                            userName: string.Empty,
                            password: string.Empty,
                            currentDatabaseName: string.Empty);

                        // The application is reconfigured only when the window reports both
                        // success and a changed connection; a successful run that kept the same
                        // connection leaves everything as it is.
                        if (result.Success && result.ConnectionChanged)
                        {
                            await ReconfigureApplicationWithNewDatabaseAsync(result);
                        }
                    }
                }

                // The user asked to point the app at a specific already-existing database.
                var requestedConnection = setupVm.RequestedConnection;
                if (requestedConnection != null)
                {
                    var connectionProvider = DI.Get<IConnectionStringProvider>();
                    // The active connection string is captured before the form opens so that a
                    // change can still be detected if the window's result does not flag it.
                    string connectionBefore = connectionProvider.ActiveConnectionString;

                    var connectionService = DI.Get<IDatabaseConnectionService>();
                    // Windows authentication is chosen whenever LoginName is null or empty; for
                    // example, a request with LoginName "" opens the form with Windows auth and an
                    // empty user name.
                    var result = await connectionService.ShowDatabaseConnectionWindowAsync(
                        serverName: requestedConnection.ServerName,
                        useWindowsAuth: string.IsNullOrEmpty(requestedConnection.LoginName),
                        userName: requestedConnection.LoginName,
                        password: requestedConnection.Password,
                        currentDatabaseName: requestedConnection.DatabaseName,
                        // Re-open the Connect form pre-filled so the user can complete it.
                        autoConnect: false);

                    // Ordinal comparison, so any difference in the string, even letter case,
                    // counts as a changed connection.
                    bool connectionChanged = !string.Equals(connectionBefore,
                        connectionProvider.ActiveConnectionString, StringComparison.Ordinal);

                    // Reconfigures when the form succeeded and either its own flag or the
                    // before/after comparison shows a change.
                    if (result.Success && (result.ConnectionChanged || connectionChanged))
                    {
                        await ReconfigureApplicationWithNewDatabaseAsync(result);
                    }
                }

                // Then run any maintenance the user asked for.
                await RunRequestedMaintenanceAsync(setupVm.RequestedMaintenance);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error opening guided SQL Server Setup");
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// A null request means no maintenance was asked for and nothing runs; a value matching no
        /// case also does nothing. ResetDatabase is synchronous and is not awaited.
        /// </summary>
        private async Task RunRequestedMaintenanceAsync(DatabaseMaintenanceRequest? request)
        {
            if (request == null) return;
            switch (request.Value)
            {
                case DatabaseMaintenanceRequest.RunMaintenanceScripts:
                    await DatabaseMaintenance();
                    break;
                case DatabaseMaintenanceRequest.OptimizeShrink:
                    await DatabaseOptimizeAsync();
                    break;
                case DatabaseMaintenanceRequest.ResetDatabase:
                    ResetDatabase();
                    break;
            }
        }

        /// <summary>
        /// Runs synchronously. A successful authorization is remembered in _diagnosticsAuthorized
        /// for the life of this view model, so later launches skip the prompt; a failed one returns
        /// without launching and without setting the flag.
        /// </summary>
        [Command]
        public void LaunchDiagnosticsAsync()
        {
            try
            {
                // Same support-authorization gate the Support tool uses. The gate is unlocked
                // once, here, and the launched tool is told to skip its own check.
                if (!_diagnosticsAuthorized)
                {
                    if (!GetAuthorization("<support-password>")) return;

                    _diagnosticsAuthorized = true;
                }

                // The executable is looked up only in the application's base directory; if it is
                // missing the user gets a notification and nothing is started.
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "AlveTroDiagnostics.exe");
                if (!File.Exists(path))
                {
                    ShowNotification("AlveTro Diagnostics",
                        "AlveTroDiagnostics.exe not found in the application folder.",
                        string.Empty);
                    return;
                }

                // Started through the shell, and the argument is how the launched tool learns that
                // authorization has already been done here. Any exception from starting it is
                // caught and logged below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = "--mm-authorized",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error launching Diagnostics tool");
            }
        }

        /// <summary>
        /// Resolves the dialog service registered under the key "SystemDiagnosticsView" on every
        /// access.
        /// </summary>
        protected IDialogService DialogService_SystemDiagnostics => GetService<IDialogService>("SystemDiagnosticsView");

        /// <summary>
        /// Diagnostics are collected before the dialog opens, so the view shows finished data. The
        /// only button is Close, marked both cancel and default, so Enter and Escape both dismiss
        /// it.
        /// </summary>
        [Command]
        public async Task SystemDiagnosticsAsync()
        {
            try
            {
                var vm = DI.Get<SystemDiagnosticsViewModel>();
                await vm.CollectDiagnosticsAsync();

                UICommand closeCommand = new UICommand
                {
                    Id = System.Windows.MessageBoxResult.Cancel,
                    Caption = "Close",
                    IsCancel = true,
                    IsDefault = true
                };

                BringWindowToFront();
                DialogService_SystemDiagnostics.ShowDialog([closeCommand], "System Diagnostics", "Dialog", vm);
                BringWindowToFront();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error opening System Diagnostics dialog");
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// Builds the current filter selection, finds the main tables that match it, and
        /// initializes the analyzer with the splash-screen state and progress callbacks so loading
        /// progress appears on the splash. It is called with false and no cancellation token. There
        /// is no catch here, so exceptions reach the caller after the window is brought to the
        /// front.
        /// </summary>
        async public Task ProfitAnalyzer()
        {
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Loading Profit Analyzer");

                var CurrentSelectionFilters = GetFiltersDictionary();
                List<string> TableSource = await databaseService.GetMainTablesToSearchAsync(CurrentSelectionFilters);

                var profitAnalyzerViewModel = DI.Get<ProfitAnalyzerViewModel>();
                await profitAnalyzerViewModel.InitializeAsync(SetSplashScreenState, SetSplashScreenProgress, TableSource, CurrentSelectionFilters, false, CancellationToken.None);

                HideSplashScreen();
                await Task.Delay(0);

                profitAnalyzerViewModel.SetParentViewModel(this);

                BringWindowToFront();
                DialogService_ProfitAnalyzerView.ShowDialog(dialogCommands: null, title: "Profit Analyzer", viewName: "Dialog", viewModel: profitAnalyzerViewModel);
                BringWindowToFront();
            }
            finally
            {
                BringWindowToFront();
            }
        }


        /// <summary>
        /// Does nothing unless DoButtonsWork is true. The lookup searches the main tables returned
        /// for an empty filter dictionary.
        /// </summary>
        async public Task QuickFind()
        {
            try
            {
                if (DoButtonsWork)
                {
                    SkuLookupViewModel skuLookupViewModel = DI.Get<SkuLookupViewModel>();
                    skuLookupViewModel.Initialize(mainTableNamesToSearch: await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>()));
                    skuLookupViewModel.SetParentViewModel(this);

                    // The Show button's execute action is empty; its can-execute is tied to
                    // ItemSelected, so Show stays disabled until the user selects a result.
                    UICommand showCommand = new UICommand
                    {
                        Caption = "Show",
                        IsCancel = false,
                        IsDefault = true,
                        Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(x =>
                        {
                        },
                        x =>
                        {
                            return skuLookupViewModel.ItemSelected;
                        })
                    };

                    UICommand cancelCommand = new UICommand
                    {
                        Id = System.Windows.MessageBoxResult.Cancel,
                        Caption = "Cancel",
                        IsCancel = true,
                        IsDefault = false
                    };

                    BringWindowToFront();
                    // The dialog returns whichever UICommand closed it, so comparing by reference
                    // with showCommand picks out the Show button; Cancel or closing the window
                    // falls through.
                    UICommand submit = DialogService_SkuLookup.ShowDialog([showCommand, cancelCommand], "Quick Find", "Dialog", skuLookupViewModel);
                    BringWindowToFront();
                    if (submit == showCommand)
                    {
                        // Change summaries from an earlier view are cleared before the new SKU is
                        // shown.
                        StoreChangeSummaries = null;
                        // Use the full SKU from the selected search result
                        string searchTerm = skuLookupViewModel.SearchResultsSelectedItem?.FullSku ?? skuLookupViewModel.SearchText;

                        // Target index 0 shows the SKU in the center grid for the store chosen in
                        // StoreNumberList; any other index opens the SKU detail with an empty
                        // second argument. MainTableListType is set both before and after the grid
                        // call, so it is QuickFind once the call returns whatever the call set it
                        // to.
                        if (skuLookupViewModel.SearchTargetSelectedIndex == 0)
                        {
                            MainTableListType = MainTableListTypeEnum.QuickFind;
                            await ShowSkuInCenterGridAsync(searchTerm, skuLookupViewModel.StoreNumberList[skuLookupViewModel.StoreNumberSelectedIndex]);
                            MainTableListType = MainTableListTypeEnum.QuickFind;
                        }
                        else
                            await ShowSkuDetail(searchTerm, "");
                    }
                }

            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// Reads a stored date and reports whether it lies at most the given number of days in the
        /// past. A missing setting defaults to 1 January 2000, which falls outside any small
        /// window. TotalDays is fractional: a value stored 10.5 days ago with days = 10 gives 10.5
        /// &gt; 10, so false. A date in the future gives a negative span and so true.
        /// </summary>
        private bool LastAuthorizedWithinDays(string optionName, int days)
        {
            DateTime resultedTime = applicationSettingsService.GetDateTime(optionName, defaultValue: new DateTime(2000, 1, 1));
            return (DateTime.Now - resultedTime).TotalDays <= days;
        }

        /// <summary>
        /// Same check using whole days: the TimeSpan's Days part truncates, so 10.5 days ago gives
        /// 10 and passes for days = 10, where the synchronous version fails.
        /// </summary>
        private async Task<bool> LastAuthorizedWithinDaysAsync(string optionName, int days)
        {
            DateTime resultedTime = await applicationSettingsService.GetDateTimeAsync(optionName, defaultValue: new DateTime(2000, 1, 1));
            return (DateTime.Now - resultedTime).Days <= days;
        }
        /// <summary>
        /// Scans the tables, reports unrecognized ones, asks whether to drop the removable ones,
        /// then shows the space report and asks whether to optimize. The drop decision only takes
        /// effect through the final optimize call, so answering Yes to dropping and No to
        /// optimizing leaves the tables in place.
        /// </summary>
        public async Task DatabaseOptimizeAsync()
        {
            var dc = DI.Get<IDatabaseCleanupService>();
            // Registers the cleanup service as a source with busyDebouncer before any cleanup work
            // starts.
            busyDebouncer.AddSourceListener("DatabaseCleanupService");

            DatabaseTableScan scan = await dc.ScanTablesAsync();

            // Report unknown tables first, on their own dialog — they're informational, others
            // may still need dropping below.
            if (scan.Unrecognized.Count > 0)
            {
                MessageBoxService.ShowMessage(
                    BuildUnrecognizedTablesMessage(scan.Unrecognized),
                    "Database Cleanup - Unrecognized Tables",
                    MessageButton.OK,
                    MessageIcon.Information);
            }

            bool dropRemovable = false;
            if (scan.Removable.Count > 0)
            {
                var result = MessageBoxService.ShowMessage(
                    BuildObsoleteTablesMessage(scan.Removable),
                    "Database Cleanup - Obsolete Tables",
                    MessageButton.YesNo,
                    MessageIcon.Question);
                dropRemovable = result == MessageResult.Yes;
            }

            var report = await dc.GetDatabaseSpaceReportAsync();
            var msg = new StringBuilder();
            // Sizes use two decimals and the percentage one decimal, e.g. 1234.5 MB shows as
            // 1,234.50 in a culture using comma grouping.
            msg.AppendLine($"Your Database is {report.TotalMB:N2} MB with unused space of {report.UnusedMB:N2} MB ({report.PercentUnused:N1}%)");

            // On Azure SQL the service manages its own storage, so the shrink step is skipped.
            if (!dc.ShrinkAllowed) {
                msg.AppendLine("\nThis database is hosted on Azure SQL, which manages its own storage. The shrink step is skipped.");
                msg.AppendLine("\nOptimization will rebuild fragmented indexes and update statistics only.");
                msg.AppendLine("\nWould you like to OPTIMIZE your database now?");
            } else if (!report.NeedsOptimization(20M)) {
                msg.AppendLine("\nOptimization is NOT REQUIRED at this time.");
                msg.AppendLine("\nWould you like to OPTIMIZE Anyway?");
            } else {
                msg.AppendLine("\nWould you like to OPTIMIZE your database now?");
            }

            var optResult = MessageBoxService.ShowMessage(
                msg.ToString(),
                "Optimize Database",
                MessageButton.YesNo,
                MessageIcon.Question);
            // On Yes the cleanup service is called with 1M, a lower value than the 20M used for
            // the prompt, together with the user's drop decision.
            if (optResult == MessageResult.Yes)
                await dc.OptimizeDatabaseIfNeededAsync(1M, dropRemovable);
        }

        /// <summary>
        /// Builds the informational text for unrecognized tables, each name on its own tab-indented
        /// line. The noun follows the count: one table reads "1 table", three read "3 tables".
        /// </summary>
        private static string BuildUnrecognizedTablesMessage(IReadOnlyList<string> tables)
        {
            var msg = new StringBuilder();
            msg.AppendLine($"AlveTro found {tables.Count} table{(tables.Count == 1 ? "" : "s")} in this database that it does not recognize:");
            msg.AppendLine();
            foreach (var table in tables)
                msg.AppendLine($"\t{table}");
            msg.AppendLine();
            msg.AppendLine("These will NOT be touched. They may belong to another program, or to a AlveTro");
            msg.AppendLine("feature this version does not know about.");
            msg.AppendLine();
            msg.AppendLine("If you believe any of these belong to AlveTro, send this list to Support -");
            msg.AppendLine("do not remove them yourself.");
            return msg.ToString();
        }

        /// <summary>
        /// Builds the Yes/No prompt text for obsolete tables. Every count-dependent word switches
        /// on Count == 1, so any other count, zero included, reads plural; DatabaseOptimizeAsync
        /// calls this only when the list is not empty.
        /// </summary>
        private static string BuildObsoleteTablesMessage(IReadOnlyList<string> tables)
        {
            var msg = new StringBuilder();
            // For a count of 1 this reads "1 obsolete AlveTro table is"; for 2 it reads "2
            // obsolete AlveTro tables are".
            msg.AppendLine($"{tables.Count} obsolete AlveTro table{(tables.Count == 1 ? " is" : "s are")} still using space in this database.");
            msg.AppendLine($"{(tables.Count == 1 ? "It was" : "They were")} left behind by features that have since been replaced, and nothing in this");
            msg.AppendLine("version reads them:");
            msg.AppendLine();
            foreach (var table in tables)
                msg.AppendLine($"\t{table}");
            msg.AppendLine();
            msg.AppendLine($"Remove {(tables.Count == 1 ? "it" : "them")} and reclaim the space?");
            msg.AppendLine();
            msg.AppendLine("This cannot be undone. No other table will be affected.");
            return msg.ToString();
        }

        /// <summary>
        /// Skips the password prompt when the "ResetDatabase" setting holds a date no more than 10
        /// days old. Otherwise GetAuthorization decides, and on success a timestamp one month ahead
        /// is stored under DATABASE_RESET_PASSWORD. When authorized, the reset dialog is shown and
        /// the program restarts only if the dialog reports that a table was reset. Exceptions are
        /// not caught here and reach the caller.
        /// </summary>
        public void ResetDatabase()
        {
            try
            {
                var lastAuthorized = LastAuthorizedWithinDays("ResetDatabase", 10);

                if (!lastAuthorized)
                {
                    var result = GetAuthorization("");
                    if (result)
                    { this.applicationSettingsService.SetValue(ApplicationSettingKey.DATABASE_RESET_PASSWORD, DateTime.Now.AddMonths(1).ToString()); }

                    lastAuthorized = result;
                }

                if (lastAuthorized)
                {
                    var vm = DI.Get<DatabaseResetViewModel>();
                    vm.SetParentViewModel(this);
                    BringWindowToFront();
                    var submit = DialogService_DatabaseResetView.ShowDialog(null, "Reset Database", "Dialog", vm);
                    BringWindowToFront();
                    // Runs after the dialog closes whatever the user chose, removing the
                    // GlobalFileConfig rows named TimedOption.
                    databaseService.Execute("DELETE FROM [GlobalFileConfig] WHERE [Name] = 'TimedOption';");

                    if (vm.TableReset)
                    {
                        RestartProgram();
                    }
                }
                else
                {
                    ShowNotification("Authorization Failed", "Incorrect Password!", "This option is for LorraBex support only!");
                }

            }
            finally
            {
                BringWindowToFront();
            }
        }


        /// <summary>
        /// Does nothing unless DoButtonsWork is true. The using block disposes the rounding view
        /// model once the dialog closes, and errors are logged rather than rethrown.
        /// </summary>
        public void RoundingEdit()
        {
            try
            {
                if (DoButtonsWork)
                {
                    using (RoundingEditViewModel vm = DI.Get<RoundingEditViewModel>())
                    {
                        UICommand submitCommand = new UICommand
                        {
                            Caption = "Save",
                            IsCancel = false,
                            IsDefault = true,
                            Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(x =>
                            {
                            },
                            x =>
                            {
                                return vm.CanSave();
                            })
                        };
                        UICommand cancelCommand = new UICommand
                        {
                            Id = System.Windows.MessageBoxResult.Cancel,
                            Caption = "Cancel",
                            IsCancel = true,
                            IsDefault = false
                        };

                        BringWindowToFront();
                        // The dialog is shown with an empty command list.
                        DialogService_RoundingEdit.ShowDialog([], "Rounding Schemes", "Dialog", vm);
                        BringWindowToFront();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            finally
            {
                BringWindowToFront();
            }
        }
        /// <summary>
        /// async void, so the caller cannot observe its exceptions; everything from the statistics
        /// dialog is caught and logged here instead.
        /// </summary>
        public async void ShowStatisticsAsync()
        {
            try
            {
                if (DoButtonsWork)
                {
                    await ShowOneClickStatistics();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// Shows the splash, waits 100 ms, then loads the main tables for the current filters and
        /// initializes the statistics model with the same filters before hiding the splash and
        /// showing the dialog. Without a catch, failures go up to ShowStatisticsAsync, which logs
        /// them.
        /// </summary>
        private async Task ShowOneClickStatistics()
        {
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Loading One Click Statistics");
                await Task.Delay(100);
                var filters = GetFiltersDictionary();
                var TableSource = await databaseService.GetMainTablesToSearchAsync(filters);
                OneClickViewModel model = DI.Get<OneClickViewModel>();
                await model.InitializeAsync(filters, TableSource);

                HideSplashScreen();
                model.SetParentViewModel(this);

                BringWindowToFront();
                DialogService_OneClickView.ShowDialog(dialogCommands: null, title: "One Click Statistics", viewName: "Dialog", viewModel: model);
                BringWindowToFront();
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// Initializes the scripts manager behind the splash screen, then shows it modally.
        /// Exceptions are not caught here.
        /// </summary>
        public async Task SqlScriptsManager()
        {
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Loading SQL Scripts Manager");

                var model = DI.Get<SqlScriptsManagerViewModel>();
                await model.InitializeAsync();

                HideSplashScreen();
                model.SetParentViewModel(this);

                BringWindowToFront();
                DialogService_SqlScriptsManagerView.ShowDialog(dialogCommands: null, title: "SQL Scripts Manager", viewName: "Dialog", viewModel: model);
                BringWindowToFront();
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// async void, so failures are caught and logged here. When the point-of-sale type is
        /// StoreManager2005 or the database service flags store-manager info, the store-manager
        /// dialog opens instead and the method returns; the finally block still brings the window
        /// forward.
        /// </summary>
        public async void POSStoreNumberMatchUp()
        {
            try
            {
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.StoreManager2005 || databaseService.UseStoreManagerInfo)
                {
                    await OpenStoreManagerDialogAsync();
                    return;
                }

                var vm = DI.Get<POSStoreNumberMatchUpViewModel>();
                vm.SetParentViewModel(this);

                BringWindowToFront();
                DialogService_StoreNumberMatchUpView.ShowDialog(dialogCommands: null, title: "Vendor/POS Store Number Matchup", viewName: "Dialog", viewModel: vm);
                BringWindowToFront();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in POSStoreNumberMatchUp");
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// Stores the chosen snooze interval and records the current time as the last update check.
        /// </summary>
        private void SaveSnoozeInterval(string interval)
        {
            applicationSettingsService.SetValue(ApplicationSettingKey.APPLICATION_UPDATE_SNOOZE_INTERVAL, interval);
            RecordAutoUpdateCheckTime();
        }

        /// <summary>
        /// The downgrade view model is disposed by the using block after its dialog closes; any
        /// exception reaches the caller once the window is brought forward.
        /// </summary>
        public async Task DowngradeMenuItemClicked()
        {
            try
            {
                await Task.Delay(0);
                using (DowngradeApplicationViewModel dg = DI.Get<DowngradeApplicationViewModel>())
                {
                    dg.SetParentViewModel(this);

                    BringWindowToFront();
                    DialogService_DowngradeApplication.ShowDialog(null, "AlveTro Downgrade", "Dialog", dg);
                    BringWindowToFront();
                }
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// Records the check time first, then runs the update check with the splash and the result
        /// dialog shown.
        /// </summary>
        public async Task CheckForUpdatesMenu()
        {
            RecordAutoUpdateCheckTime();
            await CheckForUpdatesAsync(showSplash: true, showDialog: true);
        }

        /// <summary>
        /// With nothing downloaded yet this falls back to a manual update check. Otherwise it makes
        /// one best-effort attempt to fetch a newer release, marks the update as pending for the
        /// version to be installed, shows the installing window and applies the update. On success
        /// the app shuts down so the update can be applied; on failure the window is closed, the
        /// pending mark is cleared and HandleFailedApply decides whether the blocked-update message
        /// is shown.
        /// </summary>
        [Command]
        public async Task ApplyDownloadedUpdate()
        {
            var autoUpdateService = DI.Get<IAutoUpdateService>();

            if (!autoUpdateService.IsUpdateDownloaded)
            {
                await CheckForUpdatesMenu();
                return;
            }

            var downloadedVersion = autoUpdateService.DownloadedVersion;

            // Before applying the already-downloaded pack, make one best-effort check for a newer
            // release and download it instead. Any failure just proceeds with the downloaded pack.
            ShowSplashScreen();
            SetSplashScreenState("Checking for latest version...", "Contacting update server…");

            try
            {
                var check = await autoUpdateService.CheckForUpdatesAsync();
                // A newer download is attempted only when the check succeeded, reports an update,
                // names a target release and that target differs from the downloaded one; e.g.
                // downloaded 2.3.1 with target 2.3.2 triggers it, while a target equal to 2.3.1
                // does not.
                if (check.IsSuccess
                    && check.Value.IsUpdateAvailable
                    && !string.IsNullOrEmpty(check.Value.TargetFullRelease)
                    && check.Value.TargetFullRelease != downloadedVersion)
                {
                    var newerVersion = check.Value.TargetFullRelease;
                    logger.LogInformation("Newer version {NewerVersion} available — downloading before restart instead of stale {DownloadedVersion}", newerVersion, downloadedVersion);

                    string newerDownloadStatus = "Downloading AlveTro " + newerVersion;
                    // Resetting to -1 ensures the first report, 0%, differs from the stored value
                    // and so updates the splash text.
                    _lastReportedUpdatePercent = -1;
                    SetSplashScreenState(newerDownloadStatus, "0%");
                    SetSplashScreenProgress(0, 100);

                    var download = await autoUpdateService.DownloadUpdatesAsync(p => ReportDownloadProgress(newerDownloadStatus, p));
                    if (download.IsSuccess)
                    {
                        // Only a successful download replaces the version; the sentinel, status
                        // text and installing window below then use the newer one. A failed
                        // download keeps the earlier pack.
                        downloadedVersion = newerVersion;
                    }
                    else
                    {
                        logger.LogWarning("Failed to download newer {NewerVersion}: {Error} — installing downloaded {DownloadedVersion}", newerVersion, download.ErrorMessage, downloadedVersion);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not verify latest version — proceeding with downloaded {Version}", downloadedVersion);
            }

            // The pending mark is written before applying so it exists across the restart; it is
            // cleared again only if applying fails.
            UpdatePendingSentinel.Mark(applicationSettingsService, downloadedVersion);
            SetSplashScreenState("Installing AlveTro " + downloadedVersion, "The app will restart automatically…");

            HideSplashScreen();

            // Declared outside the dispatcher call so the window created on the UI thread can be
            // closed later from either result branch.
            InstallingUpdateWindow installingWindow1 = null;
            DispatcherService.Invoke(() =>
            {
                installingWindow1 = new InstallingUpdateWindow(downloadedVersion);
                installingWindow1.Show();
            });
            HideVelopackWindowAsync();
            var applyResult = autoUpdateService.ApplyUpdatesAndRestart();

            if (applyResult.IsSuccess)
            {
                // Exiting lets the staged update be applied. Under the debugger no restart
                // happens, so the window is closed after a short delay instead.
                if (!Debugger.IsAttached)
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    await Task.Delay(3000);
                    DispatcherService.Invoke(() =>
                    {
                        installingWindow1?.Close();
                    });
                }
            }
            else
            {
                DispatcherService.Invoke(() =>
                {
                    installingWindow1?.Close();
                });

                UpdatePendingSentinel.Clear(applicationSettingsService);

                HideSplashScreen();

                // HandleFailedApply's return value decides whether the blocked-update message is
                // shown for this version and error.
                if (HandleFailedApply(autoUpdateService, downloadedVersion, applyResult.ErrorMessage))
                {
                    await ShowUpdateBlockedNowAsync(downloadedVersion, applyResult.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// The progress bar is updated on every call, but the status text changes only when the
        /// percentage differs from the last reported one; reports of 5, 5 and 6 set the text twice.
        /// </summary>
        void ReportDownloadProgress(string status, int percent)
        {
            SetSplashScreenProgress(percent, 100);

            if (percent == _lastReportedUpdatePercent)
            {
                return;
            }
            _lastReportedUpdatePercent = percent;
            SetSplashScreenState(status, $"{percent}%");
        }
    }

}
