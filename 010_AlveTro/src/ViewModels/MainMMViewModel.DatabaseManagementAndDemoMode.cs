/*
 * Supplies the main view model's report-summary selection, cleanup, data-aging badge, database
 * connection and rename commands, demo-mode commands and many menu-bound properties. The
 * connection-manager and create-database commands open a dialog. When it succeeds they hand the
 * result to ReconfigureApplicationWithNewDatabaseAsync, which repoints the connection, clears
 * initialLoadCompleted and reinitializes the data. The flags TopLoadingIsBusy and
 * initialLoadCompleted are shared state: the Can* methods read both, and SummaryOptionIndex reads
 * initialLoadCompleted, so these actions stay disabled during startup and during a switch.
 * Demo-mode commands show a modal dialog, then raise change notifications, rebuild the window
 * title and refresh the database menu, because the demo-mode properties are computed on each read
 * and raise no notifications themselves.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Startup.Services;
using AlveTro.Startup.ViewModels;
using AlveTro.Startup.Views;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IDatabaseConnectionService = AlveTro.Startup.Services.IDatabaseConnectionService;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, AlveTro.Services.IWhatsNewUi
    {
        #region Report List Page

        /// <summary>
        /// Starts as an empty collection, so the getter returns null only if a caller assigns null
        /// through the setter.
        /// </summary>
        private ObservableCollection<StoreChangeSummary> storeChangeSummaries = new();

        public virtual ObservableCollection<StoreChangeSummary> StoreChangeSummaries
        {
            get => storeChangeSummaries;
            set
            {
                storeChangeSummaries = value;
                // Besides the property itself, the two export names are raised so that bindings to
                // the export command re-check it when the collection instance is replaced. Adding
                // or removing items inside the existing collection does not pass through this
                // setter.
                RaisePropertiesChanged(nameof(StoreChangeSummaries), "CanExportSummaryToExcel", "ExportSummaryToExcel");
            }
        }

        /// <summary>
        /// Standard dispose pattern. The disposed flag turns every later call into a no-op. When
        /// disposing is true, event handlers are detached from the panel and services, so they no
        /// longer hold a reference back to this instance through those delegates.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                // Null-conditional, so disposal still proceeds when the debouncer was never
                // created.
                busyDebouncer?.Dispose();

                // The three panel events are detached only when a panel exists, which mirrors how
                // they could have been attached.
                if (FuturePricePanel != null)
                {
                    FuturePricePanel.OnFuturePricePanelViewModelLoadingError -= FuturePricePanelViewModelLoadingError;
                    FuturePricePanel.OnFuturePricePanelViewModelButtonClicked -= FuturePricePanelViewModelButtonClicked;
                    FuturePricePanel.OnFuturePricePanelViewModelValueChanged -= FuturePricePanelViewModelValueChanged;
                }

                if (progressService != null)
                    progressService.OnProgressEvent -= OnProgressServiceEventHandler;

                if (pricingStrategyService != null)
                {
                    pricingStrategyService.ActiveStrategyChanged -= OnActiveStrategyChanged;
                    pricingStrategyService.StrategyListChanged -= OnStrategyListChanged;
                    pricingStrategyService.StepsChanged -= OnStepsChanged;
                    pricingStrategyService.PropertyChanged -= OnServicePropertyChanged;
                }

                // The property-held source is disposed without a cancel here, unlike reconcileCts
                // below.
                CancellationTokenSource?.Dispose();

                try
                {
                    // Cancelling first signals any work still observing this token before the
                    // source is released. The catch covers a source that was already disposed, and
                    // a repeated Dispose on a CancellationTokenSource does nothing.
                    reconcileCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Expected during shutdown, just suppress
                }
                reconcileCts.Dispose();
            }

            // Set even when disposing is false, so a later Dispose(true) does not run the managed
            // cleanup.
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that no finalizer needs to run, since cleanup has already
            // happened.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Matches a bare identifier: a letter or underscore first, then letters, digits or
        /// underscores. For example "Store_1" passes, while "1Store" and "Store 1" fail.
        /// </summary>
        [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_]*$")]
        private static partial Regex ValidSqlIdentifierRegex();

        /// <summary>
        /// Same first-character rule as the identifier pattern, but later characters may also be
        /// spaces or hyphens. For example "Step 2-A" passes and "-Step" fails.
        /// </summary>
        [GeneratedRegex(@"^[a-zA-Z_][a-zA-Z0-9_ -]*$")]
        private static partial Regex ValidStepNameRegex();

        /// <summary>
        /// Character whitelist for a WHERE fragment, requiring at least one character. Letters,
        /// digits, underscore, dot, whitespace, comparison symbols, comma, single quote,
        /// parentheses, percent, asterisk, slash, hyphen, ampersand, plus, hash and square brackets
        /// are allowed. "Qty &gt;= 5" passes; "a; b" fails because the semicolon is not in the set.
        /// </summary>
        [GeneratedRegex(@"^[a-zA-Z0-9_\.\s=><!,'\(\)%*/\-&+#\[\]]+$")]
        private static partial Regex SafeWhereSqlRegex();

        /// <summary>
        /// The meaning of the index depends on which list SummaryOptions returns: 0 is either "By
        /// Group" or "Displayed".
        /// </summary>
        public virtual int SummaryOptionIndex
        {
            get => summaryOptionIndex;
            set
            {
                // Assigning the same value does nothing: no notification and no rebuild.
                if (summaryOptionIndex != value)
                {
                    summaryOptionIndex = value;
                    RaisePropertyChanged(nameof(SummaryOptionIndex));
                    // Before the initial load finishes, or after a database switch has cleared the
                    // flag, the index is stored and announced but the summary is not rebuilt.
                    if (initialLoadCompleted)
                    {
                        UpdateSummaryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// WaitAsync(0) tries to take the semaphore without waiting. If another holder is busy, it
        /// returns false and this rebuild is dropped rather than queued.
        /// </summary>
        private async Task UpdateSummaryAsync()
        {
            if (await _semaphore.WaitAsync(0))
            {
                try
                {
                    // Skip the cancellation-source swap.
                    await BuildSummaryAsync(true);
                }
                finally
                {
                    // Released only on the path where the wait succeeded, and even when
                    // BuildSummaryAsync throws.
                    _semaphore.Release();
                }
            }
        }

        /// <summary>
        /// A new collection is built on every read. Grouping must be on together with at least one
        /// of the two import modes or the listed POS type to get the group/store wording; any other
        /// combination gets Displayed/All/None.
        /// </summary>
        public virtual ObservableCollection<string> SummaryOptions
        {
            get
            {
                if (databaseService.UseStoreGrouping &&
                    (databaseService.UseMySqlImportManager || databaseService.UseSingleMainTable
                     || applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.DRAVEZANoFutures))
                {
                    return new ObservableCollection<string> { "By Group", "By Store", "None" };
                }
                return new ObservableCollection<string> { "Displayed", "All", "None" };
            }
        }

        /// <summary>
        /// Plain auto-properties; the view model base raises change notifications for these virtual
        /// properties when they are set.
        /// </summary>
        public virtual bool SuppressSkuViewIndex { get; set; }

        public virtual bool UpdateAvailable { get; set; }
        public virtual bool IsUpdateReadyToApply { get; set; }
        public virtual bool IsUpdateDownloading { get; set; }
        #endregion
        #region Data Aging Indicator

        // Warning glyph shown when this machine has gone too long without importing POS data
        // or syncing vendor data.
        public virtual bool DataAgingWarningVisible { get; set; }
        // Alarm state of the same glyph.
        public virtual bool DataAgingIsAlarm { get; set; }

        // Refreshes the indicator from the cached LastVendorSync / LastPOSImport application
        // settings; the timer repeats it every hour.
        public async Task RefreshDataAgingIndicatorAsync()
        {
            // DateTime.MinValue is the default when a timestamp was never stored. It is turned
            // into null below, so the planner sees "never" rather than a very old date.
            try
            {
                var lastVendorSync = applicationSettingsService.GetValue<DateTime>(ApplicationSettingKey.LastVendorSync, DateTime.MinValue);
                var lastPosImport = applicationSettingsService.GetValue<DateTime>(ApplicationSettingKey.LastPOSImport, DateTime.MinValue);
                // Thresholds fall back to 1 day for the vendor sync and 5 days for the POS import
                // when the settings are absent.
                int vendorThresholdDays = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.DataAgingVendorSyncDays, 1);
                int posThresholdDays = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.DataAgingPOSImportDays, 5);

                // DateTime.Today passes the date without the time of day. The seventh argument
                // switches tracking off for the vendor-type POS system and in demo mode; the last
                // one reports whether the primary vendor uses the catalog.
                var result = DataAgingIndicatorPlanner.Evaluate(new DataAgingIndicatorPlanner.Inputs(
                    DateTime.Today,
                    lastVendorSync > DateTime.MinValue ? lastVendorSync : (DateTime?)null,
                    lastPosImport > DateTime.MinValue ? lastPosImport : (DateTime?)null,
                    vendorThresholdDays,
                    posThresholdDays,
                    CanShowDataAgingView,
                    applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.DRAVEZAVendor && !IsDemoMode,
                    applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog()));

                // The three planner outputs are copied straight to the bound properties, so the
                // badge, its alarm state and its tooltip always come from the same evaluation.
                DataAgingWarningVisible = result.ShowWarning;
                DataAgingIsAlarm = result.IsAlarm;
                DataAgingWarningTooltip = result.Tooltip;
            }
            catch (Exception ex)
            {
                // Failures are only logged; the badge keeps whatever values it had before this
                // call.
                logger.LogWarning(ex, "Could not refresh the data aging indicator");
            }
        }

        [Command]
        public async Task DataAgingBadgeClicked()
        {
            // The refresh runs after the view closes, so any import or sync started from it shows
            // on the badge at once instead of at the next hourly tick.
            await ShowDataAgingViewAsync();
            await RefreshDataAgingIndicatorAsync();
        }

        /// <summary>
        /// The null check makes this idempotent, so calling it twice never creates a second timer.
        /// The first timer-driven refresh fires one hour after Start, not immediately.
        /// </summary>
        private void StartDataAgingTimer()
        {
            if (_dataAgingTimer != null)
                return;

            _dataAgingTimer = new DispatcherTimer();
            _dataAgingTimer.Interval = TimeSpan.FromHours(1);
            // A DispatcherTimer raises Tick on the UI thread, so the property sets inside the
            // refresh happen there; the refresh catches its own exceptions.
            _dataAgingTimer.Tick += async (_, _) => await RefreshDataAgingIndicatorAsync();
            _dataAgingTimer.Start();
        }
        #endregion
        #region Menu 
        #region Database Connection Management
        
        // only allow manage db connections if not top loading
        public bool CanManageDatabaseConnectionsAsync() => !TopLoadingIsBusy && initialLoadCompleted;

        [Command]
        public async Task ManageDatabaseConnectionsAsync()
        {
            try
            {
                // The splash and busy flag cover only parsing the connection string and resolving
                // the service; both are cleared before the modal dialog opens.
                TopLoadingIsBusy = true;
                SetSplashScreenState("Preparing database connection manager...");
                ShowSplashScreen();

                // Parse the current connection string to get all details
                var connectionBuilder = new SqlConnectionStringBuilder(connectionStringProvider.ActiveConnectionString);
                // The parsed server, database, authentication mode and credentials pre-fill the
                // dialog with the settings currently in use.
                string serverName = connectionBuilder.DataSource ?? ".";
                string databaseName = connectionBuilder.InitialCatalog;
                bool integratedSecurity = connectionBuilder.IntegratedSecurity;
                string user = connectionBuilder.UserID;
                string password = connectionBuilder.Password;

                // Get database connection service
                var dbConnectionService = AlveTro.Extensions.DI.Get<IDatabaseConnectionService>();

                // Hide splash screen before showing connection dialog
                HideSplashScreen();
                TopLoadingIsBusy = false;

                // Show database connection management window with current settings
                var result = await dbConnectionService.ShowDatabaseConnectionWindowAsync(
                    serverName, integratedSecurity, user, password, databaseName, false);

                // A successful dialog that kept the same connection leaves the application
                // untouched. Only an actual change triggers the full reconfiguration.
                if (result.Success && result.ConnectionChanged)
                {
                    // Connection changed - need to reconfigure application
                    await ReconfigureApplicationWithNewDatabaseAsync(result);
                }
            }
            catch (Exception ex)
            {
                // Also reached when ReconfigureApplicationWithNewDatabaseAsync rethrows after
                // showing its own message.
                logger.LogError(ex, "Error managing database connections");
                HideSplashScreen();
                MessageBoxService.Show(
                    $"Error managing database connections: {ex.Message}",
                    "Database Connection Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The finally block runs on every path, so the splash is hidden and the busy flag
                // cleared even after an error or a cancelled dialog.
                HideSplashScreen();
                TopLoadingIsBusy = false;
            }
        }
        
        #endregion

        #region Database Creation
        
        // only allow create db if not top loading
        public bool CanCreateDatabaseAsync() => !TopLoadingIsBusy && initialLoadCompleted;

        [Command]
        public async Task CreateDatabaseAsync()
        {
            try
            {
                TopLoadingIsBusy = true;
                SetSplashScreenState("Preparing new database creation...");
                ShowSplashScreen();

                // Get database connection service (this DB exists, so user must be able to connect)
                var dbConnectionService = AlveTro.Extensions.DI.Get<IDatabaseConnectionService>();

                // Hide splash screen before showing connection dialog
                HideSplashScreen();
                TopLoadingIsBusy = false;

                // The dialog receives the whole active connection string; the result is read with
                // the same DatabaseConnectionResult shape the connection manager uses.
                var result = await dbConnectionService.ShowCreateNewDatabaseWindowAsync(connectionStringProvider.ActiveConnectionString);

                // Unlike the connection manager, any success reconfigures, because creating a
                // database here also makes it the active one.
                if (result.Success)
                {
                    // New database created and set as active - need to reconfigure application
                    await ReconfigureApplicationWithNewDatabaseAsync(result);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error creating new database");
                HideSplashScreen();
                MessageBoxService.Show(
                    $"Error creating new database: {ex.Message}",
                    "Database Creation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                HideSplashScreen();
                TopLoadingIsBusy = false;
            }
        }
        
        #endregion

        #region Database Switch Coordination

        /// <summary>
        /// The order matters. The connection string is updated first, so services resolved
        /// afterwards point at the new database; then the EF context is updated; then
        /// initialLoadCompleted is cleared; only then is the data reloaded. Any failure is shown to
        /// the user and rethrown, so the calling command's catch and finally still run.
        /// </summary>
        private async Task ReconfigureApplicationWithNewDatabaseAsync(DatabaseConnectionResult result)
        {
            try
            {
                SetSplashScreenState("Switching to new database...");
                ShowSplashScreen();

                // Step 1: Update the connection string FIRST (so DI services resolve to the new database)
                logger.LogInformation("Switching database connection to {DatabaseName} on {ServerName}", result.DatabaseName, result.ServerName);
                await databaseSwitchService.UpdateConnectionStringAsync(result);

                // Step 2: Update the DbContext connection string for EF operations
                await databaseSwitchService.UpdateDbContextConnectionAsync(result);

                // Step 3: Clear any cached data that might be stale
                ClearDataCaches();

                // Step 4: Reinitialize the application with the new database
                SetSplashScreenState("Reinitializing application...");
                await ReinitializeApplicationDataAsync();

                HideSplashScreen();
                logger.LogInformation("Database switch completed successfully to {DatabaseName}", result.DatabaseName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error reconfiguring application with new database");
                HideSplashScreen();
                MessageBoxService.Show(
                    $"Error switching database: {ex.Message}\n\nThe application may need to be restarted.",
                    "Database Switch Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Rethrowing lets the caller's catch run as well as its finally, which resets
                // TopLoadingIsBusy.
                throw;
            }
        }

        /// <summary>
        /// No collections are emptied here; only the load flag is reset. While it is false, the
        /// Can* methods return false and SummaryOptionIndex changes skip the rebuild, until
        /// something sets the flag true again.
        /// </summary>
        private void ClearDataCaches()
        {
            logger.LogInformation("Clearing application data caches");

            // Marking the initial load as incomplete triggers data reloads
            initialLoadCompleted = false;
        }

        /// <summary>
        /// A thin wrapper, so the switch sequence names its step without depending on the
        /// reinitialization method directly.
        /// </summary>
        private async Task ReinitializeApplicationDataAsync()
        {
            await ReinitializeForDatabaseChangeAsync();
        }
        
        #endregion

        #region Rename Database

        /// <summary>
        /// Besides the usual busy and loaded checks, renaming needs a non-blank active database
        /// name, since that name is what gets passed to the rename window.
        /// </summary>
        public bool CanRenameDatabaseAsync() =>
            !TopLoadingIsBusy && initialLoadCompleted && !string.IsNullOrWhiteSpace(connectionStringProvider.ActiveDatabaseName);

        [Command]
        public async Task RenameDatabaseAsync()
        {
            try
            {
                // Any exception from detection or the dialog becomes a single error message; the
                // command itself never throws.
                await ShowRenameDatabaseWindowAsync(connectionStringProvider.ActiveDatabaseName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error opening the rename window");
                MessageBoxService.ShowMessage(
                    $"An unexpected error occurred:\n\n{ex.Message}",
                    "Rename Error",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
        }

        private async Task ShowRenameDatabaseWindowAsync(string databaseName)
        {
            // Detection is called with null, and only instances that report themselves online are
            // offered as targets.
            var detection = await AlveTro.Extensions.DI.Get<ISqlEnvironmentDetectionService>().DetectAsync(null);
            var onlineInstances = detection.Instances
                .Select(i => new SqlInstanceRow(i))
                .Where(i => i.IsOnline)
                .ToList();

            // With no running instance there is nothing to rename against, so the user is told and
            // no window opens.
            if (onlineInstances.Count == 0)
            {
                MessageBoxService.ShowMessage(
                    "No running SQL Server instances were found.",
                    "Rename Database",
                    MessageButton.OK,
                    MessageIcon.Information);
                return;
            }

            var viewModel = AlveTro.Extensions.DI.Get<RenameDatabaseViewModel>();
            viewModel.Initialize(onlineInstances, connectionStringProvider.ActiveServerName, databaseName);
            // Owning the dialog by the main window keeps it on top of that window; ShowDialog
            // blocks until it closes, and its result is not read here.
            var window = new RenameDatabaseWindow(viewModel) { Owner = Application.Current.MainWindow };
            window.ShowDialog();
        }

        /// <summary>
        /// Runs as a startup check and swallows its own errors, so a problem here never stops the
        /// application from loading.
        /// </summary>
        private async Task CheckAndPromptDatabaseRenameAsync()
        {
            try
            {
                var currentDb = connectionStringProvider.ActiveDatabaseName;

                // Only applies when still on the stock first-build placeholder. A database that
                // is already named is left alone entirely.
                if (!string.Equals(currentDb, "AlveTro3", StringComparison.OrdinalIgnoreCase))
                    return;

                // The suggested name is built from the vendor short name, store number, store name
                // and POS type name; PointOfSaleSystem may be null, in which case null is passed
                // for the POS part.
                var suggested = DatabaseNameBuilder.BuildStoreDatabaseName(
                    applicationSettingsService.PrimaryVendorNameShort,
                    applicationSettingsService.StoreNumber,
                    applicationSettingsService.StoreName,
                    applicationSettingsService.PointOfSaleSystem?.PointOfSaleSystemTypeName);

                // A blank suggestion means there is not enough store information to name the
                // database, so no prompt is shown.
                if (string.IsNullOrWhiteSpace(suggested))
                    return;

                logger.LogInformation(
                    "Database is still named '{Default}' but store info is configured — offering the rename.",
                    "AlveTro3");

                var choice = MessageBoxService.ShowMessage(
                    $"Your database is using the default name '{"AlveTro3"}'.\n\n" +
                    $"Based on your store information, it should be named:\n\n" +
                    $"    {suggested}\n\n" +
                    "Would you like to rename it now?\n\n" +
                    "(This backs up the database and restores it with the new name.\n" +
                    "If anything goes wrong, your current database will not be affected.)",
                    "Rename Database",
                    MessageButton.YesNo,
                    MessageIcon.Question);

                // Any answer other than Yes, including closing the box, leaves the database as it
                // is.
                if (choice != MessageResult.Yes)
                    return;

                await ShowRenameDatabaseWindowAsync(currentDb);
            }
            catch (Exception ex)
            {
                // Non-critical — a failed auto-check must never block startup.
                logger.LogWarning(ex, "Auto-rename check encountered an error — non-critical, continuing with existing database");
            }
        }

        #endregion

        #region Demo Mode

        /// <summary>
        /// Resolved from the DI container on every read and never cached, so it always reflects the
        /// service. Because of that it raises no change notification by itself, which is why
        /// RefreshDemoModeStateAsync raises it explicitly.
        /// </summary>
        public virtual bool IsDemoMode => AlveTro.Extensions.DI.Get<AlveTro.Common.Services.IDemoModeService>().IsInDemoMode;
        public virtual bool IsNotDemoMode => !IsDemoMode;

        /// <summary>
        /// Requires a support machine, and either active demo mode or a connection to the demo
        /// database.
        /// </summary>
        public bool CanShowUpdateCloudDemoDatabase =>
            (IsDemoMode || demoModeWorkflowService.IsConnectedToDemoDatabase) && IsSupportMachine;

        /// <summary>
        /// Looks up the dialog service that the view registered under the "DemoModeView" key.
        /// </summary>
        protected IDialogService DialogService_DemoModeView => this.GetService<IDialogService>("DemoModeView");

        [Command]
        public async Task EnterDemoModeAsync()
        {
            var viewModel = AlveTro.Extensions.DI.Get<DemoModeViewModel>();
            // ShowDialog is modal, so the state refresh below runs only after the user closes the
            // demo-mode dialog.
            DialogService_DemoModeView.ShowDialog(dialogCommands: null, title: "Demo Mode", viewModel: viewModel);
            await RefreshDemoModeStateAsync();
        }

        [Command]
        public async Task ManageDemoModeAsync()
        {
            var viewModel = AlveTro.Extensions.DI.Get<DemoModeViewModel>();
            // Same dialog and refresh as EnterDemoModeAsync; the two commands differ only in which
            // menu entry binds to them.
            DialogService_DemoModeView.ShowDialog(dialogCommands: null, title: "Demo Mode", viewModel: viewModel);
            await RefreshDemoModeStateAsync();
        }

        private async Task RefreshDemoModeStateAsync()
        {
            // All three computed properties are raised together, since each depends on the
            // demo-mode state that the dialog may have changed.
            RaisePropertiesChanged(nameof(IsDemoMode), nameof(IsNotDemoMode), nameof(CanShowUpdateCloudDemoDatabase));
            SetMainWindowTitle();
            await SetDatabaseMenuItems();
        }

        private void ShowDemoModeRestrictionMessage(string featureName)
        {
            // The feature name is inserted at the start of the message, e.g. "Export is not
            // available in demo mode."
            MessageBoxService.ShowMessage(
                $"{featureName} is not available in demo mode.\n\nTo use this feature, exit demo mode first via Help → Demo Mode.",
                "Demo Mode",
                MessageButton.OK,
                MessageIcon.Information);
        }

        [Command]
        public async Task UpdateCloudDemoDatabaseAsync()
        {
            // A null target means no demo database is connected, so the command stops after an
            // informational message.
            var target = demoModeWorkflowService.ResolveDemoUploadTarget();
            if (target == null)
            {
                MessageBoxService.ShowMessage(
                    "This feature is only available while connected to a demo database.",
                    "Update Cloud Demo Database",
                    MessageButton.OK,
                    MessageIcon.Information);
                return;
            }
            var (connectionString, configuredName) = target.Value;

            // The configured name is preferred for the prompt; without one, the raw connection
            // string is shown instead.
            var displayName = !string.IsNullOrEmpty(configuredName) ? configuredName : connectionString;
            var result = MessageBoxService.ShowMessage(
                $"This will back up the current {displayName} demo database and upload it to the cloud.\n\nAll users who enter demo mode will receive this version.\n\nContinue?",
                "Update Cloud Demo Database",
                MessageButton.YesNo,
                MessageIcon.Question);
            if (result != MessageResult.Yes)
                return;

            SetSplashScreenState("Preparing demo database upload...");
            ShowSplashScreen();
            // Registers the source name with the busy debouncer before the upload, so that
            // source's activity is tracked while it runs.
            busyDebouncer.AddSourceListener("AzureBlobService");
            // Progress<string> captures the current synchronization context when it is
            // constructed, so splash-text updates from the upload are posted back to the UI
            // thread.
            var outcome = await demoModeWorkflowService.UploadCloudDemoDatabaseAsync(connectionString, configuredName, new Progress<string>(SetSplashScreenState));
            HideSplashScreen();

            // The service decides the wording; the icon is Information on success and Error
            // otherwise.
            MessageBoxService.ShowMessage(
                outcome.Message,
                "Update Cloud Demo Database",
                MessageButton.OK,
                outcome.Success ? MessageIcon.Information : MessageIcon.Error);
        }

        internal async Task ValidateDemoModeStateOnStartupAsync()
        {
            await demoModeWorkflowService.ValidateDemoModeStateOnStartupAsync();
            // Raised after the service's validation, because that validation may have changed the
            // demo-mode state these properties read.
            RaisePropertiesChanged(nameof(IsDemoMode), nameof(IsNotDemoMode), nameof(CanShowUpdateCloudDemoDatabase));
        }

        protected IDialogService DialogService_BackupCompleteSummary => this.GetService<IDialogService>("BackupCompleteSummaryView");

        protected IDialogService DialogService_SettingsTransfer => this.GetService<IDialogService>("SettingsTransferView");

        #endregion

        #region Core Properties and Fields

        public virtual string WindowTitle
        {
            get
            {
                if (string.IsNullOrEmpty(windowTitle))
                {
                    // Built lazily on the first read and then cached. Assigning null or an empty
                    // string through the setter makes the next read rebuild the title from the
                    // current server name.
                    windowTitle = $"AlveTro: v{AlveTroVersionSettings.ProgramVersionSemVer} - {connectionStringProvider.ActiveServerName ?? string.Empty}";
                }
                return windowTitle;
            }
            set
            {
                windowTitle = value;
                this.RaisePropertyChanged("WindowTitle");
            }
        }

        public virtual string RecordCountText
        {
            get
            {
                // A null list and an empty list both read "No Data". For 1234 rows, the N0 format
                // gives "1,234 Records Found" under a culture that uses comma group separators.
                if (MainTableList == null || MainTableList.Count == 0)
                    return "No Data";
                if (MainTableList.Count == 1)
                    return "1 Record Found";
                return $"{MainTableList.Count:N0} Records Found";
            }
        }
        public virtual bool RefreshEnabled { get; set; }
        public virtual string POSDataMenuText
        {
            get
            {
                // The price-file label applies only when both the SKU vendor type and the POS type
                // match the exact pair tested here.
                if(applicationSettingsService.SkuVendorType() == VendorTypeEnum.TorlaTec && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.DRAVEZAVendor)
                {
                    return "Import DRAVEZA Price File (*.csv)";
                }
                else
                {
                    // Unknown and DRAVEZA vendor POS types get a generic label; otherwise the POS
                    // display name is used, with a MySql suffix when the Compass MySQL source is
                    // active.
                    return ((applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.DRAVEZAVendor || applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Unknown) ? $"Import POS Data" : UseMySqlCompass ? $"Import {applicationSettingsService.PointOfSaleSystem.DisplayName} Data (MySql)" : $"Import {applicationSettingsService.PointOfSaleSystem.DisplayName} Data");
                }
            }
        }
        public virtual string VendorDataMenuText => $"Update {applicationSettingsService.PrimaryVendorName} Data";
        public virtual string ResetVendorDataMenuText => $"Reset {applicationSettingsService.PrimaryVendorName} Data";
        public virtual string ResetPosDataMenuText => $"Reset {applicationSettingsService.PointOfSaleSystemTypeName} Data";
        public virtual string VendorDataMenuGlyph
        {
            get
            {
                // Maps the primary vendor id to an 80x80 image. Ids 1 to 4 and 10 have their own
                // images; any other id, including 0, gets the MyStore image.
                switch (VendorDataMenuVendorId)
                {
                    case 1:
                        return "/Images/Sybefen80x80.png";                     
                    case 2:
                        return "/Images/ObriTo80x80.png";                       
                    case 3:
                        return "/Images/TorlaTec80x80.png";
                    case 4:
                        return "/Images/Orgill80x80.png";   
                    case 10:
                        return "/Images/UnitedHardware80x80.png";
                    default:
                        return "/Images/MyStore80x80.png";
                }
            }
        }
        public virtual int VendorDataMenuVendorId => applicationSettingsService.PrimaryVendorId;
        public virtual bool ShowGroupPanel { get; set; }
        public virtual bool ShowServerMenuItems { get; set; }
        public virtual bool ShowMigrateDRAVEZAMailboxes
        {
            get
            {
                if (applicationSettingsService.SkuVendorType() != VendorTypeEnum.TorlaTec)
                    return false;

                // Compared with the stored value using an exact, case-sensitive string comparison.
                var serverLocation = "ftp.edi.torlateccorp.com";
                var ftpIp = databaseService.Find<GlobalFileConfig>(x => x.Where($"Section = 'SETTINGS' AND Name = 'OPTIONS' AND [Key] = 'LFTPIP'")).FirstOrDefault();
                // The menu item shows for TorlaTec when the FTP setting is missing or points
                // anywhere other than this host; the query runs on every read of the property.
                return ftpIp == null || ftpIp.Value != serverLocation;
            }
        }

        /// <summary>
        /// Store grouping alone is enough. Otherwise both the MySQL source and the
        /// StoreSkuDetailInReports setting must be on.
        /// </summary>
        public virtual bool ShowGroupSkuDetailInMenu =>
            databaseService.UseStoreGrouping
            || (databaseService.UseMySqlCompass && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.StoreSkuDetailInReports));

        public virtual bool ShowDatabaseMenuItems { get; set; }
        public virtual bool UseRoundingChecked
        {
            // Reads true while no rounding service is available; otherwise it mirrors the
            // service's flag.
            get => roundingSchemeService == null || roundingSchemeService.ApplyRoundingScheme;
            set
            {
                roundingSchemeService.ApplyRoundingScheme = value;
                RaisePropertyChanged(nameof(UseRoundingChecked));
            }
        }
        public virtual int SelectedTabIndexFuturePriceRounding { get; set; }
        public virtual bool UseStoreGrouping
        {
            // A pass-through with no local state: the database service holds the flag and this
            // property only adds the change notification.
            get => databaseService.UseStoreGrouping;
            set
            {
                databaseService.UseStoreGrouping = value;
                this.RaisePropertyChanged(nameof(UseStoreGrouping));
            }
        }

        public virtual bool UseMySqlCompass => databaseService.UseMySqlCompass;
        public virtual bool SubmitsBatchesToDRAVEZAMailbox
        {
            get
            {
                // Three checks in order: the wrong vendor type returns false, a POS system that
                // uploads to the mailbox by default returns true, and otherwise the stored setting
                // decides.
                if (!VendorIsTorlaTec)
                    return false;

                if (applicationSettingsService.PointOfSaleSystem.DefaultUploadsToDRAVEZAMailBox)
                    return true;

                return applicationSettingsService.GetValue<bool>(ApplicationSettingKey.POSUploadsToDRAVEZAMailbox);
            }
        }

        public virtual int SelectedTabIndex { get; set; }

        /// <summary>
        /// Shown only for the SyreLin POS type when store manager information is not in use.
        /// </summary>
        public virtual bool SyrelinLoadStoreGroupsVisible => POSSystemIsSyrelin && !databaseService.UseStoreManagerInfo;
        public virtual bool POSSystemIsSyrelin => applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SyreLin;

        public virtual int VendorSkuTypeSelectedIndex
        {
            get
            {
                // A negative backing value means "not loaded yet". The first read loads the stored
                // index through the setter, which also saves it back and raises notifications.
                if (vendorSkuTypeSelectedIndex < 0)
                {
                    VendorSkuTypeSelectedIndex = applicationSettingsService.GetSkuViewIndex(); // this is a backing setting
                }
                return vendorSkuTypeSelectedIndex;
            }
            set
            {
                try
                {
                    if (value != vendorSkuTypeSelectedIndex)
                    {
                        vendorSkuTypeSelectedIndex = value;
                        applicationSettingsService.SetSkuViewIndex(vendorSkuTypeSelectedIndex); // updates this setting     
                    }
                    // Raised even when the value did not change, so "CreateVendorSkuTypeItemList"
                    // is re-read on every assignment.
                    RaisePropertiesChanged("CreateVendorSkuTypeItemList", nameof(VendorSkuTypeSelectedIndex));
                }
                catch(Exception ex)
                {
                    // Errors from saving the setting are logged and swallowed, so a failed save
                    // does not break the binding that assigned the value.
                    logger.LogError(ex, ex.Message);
                }
  
            }
        }

        #endregion
        #endregion
    }
}
