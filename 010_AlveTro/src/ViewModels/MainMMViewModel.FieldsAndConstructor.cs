using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;

using AlveTro.CloudSync.Services;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Rounding.Services;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Background;
using AlveTro.Database;
using AlveTro.Database.Services;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using AlveTro.Models;
using AlveTro.Models.Menu;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.Services;
using AlveTro.Views;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using Newtonsoft.Json;

using Serilog;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

using Velopack;

using Application = System.Windows.Application;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using Path = System.IO.Path;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, System.IDisposable, IWhatsNewUi
{
    // per-job-type High Water Mark for the banner's completed-task logic. Seeded at
    // MonitorStartedUtc so completions from before launch are silently ignored; bumped
    // to the finished timestamp each time we surface a completed task.
    private readonly Dictionary<BackgroundJobType, DateTime> lastSeenFinishedUtc = new();
    /// <summary>
    /// Completions with a finish time earlier than this value are treated as already seen.
    /// </summary>
    private DateTime monitorStartedUtc = DateTime.UtcNow;

    // monotonic timestamp of the last tick where ANY job (or any hook) was active.
    private DateTime lastPipelineActiveUtc = DateTime.MinValue;
    private readonly Stopwatch interactiveRunStopwatch = new();

    /// <summary>Bound to <see cref="AlveTro.Controls.BackgroundJobBanner"/>. Built in
    /// <see cref="RenderBackgroundJobBanner"/>.</summary>
    public virtual string BackgroundJobBannerText { get; set; }= string.Empty;
    public virtual string BackgroundJobBannerTooltip { get; set; }= string.Empty;

    /// <summary>
    /// MinValue means no completed line has been shown yet.
    /// </summary>
    private DateTime completedBannerShownUtc = DateTime.MinValue; // monotonic UTC once a completed line renders,
                                                                  // i.e., drives STICKY display of the completed latch.

    #region Fields

    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
    private System.Threading.CancellationTokenSource CancellationTokenSource = new System.Threading.CancellationTokenSource();
    private readonly System.Threading.CancellationTokenSource reconcileCts = new System.Threading.CancellationTokenSource();
    private List<CompListItem> compList = [];
    /// <summary>
    /// Measures how long the current splash has been up; it is restarted and stopped by the
    /// heartbeat methods.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _splashElapsed = new System.Diagnostics.Stopwatch();
    /// <summary>
    /// The stall watch is constructed with 120. It is reseeded with the current logged phase each
    /// time a heartbeat starts.
    /// </summary>
    private readonly SplashPhaseStallWatch _phaseStallWatch = new SplashPhaseStallWatch(120);
    private string futureSpecificCostBreakValue = string.Empty;
    private string futureSpecificMarginValue = string.Empty;
    private string futureSpecificSkuValue = string.Empty;
    private string loadedSavedSelectionName = string.Empty;
    private int maximimRecords = -2;
    private List<PostUpdateProcessingStepType> PostUpdateProcessingSteps = new List<PostUpdateProcessingStepType>();
    private readonly SemaphoreSlim heavyPipelineGate = new SemaphoreSlim(1, 1);
    private string SearchSku = string.Empty;
    /// <summary>
    /// -1 means no vendor SKU type is selected.
    /// </summary>
    private int vendorSkuTypeSelectedIndex = -1;
    private string windowTitle = string.Empty;
    private readonly SplashReaperArming _splashArming = new();
    private string _lastLoggedSplashStatus = string.Empty;
    private readonly List<string> updatedSyrelinTables = new List<string>();
    private List<string> activeSelectionBoxFieldNames = new List<string>();

    #endregion

    #region Public Properties

    public virtual string UpdatesVersionAvailable { get; set; } = String.Empty;
    public IClipboardService ClipboardService { get; set; } = new ClipboardService();
    /// <summary>
    /// Gets or sets the collection of menu items for the Database menu
    /// Excludes Backup/Restore, ChangeDBUser, and Exit (available in Tools menu)
    /// </summary>
    public virtual ObservableCollection<DatabaseMenuItemViewModel> DatabaseMenuItems { get; set; } = [];
    public virtual ObservableCollection<DXTabItem> MainTabs { get; set; } = [];

    public virtual ObservableCollection<GridColumn> MainSummaryTableColumns { get; set; } = [];
    public virtual bool DoButtonsWork { get; set; } = true;

    public virtual ObservableCollection<string> FutureSpecificValueCostBreakValues { get; set; } = [];

    /// <summary>
    /// Source Support Issue PublicId for the loaded selection. Empty when none.
    /// Bound to the wait-indicator [Support Issue #XX] badge visibility.
    /// </summary>
    public virtual string ActiveSupportIssuePublicId { get; set; } = "";

    /// <summary>
    /// Tooltip for the wait-indicator badge — full SummaryText plus a hint to view the issue.
    /// </summary>
    public virtual string ActiveSupportIssueTooltip { get; set; } = "";

    /// <summary>
    /// Tooltip for the toolbar pill - "N issues awaiting review".
    /// </summary>
    public virtual string OpenSupportIssuesTooltip { get; set; } = "";

    /// <summary>
    /// Text shown on the toolbar pill.
    /// </summary>
    public virtual string OpenSupportIssuesPillText { get; set; } = "";

    /// <summary>Display status for the current loaded issue ("New" if none loaded).</summary>
    public virtual string OpenIssuesPillStatus { get; set; } = "New";

    /// <summary>
    /// Sub-menu header under Help. Flips to "[!N] Support Issues" when there are open-or-conflict issues awaiting review.
    /// </summary>
    public virtual string SupportIssuesMenuHeader { get; set; } = "Support Issues";

    /// <summary>
    /// Open-Status issues submitted by the current user. Populated by
    /// <see cref="RefreshIssuesMenuAsync"/>; rebuilt into the menu by
    /// <see cref="SupportIssueMenuBuilder"/> on a background thread.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<OpenIssueOption> OpenSupportIssues { get; } = new();

    /// <summary>
    /// Issues whose external IT fix has landed on the active server and are awaiting the
    /// user's sign-off in the survey window. Bound to the visibility of the
    /// [Issues Ready for Testing] menu item.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<OpenIssueOption> ReadyForTestingIssues { get; } = new();

    /// <summary>
    /// Background-built menu node tree behind <see cref="AlveTro.Models.Menu.SupportIssueMenuItem"/>.
    /// Leaf nodes carry a <see cref="AlveTro.Common.Models.DTO.OpenIssueOption"/> directly.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<AlveTro.Models.Menu.SupportIssueMenuItem> SupportIssueMenuItems { get; } = new();

    // Notifies PropertyChanged so Binding OfflineLicenseMessageEvaluator updates the Status bar
    // message when the license drifts to an offline state
    public virtual string OfflineLicenseModeMessage { get; set; } = String.Empty;

    // Notifies PropertyChanged so Binding OfflineLicenseMessageEvaluator updates the Status bar
    // message when POS data age crosses the warning thresholds
    public virtual string PosDataStaleMessage { get; set; } = String.Empty;

    public virtual string LatestVersion { get; set; } = String.Empty;

    public virtual string LoadedSavedSelectionNumber { get; set; } = String.Empty;
    public virtual ObservableCollection<FuturePriceSetToLevel> PriceLevelList { get; set; } = [];
    public virtual ObservableCollection<DatabaseMenuItemViewModel> ServerMenuItems { get; set; } = [];
    public virtual string StatusBarText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the system is currently processing data.
    /// When set to true, user interface operations may be restricted until processing completes.
    /// </summary>
    public virtual bool TopLoadingIsBusy { get; set; } = true;
    public virtual string UpdateAvailableMessage { get; set; } = String.Empty;
    public virtual string UpdateDownloadingText { get; set; } = string.Empty;
    public virtual ObservableCollection<VendorSkuTypeItem> VendorSkuTypeItemList { get; set; } = new ObservableCollection<VendorSkuTypeItem>();
    /// <summary>
    /// -1 means no percent has been reported yet, so the first real value, including 0, counts as a
    /// change.
    /// </summary>
    private int _lastReportedUpdatePercent = -1;

    // Tooltip surfaced on the Torch data-aging warning pill in the main toolbar.
    public virtual string DataAgingWarningTooltip { get; set; } = string.Empty;
    public virtual string WaitIndicatorText { get; set; } = string.Empty;

    /// <summary>
    /// -1 means no mailbox batch is loaded.
    /// </summary>
    private int DRAVEZAMailboxBatchIdLoaded = -1;

    private readonly string tempMainDataTable = "mainDataTable_temp";
    private AlveTro.Common.Enums.TaxonomyDisplayFormat dravezaTaxonomyFormat = AlveTro.Common.Enums.TaxonomyDisplayFormat.Legacy;
    private Dictionary<string, int> strategyCounts = new();
    private string nextStrategyTriggerSource = "Unattributed";
    private string currentStrategyTriggerSource = "Unattributed";

    //N=number of net-priced SKUs. Initialized to -1 when we don't know it (e.g., before the
    // pipeline has produced any NetPrice). A negative sentinel means "not yet known".
    private int _netPricedSkuCount = -1;

    public virtual string RuntimeDamagedTooltip { get; set; } = string.Empty;
    public virtual string SettingsBlockedTooltip { get; set; } = string.Empty;

    public virtual string StoreClosedTooltip { get; set; } = string.Empty;

    public virtual string StoreClosedCaption { get; set; } = string.Empty;

    #endregion
    public MainMMViewModel(
        ILogger<MainMMViewModel> logger,
        IPricingStrategyService pricingStrategyService,
        IFieldSettingsService fieldSettingsService,
        IGlobalFileConfigService globalFileConfigService,
        IStrategyFormulaService strategyFormulaService,
        IProgressService progressService,
        FieldPairModelDelegate fieldPairModelFactory,
        Dispatcher dispatcher,
        ISoftwareLicenseService softwareLicenseService,
        ICostBreakService costBreakService,
        IConnectionStringProvider connectionStringProvider,
        IEpicorStoreNumberService epicorStoreNumberService,
        IDIBMailboxBatchService dravezaMailboxBatchService,
        ILoggingManagementService loggingManagementService,
        DatabaseService databaseService,
        AlveTroDbContextFactory dbContextFactory,
        IZonePricingService zonePricingService,
        IStoreConfigurationIssueCollector storeConfigurationIssues,
        ISqlScriptService sqlScriptService,
        IApiClientService apiClientService,
        IBackupService backupService,
        IApplicationUninstallerService applicationUninstallerService,
        IUniqueListService uniqueListService,
        IDatabaseUpdateService databaseUpdateService,
        IMySqlCompassLocalDataService mySqlCompassLocalDataService,
        IMySqlConnectionDetail mySqlConnectionDetail,
        IMySqlConnectionFactory connectionFactory,
        ILocalNetworkService localNetworkService,
        IPerformanceMonitorService performanceMonitorService,
        FuturePricePanelViewModelFullFactoryAsyncDelegate futurePricePanelViewModelFullFactoryDelegate,
        IVendorSyncService vendorSyncService,
        IMultiTableSyncService multiTableSyncService,
        ISybefenCurrentBuilder sybefenCurrentBuilder,
        IMMVendorDataBuilder mmVendorDataBuilder,
        ICloudConnectionService cloudConnectionService,
        IPriceLevelListService priceLevelListService,
        ViewManagerViewModel viewManagerViewModel,
        IAboutSettingsService aboutSettingsService,
        StoreManagerViewModelFactoryDelegate storeManagerViewModelFactory,
        ISelectionService selectionService,
        IRSImportFileHelperService rsImportFileHelperService,
        EditSortSequenceViewModel editSortSequenceViewModel,
        ApplicationSettingsService applicationSettingsService,
        ExcelMapServiceFactoryDelegate excelMapServiceFactoryDelegate,
        IRoundingSchemeService roundingSchemeService,
        IRoundingServiceFuture roundingService,
        ISqlBackupService sqlBackupService,
        IBackupMetadataProvider backupMetadataProvider,
        IStrategyExecutionLoggerService strategyExecutionLoggerService,
        IStrategyExecutionTrackingService strategyExecutionTrackingService,
        Services.Diagnostics.IQueryStoreDiagnosticsService queryStoreDiagnosticsService,
        IMinMaxService minMaxService,
        AlveTro.Services.IWhatsNewCoordinator whatsNewCoordinator,
        AlveTro.Services.IDemoModeWorkflowService demoModeWorkflowService,
        AlveTro.Services.IEpicorStoreHistoryService epicorStoreHistoryService,
        AlveTro.Services.INewProductSpreadsheetService newProductSpreadsheetService,
        AlveTro.Services.IBackupWorkflowService backupWorkflowService,
        AlveTro.Services.IDatabaseSwitchService databaseSwitchService,
        AlveTro.Services.ISittingMarginTelemetryService sittingMarginTelemetryService,
        AlveTro.Services.IMainTableRebuildService mainTableRebuildService,
        AlveTro.Services.IFalconImportService falconImportService,
        IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        this.mainTableRebuildService = mainTableRebuildService;
        this.falconImportService = falconImportService;
        this.newProductSpreadsheetService = newProductSpreadsheetService;
        this.backupWorkflowService = backupWorkflowService;
        this.databaseSwitchService = databaseSwitchService;
        this.sittingMarginTelemetryService = sittingMarginTelemetryService;
        this.whatsNewCoordinator = whatsNewCoordinator;
        this.demoModeWorkflowService = demoModeWorkflowService;
        this.epicorStoreHistoryService = epicorStoreHistoryService;
        this.strategyExecutionLoggerService = strategyExecutionLoggerService;
        this.strategyExecutionTrackingService = strategyExecutionTrackingService;
        this.queryStoreDiagnosticsService = queryStoreDiagnosticsService;
        this.sqlBackupService = sqlBackupService;
        this.backupMetadataProvider = backupMetadataProvider;
        this.loggingManagementService = loggingManagementService;
        this.minMaxService = minMaxService;
        this.costBreakService = costBreakService;
        this.fieldPairModelFactory = fieldPairModelFactory;
        this.progressService = progressService;


        // Subscribed before the progress updater is fetched, so events raised during setup still
        // reach the handler.
        progressService.OnProgressEvent += OnProgressServiceEventHandler;


        // The configuration is keyed by this class name; the updater and the debouncer come as a
        // pair.
        var tupleReturn = progressService.GetProgressUpdaterConfiguration(nameof(MainMMViewModel));

        this.progressUpdater = tupleReturn.progressUpdater;
        this.busyDebouncer = tupleReturn.debouncer;
        // The busy debouncer also reacts to progress events from these named sources, not only
        // from this view model.
        busyDebouncer.AddSourceListener("RoundingSchemeService", "PricingStrategyService", nameof(SkuLevelExceptionsViewModel));
        this.dispatcher = dispatcher;
        this.logger = logger;
        this.pricingStrategyService = pricingStrategyService;
        this.pricingStrategyService.ActiveStrategyChanging += OnActiveStrategyChanging;
        this.pricingStrategyService.ActiveStrategyChanged += OnActiveStrategyChanged;
        this.pricingStrategyService.StrategyListChanged += OnStrategyListChanged;
        this.pricingStrategyService.StepsChanged += OnStepsChanged;
        this.pricingStrategyService.PropertyChanged += OnServicePropertyChanged;
        this.dbContextFactory = dbContextFactory;
        this.applicationUninstallerService = applicationUninstallerService;
        this.storeManagerViewModelFactory = storeManagerViewModelFactory;
        this.editSortSequenceViewModel = editSortSequenceViewModel;
        this.excelMapServiceFactoryDelegate = excelMapServiceFactoryDelegate;
        this.applicationSettingsService = applicationSettingsService;
        this.fieldSettingsService = fieldSettingsService;
        this.zonePricingService = zonePricingService;
        this.storeConfigurationIssues = storeConfigurationIssues;
        this.sqlScriptService = sqlScriptService;
        this.selectionService = selectionService;

        this.strategyFormulaService = strategyFormulaService;
        this.uniqueListService = uniqueListService;

        this.rsImportFileHelperService = rsImportFileHelperService;
        this.aboutSettingsService = aboutSettingsService;
        this.dravezaMailboxBatchService = dravezaMailboxBatchService;
        this.databaseUpdateService = databaseUpdateService;
        this.globalFileConfigService = globalFileConfigService;
        this.futurePricePanelViewModelFullFactoryDelegate = futurePricePanelViewModelFullFactoryDelegate;
        this.priceLevelListService = priceLevelListService;
        this.viewManagerViewModel = viewManagerViewModel;

        this.viewManagerViewModel.OnActiveColumnViewName_Changed += OnActiveViewNameChanged;
        this.viewManagerViewModel.OnActiveSelectionBoxViewName_Changed += OnActiveViewNameChanged;
        this.mySqlConnectionDetail = mySqlConnectionDetail;
        this.connectionFactory = connectionFactory;
        this.localNetworkService = localNetworkService;
        this.epicorStoreNumberService = epicorStoreNumberService;
        this.mySqlCompassLocalDataService = mySqlCompassLocalDataService;
        this.roundingSchemeService = roundingSchemeService;
        this.performanceMonitorService = performanceMonitorService;
        this.vendorSyncService = vendorSyncService;
        this.multiTableSyncService = multiTableSyncService;
        this.sybefenCurrentBuilder = sybefenCurrentBuilder;
        this.mmVendorDataBuilder = mmVendorDataBuilder;
        this.cloudConnectionService = cloudConnectionService;
        this.backupService = backupService;
        this.apiClientService = apiClientService;
        this.databaseService = databaseService;
        this.connectionStringProvider = connectionStringProvider;
        this.softwareLicenseService = softwareLicenseService;

        // Subscribe to connection string changes to reinitialize when user switches databases
        connectionStringProvider.ConnectionStringChanged += async (sender, newConn) =>
        {
            try
            {
                await ConnectionStringProvider_ConnectionStringChanged(sender, newConn);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ConnectionStringChanged: Reinitialization after external connection change failed");
            }
        };
    }
    /// <summary>
    /// Handles connection string changes to reinitialize views when user switches databases externally
    /// </summary>
    private async Task ConnectionStringProvider_ConnectionStringChanged(object? sender, string e)
    {
        // Skip if we're already doing a reinitialization (triggered by ChangeDatabaseAsync)
        if (_isReinitializing || !initialLoadCompleted)
        {
            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("ConnectionStringChanged: Skipping reinitialization (isReinitializing={IsReinit}, initialLoadCompleted={InitLoad})",
                    _isReinitializing, initialLoadCompleted);
            return;
        }

        // Despite the variable name, a successful result means the new connection string
        // validated. An invalid connection causes no reinitialization and no message.
        var brokenConn = await connectionStringProvider.ConnectionStringIsValidAsync();
        if (brokenConn.IsSuccess)
        {
            logger.LogInformation("ConnectionStringChanged: External connection change detected, reinitializing");
            await ReinitializeForDatabaseChangeAsync();
        }
    }

    /// <summary>
    /// Reinitializes views and options after the database has been changed externally.
    /// This is a full reinitialize similar to what AppLaunchService does at startup.
    /// </summary>
    public async Task ReinitializeForDatabaseChangeAsync()
    {
        // Ensure only one reinitialization runs at a time
        if (_isReinitializing)
        {
            logger.LogWarning("ReinitializeForDatabaseChangeAsync: Already reinitializing, skipping");
            return;
        }

        try
        {
            _isReinitializing = true;
            // While this is false, property-change handlers and
            // ConnectionStringProvider_ConnectionStringChanged skip their work. Nothing in this
            // method sets it back to true.
            initialLoadCompleted = false; // Prevent property changes from triggering async operations


            // Reset Startup Checks
            AlveTro.Extensions.DI.Get<AlveTro.Startup.Services.IStartupCheckService>()?.ResetStartupChecksFlag();
            // Show splash screen and blank main window during reinitialization
            ShowSplashScreen();

            // Wait for any in-flight post-startup maintenance to finish before we touch the database;
            // it shares DbContext + connection singletons with the reinitialization.
            var deferredMaintenance = _deferredMaintenanceTask;
            // The task is copied into a local so its completion check reads one consistent value.
            if (deferredMaintenance is not null && !deferredMaintenance.IsCompleted)
            {
                SetSplashScreenState("Waiting for database maintenance to finish before switching…");
                logger.LogInformation("ReinitializeForDatabaseChangeAsync: waiting for in-flight deferred maintenance");
                try { await _deferredMaintenanceTask; }
                catch (Exception ex) { logger.LogWarning(ex, "Deferred maintenance faulted while a database switch waited on it"); }
            }
            SetSplashScreenState("Opening Selected Database...");
            // This pause lets the splash state repaint before the database work below starts.
            await Task.Delay(SKU_BATCH_SIZE);
            // Ensure ApplicationSettings table exists in new database
            logger.LogInformation("ReinitializeForDatabaseChangeAsync: Ensuring ApplicationSettings table exists");
            await this.applicationSettingsService.EnsureTableExistsAsync();

            // Reload application settings (including validation settings) from new database
            logger.LogInformation("ReinitializeForDatabaseChangeAsync: Reloading ApplicationSettingsService");
            await this.applicationSettingsService.ReinitializeAsync();
            // Caches are reset only after settings have been reloaded from the new database, so
            // later reads pick up the new connection's values.
            databaseService.ResetCachesForDatabaseChange();

            // Drop Query Store availability+log caches so the History check below sees probe state for
            // the newly-selected database instead of the old one.
            queryStoreDiagnosticsService.ResetDatabaseState();

            // A JWT token and cache entries from the previous database have no place on the new one.
            // Clearing them forces a fresh login / fresh API reads after a live database switch.
            AlveTro.Extensions.DI.Get<AlveTro.Services.IApiTokenManager>()?.InvalidateToken();
            apiClientService.ClearCachedServerUrl();
            AlveTro.Extensions.DI.Get<AlveTro.Services.IApiResponseCacheService>()?.ClearAll();
            cloudConnectionService.InvalidateCache();
            // This must finish before FuturePricePanel reloads, because the panel copies from this
            // refreshed cache.
            await roundingSchemeService.RefreshSchemeCacheAsync();
            // The FuturePricePanel may already exist. If so, reload its rounding schemes to keep the two caches in sync.
            FuturePricePanel?.ReloadRoundingSchemes();

            // One-time notice about rounding schemes whose erroneous increment rule was corrected.
            await ShowErroneousIncrementNoticeIfNeededAsync();

            // Now check Version Gate to cancel the splash, if the current database is newer than the app.
            string databaseVersion = await applicationSettingsService.GetSettingDirectAsync(ApplicationSettingKey.LastRunVersionDateTime);
            // Compares the version the database last ran with against the running program's
            // version. If the database was last run by a newer program version, the switch is
            // gated behind a confirmation.
            if (AlveTroVersionSettings.IsRunningVersionOlderThan(databaseVersion))
            {
                string appVersion = AlveTroVersionSettings.ProgramVersionSemVer;
                logger.LogWarning("VERSION GATE: Cannot switch — running {Running}, database {Stored}",
                    appVersion, databaseVersion);

                // The splash is hidden so the modal message box is not covered by it.
                HideSplashScreen();

                // Put up a suggestion, if the user really wants to override =>
                MessageBoxResult mbResult = MessageBoxService.Show(
                    $"This database was last updated by AlveTro version {databaseVersion}.\n\n" +
                    $"Your current version ({appVersion}) is older and may not be compatible " +
                    $"with this database.\n\nIt is strongly recommended that you update to the latest version.\n\nAre you sure you want to continue? Data loss can occur.",
                    "Database Version Mismatch",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (mbResult != MessageBoxResult.Yes)
                {
                    logger.LogWarning("VERSION GATE: User declined to open database {Stored} with app version {Running}; reinitialization skipped",
                        databaseVersion, appVersion);
                    // Returning here still runs the finally block, which clears _isReinitializing
                    // and hides the splash. initialLoadCompleted stays false, so later
                    // connection-change events are skipped.
                    return;
                }

                logger.LogWarning("VERSION GATE: User chose to bypass version check on database switch");
                ShowSplashScreen();
            }

            // Check if database needs migration
            SetSplashScreenState("Checking database schema...");
            var migrationService = AlveTro.Extensions.DI
                .Get<AlveTro.Services.IDatabaseMigrationService>();

            if (await migrationService.DatabaseNeedsMigrationCheckAsync(AlveTroVersionSettings.ProgramVersionSemVer))
            {
                SetSplashScreenState("Updating database schema...");
                // The schema version is recorded only when the update succeeds. On failure the
                // next check reports that migration is still needed.
                var schemaResult = await migrationService.UpdateDatabaseSchemaAsync(true, null, null, true);
                if (schemaResult.IsSuccess)
                {
                    await migrationService.SetMigrationVersionAsync(AlveTroVersionSettings.ProgramVersionSemVer);
                }

                // Re-load settings after migration
                logger.LogInformation("ReinitializeForDatabaseChangeAsync: Re-loading settings after database migration");
                // Settings are reloaded whether or not the migration succeeded.
                await applicationSettingsService.ReinitializeAsync();
            }

            // Validate license
            SetSplashScreenState("Validating license...");
            var licenseValidationService = AlveTro.Extensions.DI.Get<ILicenseValidationService>();
            var licenseResult = await licenseValidationService.ValidateLicenseAsync();

            // Failure reasons not listed below only produce a log entry, and the switch continues.
            if (!licenseResult.IsValid)
            {
                logger.LogWarning("ReinitializeForDatabaseChangeAsync: License validation failed - {Reason}: {Message}",
                    licenseResult.FailureReason, licenseResult.ErrorMessage);

                // Only these reasons open the configuration window. Cancelling that window is
                // logged and the reinitialization carries on.
                if (licenseResult.FailureReason == LicenseFailureReason.MissingConfiguration ||
                    licenseResult.FailureReason == LicenseFailureReason.InvalidStoreOrVendor ||
                    licenseResult.FailureReason == LicenseFailureReason.NoLicenseFound ||
                    licenseResult.FailureReason == LicenseFailureReason.StoreIdentityContradictsDatabase)
                {
                    // The splash is hidden while the license window is modal, then shown again
                    // afterwards.
                    HideSplashScreen();
                    var configResult = await licenseValidationService.ShowLicenseConfigurationWindowAsync(licenseResult);
                    if (!configResult.Success)
                    {
                        logger.LogWarning("ReinitializeForDatabaseChangeAsync: User cancelled license configuration");
                    }

                    ShowSplashScreen();
                }
            }

            // Update title bar to reflect the new database
            SetMainWindowTitle();

            // Field mappings must be current before the views below are rebuilt from the new
            // database.
            await this.fieldSettingsService.RefreshFieldMappingsAsync();

            // Refresh views - first from the new database, then UI templates
            SetSplashScreenState("Refreshing views from new database...");
            // Selection tabs come from the database and must load before the column views and
            // templates that build on them.
            await viewManagerViewModel.RefreshSelectionTabsAsync();
            viewManagerViewModel.RefreshColumnViews();

            SetSplashScreenState("Loading view templates...");
            await viewManagerViewModel.InitializeViewTemplatesAsync();

            SetSplashScreenState("Resetting application services...");
            // The strategy service is reset before background initialization starts, so it does
            // not start from the previous database's state.
            pricingStrategyService.ResetForDatabaseChange();
            pricingStrategyService.StartBackgroundInitialization();

            // Post-startup processing runs only after all services point at the new database.
            await ProcessPostStartupAsync();

            // Notify UI that data has changed
            RaisePropertiesChanged(nameof(MainTabs), nameof(SelectedTabIndex), nameof(MainTableColumns), nameof(FuturePricePanel));

            logger.LogInformation("ReinitializeForDatabaseChangeAsync: Reinitialization completed");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ReinitializeForDatabaseChangeAsync: Error during reinitialization");
            // The error is rethrown after logging; the finally block still clears the flag and
            // hides the splash.
            throw;
        }
        finally
        {
            // Only the reentry flag is cleared here.
            _isReinitializing = false;
            // Hide splash screen - main window will be shown when ViewModel finishes loading
            HideSplashScreen();
        }
    }

    /// <summary>
    /// Shows a one-time notice listing the rounding schemes whose erroneous increment rule was corrected.
    /// </summary>
    private async Task ShowErroneousIncrementNoticeIfNeededAsync()
    {
        try
        {
            // The setting holds scheme names separated by '|'. For example, "Std|Promo" produces
            // two bullet lines; empty segments are dropped.
            string affected = applicationSettingsService.GetValue<string>(
                "ErroneousIncrementCorrectedSchemes", string.Empty);
            // A missing or blank list means there is nothing to report, so no acknowledgement is
            // written.
            if (string.IsNullOrWhiteSpace(affected)) { return; }

            bool acknowledged = applicationSettingsService.GetValue<bool>(
                "ErroneousIncrementNoticeAck", false);
            // Once this flag is acknowledged, the notice is never shown again for this database's
            // settings, even if the list changes later.
            if (acknowledged) { return; }

            var schemes = affected.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            var sb = new StringBuilder();
            sb.AppendLine("A configuration error was found and corrected in the following rounding scheme(s):");
            sb.AppendLine();
            foreach (string schemeName in schemes)
            {
                sb.AppendLine($"     • {schemeName}");
            }
            sb.AppendLine();
            sb.AppendLine("These schemes contained an invalid increment-rounding rule that left higher-priced items " +
                          "(those above the price level set in the scheme) UNROUNDED. That rule has been removed, " +
                          "so those items will now be rounded by the scheme's normal rules.");
            sb.AppendLine();
            sb.AppendLine("Please review these schemes using the 'Check' button to confirm the results are what " +
                          "you intend. If you meant for those higher-priced items NOT to be rounded, please contact " +
                          "LorraBex support.");
            MessageBoxService.ShowMessage(
                sb.ToString(),
                "Rounding Scheme Corrected",
                MessageButton.OK,
                MessageIcon.Warning);
            // The flag is written only after the user closes the message box. If this write fails,
            // the notice is shown again at the next reinitialization.
            await applicationSettingsService.SetValueAsync(
                "ErroneousIncrementNoticeAck", true);
        }
        catch (Exception ex)
        {
            // All failures are swallowed, so a problem with the notice never stops the database
            // switch.
            logger.LogWarning(ex, "ShowErroneousIncrementNoticeIfNeededAsync failed");
        }
    }

    private async Task RunAutoUpdateTaskAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // The loop re-reads _autoUpdateTimer on every pass, so once StopAutoUpdateTimer nulls
            // the field the loop ends after the current tick. A disposed timer makes
            // WaitForNextTickAsync return false, and a cancelled token makes it throw
            // OperationCanceledException, which is caught below.
            while (_autoUpdateTimer is { } timer && await timer.WaitForNextTickAsync(cancellationToken))
            {
                // Each tick waits for this call to finish before waiting for the next one, so
                // update checks never overlap within one loop.
                await ExecuteAutoUpdateTaskSafeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when timer is stopped
        }
        catch (ObjectDisposedException)
        {
            // Expected when timer is disposed
        }
        catch (InvalidOperationException)
        {
            // Expected when app is closing — can't access IOptions/MessageBox during shutdown
        }
    }

    /// <summary>
    /// Running state comes from the task field alone, which StopAutoUpdateTimer clears. It reads
    /// true from StartAutoUpdateTimer onward, even before the first tick.
    /// </summary>
    private bool IsAutoUpdateTimerRunning => _autoUpdateBackgroundTask != null;

    public void StartAutoUpdateTimer(TimeSpan timeSpan)
    {
        // Tears down any earlier timer first, so only one loop is armed at a time. The previous
        // background task is not awaited; it ends on its own once its token is cancelled or its
        // timer is disposed.
        StopAutoUpdateTimer();

        // Each start gets a fresh token source because StopAutoUpdateTimer disposes the old one
        // and it cannot be reused.
        _autoUpdateCancellationTokenSource = new System.Threading.CancellationTokenSource();
        _autoUpdateTimer = new PeriodicTimer(timeSpan);
        // The task is started here but not awaited. The field is kept only so
        // IsAutoUpdateTimerRunning can report whether a loop is armed.
        _autoUpdateBackgroundTask = RunAutoUpdateTaskAsync(_autoUpdateCancellationTokenSource.Token);

        logger.LogInformation("Periodic update check armed — next check in {Interval}", timeSpan);
    }

    public void StopAutoUpdateTimer()
    {
        // Cancel comes before Dispose so the pending WaitForNextTickAsync is woken with
        // cancellation instead of touching a disposed source. Calling this twice is harmless
        // because every field is null-checked and then nulled.
        _autoUpdateCancellationTokenSource?.Cancel();
        _autoUpdateCancellationTokenSource?.Dispose();
        _autoUpdateCancellationTokenSource = null;

        _autoUpdateTimer?.Dispose();
        _autoUpdateTimer = null;

        // Dropping the reference does not stop the task; cancelling the token and disposing the
        // timer above is what ends it.
        _autoUpdateBackgroundTask = null;
    }

    private void StartSplashHeartbeat()
    {
        if (IsHeadless) { return; }
        if (_splashHeartbeatTimer != null) { return; }   // Reset path reuses the running heartbeat — only one source may drive the splash.
        // The elapsed clock restarts only when a new heartbeat starts. Because of the guard above,
        // a second call during a running splash keeps the original elapsed time.
        _splashElapsed.Restart();

        _phaseStallWatch.Reset(_lastLoggedSplashStatus); // Seed from the phase already logged.
        _splashStallEscalated = false;                   // Re-arm for a fresh splash window.
        _splashHeartbeatCts = new CancellationTokenSource();
        // One-second ticks drive the splash heartbeat loop.
        _splashHeartbeatTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The timer and token are passed in rather than read from fields, so the loop keeps its
        // own instances even after StopSplashHeartbeat nulls the fields.
        _splashHeartbeatTask = RunSplashHeartbeatAsync(_splashHeartbeatTimer, _splashHeartbeatCts.Token);
    }

    private void StopSplashHeartbeat()
    {
        // Cancel happens before Dispose, for the same reason as in StopAutoUpdateTimer. Nulling
        // _splashHeartbeatTimer lets a later StartSplashHeartbeat pass its "already running"
        // guard.
        _splashHeartbeatCts?.Cancel();
        _splashHeartbeatCts?.Dispose();
        _splashHeartbeatCts = null;
        _splashHeartbeatTimer?.Dispose();
        _splashHeartbeatTimer = null;
        // The stopwatch is stopped, not reset, so the last splash duration stays readable until
        // the next start.
        _splashElapsed.Stop();
    }
}
