using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Xpf.Grid;
using AlveTro.CloudSync.Services;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Rounding.Services;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Background;
using AlveTro.Common.Services.DravezaTaxonomy;
using AlveTro.Database.Services;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using AlveTro.Models;
using AlveTro.Models.Menu;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Diagnostics;
using AlveTro.Services.Headless;
using AlveTro.Startup.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// The fields, properties and helpers the other MainMMViewModel parts use but do not declare.
/// </summary>
public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    #region Injected services (assigned in the constructor)

    private readonly IFieldSettingsService fieldSettingsService;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IStrategyFormulaService strategyFormulaService;
    private readonly IProgressService progressService;
    private readonly FieldPairModelDelegate fieldPairModelFactory;
    private readonly Dispatcher dispatcher;
    private readonly ISoftwareLicenseService softwareLicenseService;
    private readonly ICostBreakService costBreakService;
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly IEpicorStoreNumberService epicorStoreNumberService;
    private readonly IDIBMailboxBatchService dravezaMailboxBatchService;
    private readonly ILoggingManagementService loggingManagementService;
    private readonly AlveTroDbContextFactory dbContextFactory;
    private readonly IZonePricingService zonePricingService;
    private readonly IStoreConfigurationIssueCollector storeConfigurationIssues;
    private readonly ISqlScriptService sqlScriptService;
    private readonly IApiClientService apiClientService;
    private readonly IBackupService backupService;
    private readonly IApplicationUninstallerService applicationUninstallerService;
    private readonly IUniqueListService uniqueListService;
    private readonly IDatabaseUpdateService databaseUpdateService;
    private readonly IMySqlCompassLocalDataService mySqlCompassLocalDataService;
    private readonly IMySqlConnectionDetail mySqlConnectionDetail;
    private readonly IMySqlConnectionFactory connectionFactory;
    private readonly ILocalNetworkService localNetworkService;
    private readonly IPerformanceMonitorService performanceMonitorService;
    private readonly FuturePricePanelViewModelFullFactoryAsyncDelegate futurePricePanelViewModelFullFactoryDelegate;
    private readonly IVendorSyncService vendorSyncService;
    private readonly IMultiTableSyncService multiTableSyncService;
    private readonly ISybefenCurrentBuilder sybefenCurrentBuilder;
    private readonly IMMVendorDataBuilder mmVendorDataBuilder;
    private readonly ICloudConnectionService cloudConnectionService;
    private readonly IPriceLevelListService priceLevelListService;
    private readonly ViewManagerViewModel viewManagerViewModel;
    private readonly IAboutSettingsService aboutSettingsService;
    private readonly StoreManagerViewModelFactoryDelegate storeManagerViewModelFactory;
    private readonly AlveTro.Services.ISelectionService selectionService;
    private readonly IRSImportFileHelperService rsImportFileHelperService;
    private readonly EditSortSequenceViewModel editSortSequenceViewModel;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly ExcelMapServiceFactoryDelegate excelMapServiceFactoryDelegate;
    private readonly ISqlBackupService sqlBackupService;
    private readonly IBackupMetadataProvider backupMetadataProvider;
    private readonly IStrategyExecutionTrackingService strategyExecutionTrackingService;
    private readonly IQueryStoreDiagnosticsService queryStoreDiagnosticsService;
    private readonly IMinMaxService minMaxService;
    private readonly IWhatsNewCoordinator whatsNewCoordinator;
    private readonly IDemoModeWorkflowService demoModeWorkflowService;
    private readonly IEpicorStoreHistoryService epicorStoreHistoryService;
    private readonly INewProductSpreadsheetService newProductSpreadsheetService;
    private readonly IBackupWorkflowService backupWorkflowService;
    private readonly IDatabaseSwitchService databaseSwitchService;
    private readonly ISittingMarginTelemetryService sittingMarginTelemetryService;
    private readonly IMainTableRebuildService mainTableRebuildService;
    private readonly IFalconImportService falconImportService;
    private readonly IServiceProvider serviceProvider;
    private readonly IProgressUpdaterService progressUpdater;
    private readonly Debouncer busyDebouncer;

    #endregion

    #region Services resolved on first use

    private IRuntimeRepairService? _runtimeRepairService;
    private ISettingsFolderRepairService? _settingsFolderRepairService;
    private IStoreIdentityHealthService? _storeIdentityHealthService;
    private PrintToDestinationService? printToDestinationService;
    private IPropelloImportService? propelloImportService;
    private IMessageBoxService? headlessMessageBoxService;
    private IDispatcherService? headlessDispatcherService;
    private ISplashScreenManagerService? splashScreenService;
    private IHeadlessProgressReporter? headlessReporter;
    private FieldPairModel? fieldPairs;

    #endregion

    #region Constants

    /// <summary>Staging table the bulk catalog add and re-add paths load into.</summary>
    private const string CatalogAddStagingTable = "CatalogAddStaging";

    /// <summary>From this many items on, the DRAVEZA catalog add and re-add go through the bulk path.</summary>
    private const int BulkReAddThreshold = 500;

    private const string NewProductImportedSubfolder = "Imported";
    private const string NewProductLogSubfolder = "Logs";

    /// <summary>Appended to the window title while training mode is on.</summary>
    private const string TrainingTitleSuffix = " - Training Mode";

    /// <summary>Failure reason recorded when a pending update was installed but the old version still runs.</summary>
    private const string UpdateFailureReasonSwapNoOp = "The update was installed but the new version did not start (the swap had no effect)";

    /// <summary>Item text of the wildcard entry a selection box list carries after ALL.</summary>
    private const string WildcardSentinel = "*Wildcard*";

    #endregion

    #region Run state

    private bool initialLoadCompleted;
    private bool loadSequenceCompleted;
    private bool windowLoaded;
    private bool disposed;
    private bool _isReinitializing;
    private bool _isProcessingStartup;
    private Task? _deferredMaintenanceTask;
    private bool _firstRunSyncPerformed;
    private bool layoutHelperWorking;
    private bool showedDeleteMessage;
    private bool updatedDRAVEZAMemberNumbers;
    private bool _diagnosticsAuthorized;

    // Strategy execution
    private bool executingStrategy;
    private bool strategyRunInProgress;
    private bool suppressRunCompletionUi;
    private bool? strategyResultsAvailable;
    private bool _isProcessingSteps;
    private bool _rebuildNeededAfterProcessing;
    private bool _useSessionLegacyStrategyManager;
    private string? strategyManagerInitialStepName;
    private DateTime? lastStrategyRunEndedAt;
    private int? secondsSinceLastStrategyRun;
    private StrategyExecutionSummaryData? lastExecutionSummary;
    private StrategyExecutionSummaryViewModel? activeExecutionSummaryVm;
    private SittingMarginResult? lastProfitMetrics;
    private StrategyLoadErrorAction? strategyErrorActionForExecution;
    private StrategyExecutionVendorSkusAffectedFlag executionVendorSkusAffectedFlag = StrategyExecutionVendorSkusAffectedFlag.None;
    private List<string>? _pendingFpPanelErrors;
    private LoadedCustomGroupState? _loadedCustomGroup;
    private bool? setFuturePriceOnClick;
    private int _setFpClickInFlight;
    private ApplySpecialFiltersListType applySpecialFiltersType = ApplySpecialFiltersListType.NotSet;
    private TaskCompletionSource<bool>? _selectionBoxRebuildGate;
    private bool _priceExportInProgress;

    // Imports
    private bool posImportCancelled;
    private bool retryPosImportRequested;
    private bool reuseDownloadedPosFileOnce;
    private PosFetchSnapshot? lastPosFetch;
    private string? epicorInfileFailureReason;
    private PosImportFailure? epicorInfileFailure;
    private ModifierKeys? modifierKeys;

    // Background jobs
    private DispatcherTimer? backgroundJobTimer;
    private BackgroundJobStatusRecord? lastBadgeRecord;
    private BackgroundJobType? completedReloadJobType;
    private BackgroundJobLockHandle? interactiveLockHandle;
    private DateTime interactiveRunStartedUtc;
    private bool applyingParkedRebuild;

    // Splash heartbeat
    private bool _pendingBusy;
    private bool _splashVisible;
    private bool _splashStallEscalated;
    private int _strandedTicks;
    private PeriodicTimer? _splashHeartbeatTimer;
    private CancellationTokenSource? _splashHeartbeatCts;
    private Task? _splashHeartbeatTask;

    // Auto update
    /// <summary>Hours between update checks: 1, 2, 4, 8, then 99 for the daily fixed-time cadence.</summary>
    private int autoUpdateIntervalHours = 1;
    private PeriodicTimer? _autoUpdateTimer;
    private CancellationTokenSource? _autoUpdateCancellationTokenSource;
    private Task? _autoUpdateBackgroundTask;

    // Indicators
    private DispatcherTimer? _dataAgingTimer;
    private DispatcherTimer? _issuePollingTimer;
    private bool _runtimeHealthSubscribed;
    private bool _settingsHealthSubscribed;
    private bool _storeIdentitySubscribed;

    // Views
    private ObservableCollection<ApplicationThemeViewModel>? applicationThemeNames;
    private ObservableCollection<GridColumn>? mainTableColumns;
    private DravezaTaxonomyIndex? dravezaTaxonomyIndex;
    private int summaryOptionIndex;

    #endregion

    #region Properties

    /// <summary>Raised again whenever a Future Price panel value changes.</summary>
    public virtual bool IsDirty { get; set; }

    /// <summary>Position of the active strategy in the strategy list, -1 when it is not listed.</summary>
    public int StrategyListSelectedIndex =>
        pricingStrategyService?.AvailableStrategies?.IndexOf(ActiveStrategy ?? string.Empty) ?? -1;

    /// <summary>True when the last saved selection load recorded a strategy date.</summary>
    public virtual bool StrategiesLoaded { get; set; }

    public virtual EditSortSequenceViewModel? SortSequenceViewModel { get; set; }

    /// <summary>Header and module menus shown in the main menu bar.</summary>
    public ObservableCollection<object> AppModHeaderMenuItems { get; } = new();

    public virtual string ToolbarTypeToCreate { get; set; } = string.Empty;

    /// <summary>The main results grid, captured when it first loads or sorts.</summary>
    private GridControl? CenterGridControl { get; set; }

    private bool StrategyManagerDisplayed { get; set; }

    /// <summary>Epicor stores read from the MySQL import manager for the current import, or null.</summary>
    private List<StoreManagerInfo>? ProcessMySqlStoreManagerInfoViewModels { get; set; }

    /// <summary>True when the Epicor import reads Compass over MySQL instead of the FTP INFILE.</summary>
    private bool Compass => mySqlConnectionDetail.UseMySqlCompass;

    #endregion

    #region Renamed members (callers use these names)

    private Task<SavedSelectionLoadResult> LoadSavedSelectionByNameAsync(string saveSelectionName, bool refreshData = false) =>
        LoadUIFromSavedSelectionNameAsync(saveSelectionName, refreshData);

    private Task<Result<LoadSelectionFromStringResult>> LoadUIFromFromSavedSelectionNameStringAsync(string savedSelectionName, string ruleText) =>
        LoadSelectionFromStringAsync(savedSelectionName, ruleText);

    private Task<int> CaptureStrategyComparisonSnapshotAsync(string strategyName, StrategyExecutionSummaryData? summary) =>
        TryCaptureSnapshotAsync(strategyName, summary);

    private Task<bool> EnsureStrategyColumnsPresentAsync(string strategyName) =>
        EnsureStrategyValidAgainstCurrentColumnViewAsync(strategyName);

    private Task<bool> IsMicrosoftAceOleDb12InstalledAsync() => IsMicrosoftSybefenOleDb12InstalledAsync();

    private Task UpdateSybefenMainTableColumnsAsync() => UpdateAceMainTableColumnsAsync();

    private Task PrintRecordsAsync(PrintViewModel printViewModel) => PrintExport(printViewModel);

    private Task<PosImportPath> ResolveImportPathAsync(ModifierKeys? modifierKeys) => ResolveActiveImportProfileAsync(modifierKeys);

    /// <summary>Opens the support issues window, preselecting the issue with this public id when given.</summary>
    public Task ShowSupportIssuesAsync(string? preSelectPublicId) => OpenIssueForm(preSelectPublicId);

    private Task ShowUpdateSnoozeDialogAsync(string version, IAutoUpdateService autoUpdateService, Result<CheckForUpdatesResult> checkForUpdateResult) =>
        ShowSnoozeUpdateDialog(autoUpdateService, checkForUpdateResult, version);

    private Task SubmitSpecificIssueResolvedByUserAsync(string publicId) => LookupResolvedIssueByPublicId(publicId);

    /// <summary>
    /// Adds catalog items to the main tables. In parallel mode the caller runs the add as part of
    /// its own batch, so the per-call messages and the rebuild prompt are left out unless it asks
    /// to be warned of items the store already has; the per-SKU results go to outResults.
    /// </summary>
    private Task<int> AddCatalogItemsToStore(List<CatalogAddItemSkuDetail> addItemList, bool parallelMode = false,
        List<CatalogImportSkuResult>? outResults = null, string? importLabel = null, bool warnIfAlreadyHasItems = false) =>
        AddCatalogItemsToMainTablesAsync(addItemList, importLabel, outResults, suppressUI: parallelMode && !warnIfAlreadyHasItems);

    #endregion

    #region Strategy execution

    /// <summary>
    /// Adds the columns the active strategy's rules read to the views, then checks that a
    /// selection box view is loaded, because every step is loaded through the selection boxes.
    /// </summary>
    private async Task<bool> ValidateStrategySelectionBoxesAsync()
    {
        await EnsureStrategyValidAgainstCurrentColumnViewAsync(ActiveStrategy);

        if (viewManagerViewModel.CurrentSelectionBoxView?.Tabs == null || viewManagerViewModel.CurrentSelectionBoxView.Tabs.Count == 0)
        {
            logger.LogError("Strategy '{Strategy}' cannot run: no selection box view is loaded", ActiveStrategy);
            MessageBoxService.ShowMessage(
                "The strategy cannot run because no selection box view is loaded.\n\nOpen Edit Selection Boxes, choose a view and try again.",
                "Strategy Validation",
                MessageButton.OK,
                MessageIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The run's last phase: resets FuturePrice where it equals the current price, stores the
    /// per-step counts and the increases/decreases, and writes the step log.
    /// </summary>
    private async Task FinalizeStrategyExecutionAsync(List<StrategyProcessingStepResult> strategyProcessingStepResults,
        List<string> mainTableNamesToSearch, bool continueProcessing)
    {
        SetSplashScreenState("Finalizing Strategy...");
        logger.LogInformation("Finalizing strategy '{Strategy}' ({Steps} step result(s), continue={Continue})",
            ActiveStrategy, strategyProcessingStepResults.Count, continueProcessing);

        await ResetNoChangeAsync(mainTableNamesToSearch);

        SetSplashScreenState("Saving Strategy Counts...");
        await SaveStrategyCountsBatchAsync(strategyCounts);
        await SaveStrategyChangeCountsAsync(mainTableNamesToSearch);

        LogStrategyProcessingStepResults(strategyProcessingStepResults);
    }

    /// <summary>
    /// The operator cancelled the run from the splash screen: the cancellation source is renewed
    /// for the next operation and the operator is told the run stopped.
    /// </summary>
    private void HandleStrategyExecutionCancellation()
    {
        logger.LogWarning("Strategy '{Strategy}' execution was cancelled by the operator", ActiveStrategy);
        RenewCancellationTokenSource();
        HideSplashScreen();
        MessageBoxService.ShowMessage(
            "Strategy execution was cancelled. Future prices set by the steps that already ran are kept.",
            "Strategy Cancelled",
            MessageButton.OK,
            MessageIcon.Information);
    }

    /// <summary>
    /// Runs on every path out of the strategy list: the run-state flags are cleared so loads and
    /// panel errors are no longer treated as part of a run.
    /// </summary>
    private void CleanupStrategyExecution(bool continueProcessing, List<StrategyProcessingStepResult> strategyProcessingStepResults)
    {
        executingStrategy = false;
        strategyErrorActionForExecution = null;
        _pendingFpPanelErrors = null;

        logger.LogInformation("Strategy execution ended: {Outcome}, {Steps} step result(s)",
            continueProcessing ? "completed" : "terminated", strategyProcessingStepResults?.Count ?? 0);
    }

    /// <summary>
    /// Rebuilds the selection boxes when the current selection box view shows a field of this
    /// type, so their value lists reflect the data the run has just changed.
    /// </summary>
    private async Task RebuildSelectionBoxAsync(MainTableFieldTypeEnum fieldType)
    {
        if (!FieldsInSelectionBoxView().Contains(fieldType))
            return;

        await BuildSelectionBoxesAsync();
    }

    /// <summary>Duration as h:mm:ss, or m:ss below an hour.</summary>
    private static string FormatDuration(TimeSpan duration) =>
        duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}"
            : $"{duration.Minutes}:{duration.Seconds:00}";

    /// <summary>
    /// UPDATE for a SKU exception that prices from a base column: the base value with the
    /// add/subtract modifier applied, then, with a rounding scheme, the band the value falls in
    /// (moved by the price-point shift when one is given). As in the margin case, a band whose
    /// SetAmount reaches the scheme's positive UpperLimit keeps the computed price rounded to
    /// cents, and a value no band matches gives 0.
    /// </summary>
    private static string BuildAdjustUpdateSql(string mainTableName, string plusMinusSql, string roundingScheme,
        string batchJoinFilter, string psRuleSet, string baseExpr, int? poinShift, string addSubtractRaw)
    {
        // Example: base "ISNULL([t].Retail, 0)" with "ADDPERC10" gives "(ISNULL([t].Retail, 0)) * (1.10)".
        string adjustedExpr = $"CAST(({baseExpr}){plusMinusSql} AS decimal(18,2))";

        bool useRounding = !roundingScheme.Equals("NONE", StringComparison.OrdinalIgnoreCase);
        if (!useRounding)
        {
            return $@"UPDATE [{mainTableName}]
SET FuturePrice = {adjustedExpr},
    {psRuleSet},
    {RoundingSql.SetFuturePriceVariancesSQL(adjustedExpr, mainTableName)}
FROM [{mainTableName}]
JOIN #SkuExBatch e ON {batchJoinFilter}";
        }

        string safeSchemeName = roundingScheme.Replace("'", "''");
        string schemeSubquery = $@"(
    SELECT rsd.LevelIndex, rsd.FromAmount, rsd.ToAmount, rsd.SetAmount, rs.UpperLimit
    FROM RoundingSchemeDetail rsd
    JOIN RoundingScheme rs ON rs.ID = rsd.RoundingScheme_ID
    WHERE LTRIM(RTRIM(rs.SchemeName)) = LTRIM(RTRIM('{safeSchemeName}'))
)";

        string joins = $@"LEFT OUTER JOIN {schemeSubquery} AS r
    ON ROUND({adjustedExpr}, 2) >= r.FromAmount
   AND ROUND({adjustedExpr}, 2) <= r.ToAmount";
        string setAmount = "r.SetAmount";

        // A price-point shift (ADDPOIN/SUBPOIN) takes the band that many levels above or below
        // the matched one; no band at that level gives 0.
        if (poinShift is int shift && shift != 0)
        {
            joins += $@"
LEFT OUTER JOIN {schemeSubquery} AS rp
    ON rp.LevelIndex = r.LevelIndex + ({shift})";
            setAmount = "rp.SetAmount";
        }

        string resultExpr =
            $"CASE WHEN ISNULL(r.UpperLimit, 0) > 0 " +
            $"AND ISNULL({setAmount}, 0) >= r.UpperLimit " +
            $"THEN ROUND({adjustedExpr}, 2) " +
            $"ELSE ISNULL({setAmount}, 0) END";

        return $@"UPDATE [{mainTableName}]
SET FuturePrice = {resultExpr},
    {psRuleSet},
    {RoundingSql.SetFuturePriceVariancesSQL(resultExpr, mainTableName)}
FROM [{mainTableName}]
JOIN #SkuExBatch e ON {batchJoinFilter}
{joins}";
    }

    #endregion

    #region Database maintenance

    /// <summary>Per-launch updates of the database's SQL functions and vendor data.</summary>
    private async Task ApplyDatabaseUpdatesAsync()
    {
        SetSplashScreenState("Updating SQL functions...");
        await databaseUpdateService.UpdateSqlFunctionsAsync();
        await databaseUpdateService.CleanMMVendorData();
    }

    /// <summary>Per-launch updates of the POS store mappings kept in the database.</summary>
    private async Task ApplyPOSDatabaseUpdatesAsync()
    {
        SetSplashScreenState("Updating POS stores...");
        await databaseUpdateService.UpdatePridaniasPOSStoresAsync();
    }

    /// <summary>
    /// The full table refresh: configuration migration, the monthly checks (at most once a
    /// month), the versioned scripts and the daily maintenance. Steps slower than
    /// <paramref name="slowThresholdMs"/> are logged as slow.
    /// </summary>
    private async Task UpdateDatabaseAsync(long slowThresholdMs)
    {
        SetSplashScreenState("Updating Database Tables...");
        await HandleGlobalFileConfigUpdatesAsync(slowThresholdMs);

        if (applicationSettingsService.GetDatabaseUpdateMonthly() < DateTime.Now.AddMonths(-1))
        {
            await HandleAdditionalMonthlyUpdatesAsync(slowThresholdMs);
            applicationSettingsService.SetDatabaseUpdateMonthly(DateTime.Now);
        }

        await HandleVersionedUpdatesAsync(slowThresholdMs);
        await HandleFinalDailyUpdatesAsync(slowThresholdMs);
    }

    /// <summary>
    /// Every service reads the active connection string when it connects; the caches built
    /// from the previous connection are dropped so the next reads come from the configured store.
    /// </summary>
    private void SetDatabaseConnectionString()
    {
        logger.LogInformation("Using database {Database} on {Server}",
            connectionStringProvider.ActiveDatabaseName, connectionStringProvider.ActiveServerName);
        databaseService.ResetCachesForDatabaseChange();
    }

    /// <summary>Sets the check mark of each database menu entry from the saved menu items.</summary>
    private void UpdateDatabaseMenu(List<DatabaseMenuItem> items)
    {
        foreach (var menuItem in DatabaseMenuItems.Where(x => !x.IsMoreItem && !x.IsConnectExistingItem && !x.IsCreateNewItem))
        {
            var match = items?.FirstOrDefault(i =>
                string.Equals(i.ServerName, menuItem.ServerName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.DatabaseName, menuItem.DatabaseName, StringComparison.OrdinalIgnoreCase));
            bool isChecked = match?.IsChecked == true;
            if (menuItem.IsChecked != isChecked)
                menuItem.IsChecked = isChecked;
        }
    }

    #endregion

    #region UI helpers

    /// <summary>
    /// Reloads the grid from the database. During a strategy run the grid is reloaded once at the
    /// end, not after each step.
    /// </summary>
    private void RefreshGridDataSQL(bool showSplashScreen)
    {
        if (executingStrategy)
            return;

        _ = showSplashScreen ? RefreshDataAsync() : ApplyFiltersAsync();
    }

    private void ShowError(string message)
    {
        HideSplashScreen();
        MessageBoxService.ShowMessage(message, "Error", MessageButton.OK, MessageIcon.Error);
    }

    /// <summary>
    /// The manual import window is for LorraBex staff on the company VPN; returns false, after
    /// telling the user, when no VPN adapter is up.
    /// </summary>
    private async Task<bool> CheckIfUserConnectedToVpn()
    {
        bool connected = await Task.Run(() => NetworkInterface.GetAllNetworkInterfaces()
            .Any(n => n.OperationalStatus == OperationalStatus.Up
                      && NetworkSubnetHelper.IsLikelyVpnAdapter(n.Name, n.Description, n.NetworkInterfaceType)));
        if (!connected)
        {
            MessageBoxService.ShowMessage("You must be connected to the VPN to use this window.", "VPN Required",
                MessageButton.OK, MessageIcon.Warning);
        }
        return connected;
    }

    private static string GetCurrentUserName() => Environment.UserName;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    #endregion
}
