/*
 * Sets up the application's dependency-injection container through extension methods on
 * IServiceCollection. AddMMServiceClasses registers services, adapters and view models as
 * singleton, scoped or transient. AddViews adds two windows, and AddStartupServices adds the error
 * and SQL configuration pieces. AddDelegateFactories registers delegates that build objects from
 * arguments the caller supplies. LogDebugDetails runs only under an attached debugger: it builds a
 * throwaway provider to log runtime facts and duplicate registrations. Registration creates
 * nothing, because every factory lambda runs on first resolve. Call order matters where one
 * service type is registered twice: plain Add calls let the later descriptor win a single resolve,
 * while TryAdd calls keep the earlier one.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Blob;
using AlveTro.DataImport;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Ftp;
using AlveTro.Ftp.Licensing;
using AlveTro.Helper;
using AlveTro.Helper.StrategySelections;
using AlveTro.Helper.Views;
using AlveTro.Models;
using AlveTro.Models.Menu;
using AlveTro.Services;
using AlveTro.Services.Ai;
using AlveTro.Services.Background;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.FileReaders;
using AlveTro.Services.Propello;
using AlveTro.Services.SqlServerServices;
using AlveTro.ViewModels;
using AlveTro.ViewModels.OptionViewModels;
using AlveTro.ViewModels.Presenters.Error;
using AlveTro.ViewModels.Presenters.SqlConfiguration;
using AlveTro.Views;
using AlveTro.Views.DowngradeApplication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace AlveTro;
/// <summary>
/// Holds only extension methods. Each one changes the IServiceCollection passed in and returns
/// void, so the calls cannot be chained and must all run before the real provider is built.
/// </summary>
public static class ServiceExtension
{
    /// <summary>
    /// Adds concrete service classes to the service collection
    /// These cannot be interface based because the define code that needs to be accessed directly
    /// </summary>
    /// <param name="services"></param>
    public static void AddMMServiceClasses(this IServiceCollection services)
    {
        // Most entries pair an interface with an implementation, and a few register concrete
        // classes or factory lambdas. A singleton is built on first resolve and shared for the
        // provider's life. A transient is built on every resolve. A singleton that takes a
        // transient in its constructor keeps that one transient instance for its whole life.
        services.AddSingleton<AlveTro.Services.IPathService, AlveTro.Services.PathService>();
        services.AddSingleton<IApiResponseCacheService, ApiResponseCacheService>();
        services.AddSingleton<IApiClientService, ApiClientService>();
        // The AI toolsets, the review service, the message sender, the tool loop and the assistant
        // are all singletons, so any state they hold is shared process-wide. AiRoundingToolset,
        // StrategyReviewService and AiStrategyToolset are registered by class, so consumers must
        // ask for those class types.
        services.AddSingleton<AiRoundingToolset>();
        services.AddSingleton<AlveTro.Services.Ai.Strategy.StrategyReviewService>();
        services.AddSingleton<AiStrategyToolset>();
        services.AddSingleton<IAiMessageSender, ApiClientAiMessageSender>();
        services.AddSingleton<AiToolLoop>();
        services.AddSingleton<IAiAssistantService, AiAssistantService>();
        // The service type is whatever DocsLibrary.LoadEmbedded returns, inferred from the lambda.
        // The load runs once, on the first resolve, and every later consumer gets that same
        // result.
        services.AddSingleton(_ => DocsLibrary.LoadEmbedded());
        services.AddSingleton<AiDocsToolset>();
        services.AddSingleton<AiLessonToolset>();
        services.AddSingleton<AiSupportToolset>();
        services.AddSingleton<IPosCredentialService, PosCredentialService>();
        services.AddSingleton<AlveTro.DataImport.Services.INetworkBranchIngestService, AlveTro.DataImport.Services.NetworkBranchIngestService>();
        services.AddSingleton<AlveTro.Services.IPosConnectionRestoreCoordinator, AlveTro.Services.PosConnectionRestoreCoordinator>();
        services.AddSingleton<AlveTro.Services.Propello.IPropelloConnectionService, AlveTro.Services.Propello.PropelloConnectionService>();
        services.AddSingleton<AlveTro.Services.ErrorReporting.IErrorReportingService, AlveTro.Services.ErrorReporting.ErrorReportingService>();
        services.AddSingleton<IGitService, GitService>();
        // This factory runs once, because the registration is a singleton. It resolves the API
        // client and the token manager at that moment, but hands BlobAccessService delegates
        // instead of values. As a result the server URL and bearer token are fetched again each
        // time BlobAccessService invokes those delegates, and a refresh goes through the same
        // token manager. GetRequiredService throws if either dependency cannot be resolved, and
        // that failure appears on the first resolve of IBlobAccessService.
        services.AddSingleton<IBlobAccessService>(sp =>
        {
            var apiClient = sp.GetRequiredService<IApiClientService>();
            var tokenManager = sp.GetRequiredService<IApiTokenManager>();
            return new BlobAccessService(
                async () => await apiClient.GetLorraBexServerUrlAsync(false),
                sp.GetRequiredService<ILogger<BlobAccessService>>(),
                async () => await tokenManager.GetTokenAsync(),
                clientVersion: AlveTroVersionSettings.ProgramVersionSemVer,
                refreshBearerToken: async () => await tokenManager.RefreshTokenAsync()
            );
        });
        services.AddSingleton<IResumableBlobUploader, ResumableBlobUploader>();
        services.AddSingleton<IDemoModeService, DemoModeService>();
        // Cloud connection service - tests API connectivity before enabling cloud features
        services.AddSingleton<AlveTro.Services.ICloudConnectionService, AlveTro.Services.CloudConnectionService>();
        // API-based cloud sync proxy - routes sync operations through API instead of direct SQL
        services.AddTransient<AlveTro.CloudSync.Services.ICloudSyncProxy, AlveTro.Services.ApiCloudSyncProxy>();
        // Unlike the transient proxy above, this is a singleton, so one factory instance serves
        // every resolve for the provider's lifetime.
        services.AddSingleton<AlveTro.CloudSync.Helpers.IBatchSizeOptimizerFactory, AlveTro.Services.BatchSizeOptimizerFactory>();
        services.AddSingleton<ISoftwareLicenseService, SoftwareLicenseService>();
        // The four rounding-scheme services are singletons. Any caching or state inside them is
        // shared by every window and consumer in the process.
        services.AddSingleton<IRoundingSchemeService, RoundingSchemeService>();
        services.AddSingleton<IKnownRoundingSchemeService, KnownRoundingSchemeService>();
        services.AddSingleton<IRoundingSchemeValidationService, RoundingSchemeValidationService>();
        services.AddSingleton<IRoundingSchemeChecksumService, RoundingSchemeChecksumService>();
        services.AddSingleton<IStrategyStepService, StrategyStepService>();
        
        // UI Refresh service - event-driven broadcast for view refresh coordination
        // Ensures all MainView instances (multiple windows) refresh when InstructionSetID/StrategyID changes
        services.AddSingleton<IUIRefreshService, UIRefreshService>();

        // Primary monitor metrics
        services.AddSingleton<IDisplayInfoService, DisplayInfoService>();
        services.AddSingleton<IWindowPlacementService, WindowPlacementService>();
        // STRAT-012: W13 store-configuration issue collector — singleton accumulates nullable
        // StoreNumber/MatchID rows detected during the last connection test cycle.  Consumed
        // by ConnectionStatusViewModel to drive the warning pill + Fix-it button (STRAT-018).
        services.AddSingleton<AlveTro.Common.Services.IStoreConfigurationIssueCollector,
                              AlveTro.Common.Services.StoreConfigurationIssueCollector>();
        // This one is transient among singletons. A singleton that injects it directly keeps a
        // single instance for its whole life, so getting a fresh one per use means resolving it
        // from the provider each time.
        services.AddTransient<AlveTro.Services.IStoreNumberMigrationService, AlveTro.Services.StoreNumberMigrationService>();
        // W13 Pass C — composite orchestrator for the nullable-identity fix flow.
        services.AddSingleton<IStoreIdentityHealthService, StoreIdentityHealthService>();
        // Registrations from this call land in the middle of the list. For any service type it
        // also registers, a single resolve returns whichever descriptor was added last, while
        // IEnumerable<T> returns all of them.
        services.AddDataImportServices();



        // These three are registered as concrete classes with no interface mapping in this method,
        // so consumers must request the class types themselves. Each resolve builds a new
        // instance.
        services.AddTransient<RSCDatabaseService>();
        services.AddTransient<VendorDatabaseService>();
        services.AddTransient<TempFileService>();

        // The backup pipeline pieces are transient, so each resolve gets new objects. The
        // notification service below is a singleton and is shared by everything that injects it.
        services.AddTransient<IAboutSettingsService, AboutSettingsService>();
        services.AddTransient<IBackupFolderAccessService, BackupFolderAccessService>();
        services.AddTransient<IBackupFormatDetector, BackupFormatDetector>();
        services.AddTransient<IBackupInventoryService, BackupInventoryService>();
        services.AddTransient<ILegacyBackupMapper, LegacyBackupMapper>();
        services.AddTransient<IBackupService, BackupService>();
        services.AddSingleton<IUserNotificationService, UserNotificationService>();
        // Silent on-demand rolling backup shared by all safety gates (SafetyBackupService).
        services.AddSingleton<AlveTro.Services.IAutoStrategyBackupService,
                              AlveTro.Services.AutoStrategyBackupService>();
        // The shared-strategy publish and install services are transient. Their type arguments
        // span two lines, but each call is still one interface-to-class mapping.
        services.AddTransient<AlveTro.Services.SharedStrategies.ISharedStrategyPublishService,
                              AlveTro.Services.SharedStrategies.SharedStrategyPublishService>();
        services.AddTransient<AlveTro.Services.SharedStrategies.ISharedStrategyInstallService,
                              AlveTro.Services.SharedStrategies.SharedStrategyInstallService>();
        // The ObriTo strategy and assessment services are all transient. A consumer that injects
        // several of them gets a separate new instance of each.
        services.AddTransient<AlveTro.Services.ObriTo.IObriToStrategyService,
                              AlveTro.Services.ObriTo.ObriToStrategyService>();
        // ObriTo Assessment result processing (per-SKU recalc)
        services.AddTransient<AlveTro.Services.ObriTo.IObriToAssessmentDataService,
                              AlveTro.Services.ObriTo.ObriToAssessmentDataService>();
        services.AddTransient<AlveTro.Services.ObriTo.IObriToAssessmentService,
                              AlveTro.Services.ObriTo.ObriToAssessmentService>();
        services.AddSingleton<IBackupMetadataProvider, BackupMetadataProvider>();
        services.AddTransient<ISettingsTransferReaderService, SettingsTransferReaderService>();
        // Column picker clipboard operations
        services.AddTransient<IClipboardService, ClipboardService>();
        // Custom Groups UI extraction: pivot data loading, INPC refresh, name-edit state machine, paste/drop ingest,
        // and delete-or-hide orchestrator (moved out of CustomGroupsViewModel)
        services.AddTransient<ICustomGroupsService, CustomGroupsService>();
        // Callers of ICloudSyncService receive CloudSyncServiceShim. This is a separate
        // registration from ICloudSyncProxy above, and each resolve builds a new shim.
        services.AddTransient<ICloudSyncService, CloudSyncServiceShim>();
        services.AddTransient<IVersionHistoryService, VersionHistoryService>();
        services.AddTransient<IDatabaseUpdateService, DatabaseUpdateService>();
        // The DIB mailbox interfaces map to the DRAVEZA implementations, and both are transient.
        services.AddTransient<IDIBMailboxBatchService, DRAVEZAMailboxBatchService>();
        services.AddTransient<IDIBMailboxService, DRAVEZAMailboxService>();
        services.AddTransient<AlveTro.DataImport.Services.IEpicorStoreNumberService, AlveTro.DataImport.Services.EpicorStoreNumberService>();
        services.AddTransient<IExportService, ExportService>();
        services.AddTransient<AlveTro.ViewModels.IFieldSettingsService, AlveTro.ViewModels.FieldSettingsService>();
        services.AddTransient<IFTPHelperSync, FTPHelperSync>();
        services.AddTransient<AlveTro.Services.ILocalNetworkService, AlveTro.Services.LocalNetworkService>();
        // The connection factory here and the availability service further down are singletons.
        // Each resolve of IMySqlConnectionDetail, by contrast, yields a new object.
        services.AddSingleton<IMySqlConnectionFactory, MySqlConnectionFactory>();
        services.AddTransient<IAlveTroDatabaseDiscoveryService, AlveTroDatabaseDiscoveryService>();
        services.AddTransient<ISqlExpressMigrationService, SqlExpressMigrationService>();
        services.AddTransient<AlveTro.DataImport.Services.IMySqlCompassLocalDataService, AlveTro.DataImport.Services.MySqlCompassLocalDataService>();

        // MySQL connection defaults (bound once from the "MySql" appsettings section)
        services.AddSingleton(sp =>
            sp.GetRequiredService<IConfiguration>().GetSection("MySql").Get<MySqlConnectionDefaults>()
            ?? new MySqlConnectionDefaults());

        services.AddTransient<IMySqlConnectionDetail, MySqlConnectionDetail>();
        services.AddSingleton<IMySqlConnectionAvailabilityService, MySqlConnectionAvailabilityService>();
        services.AddTransient<IPerformanceMonitorService, PerformanceMonitorService>();
        services.AddTransient<IPriceLevelListService, PriceLevelListService>();
        services.AddTransient<IPricingEquationService, PricingEquationService>();
        // The analysis engine, and the competitor price import service two lines down, are
        // registered by class only and are transient.
        services.AddTransient<PricingEquationAnalysisEngine>();
        services.AddTransient<IPropelloImportService, PropelloImportService>();
        services.AddTransient<CompetitorPriceImportService>();
        services.AddTransient<IRoundingLeftService, RoundingLeftService>();
        services.AddTransient<IRoundLeftDetailLevelService, RoundLeftDetailLevelService>();
        services.AddTransient<ISelectionService, SelectionService>();
        services.AddTransient<ISqlDataBackupToCloudService, SqlDataBackupToCloudService>();
        services.AddTransient<ISqlServerDiscoveryService, SqlServerDiscoveryService>();
        services.AddTransient<ISQLService, SQLService>();
        services.AddTransient<IStrategyFormulaService, StrategyFormulaService>();
        services.AddTransient<TimerLogService>();
        // Scoped lifetime gives one instance per IServiceScope, so the selection-list cache is
        // shared only within a scope. If these are resolved from the root provider outside any
        // scope, they live as long as that provider, like singletons.
        services.AddScoped<ISelectionListQueryBuilder, SelectionListQueryBuilder>();
        services.AddScoped<ISelectionListNormalizer, SelectionListNormalizer>();
        services.AddScoped<ISelectionListCache, SelectionListCache>();
        services.AddScoped<IUniqueListService, UniqueListService>();
        services.AddTransient<AlveTro.Services.Diagnostics.IQueryStoreDiagnosticsService, AlveTro.Services.Diagnostics.QueryStoreDiagnosticsService>();
        services.AddTransient<AlveTro.Services.Diagnostics.ISqlServerResourceDiagnosticsService, AlveTro.Services.Diagnostics.SqlServerResourceDiagnosticsService>();
        services.AddTransient<IMainTableModeService, MainTableModeService>();
        services.AddSingleton<IOleDbDriverService, OleDbDriverService>();
        services.AddTransient<IDocumentationSyncService, DocumentationSyncService>();
        services.AddSingleton<IWhatsNewCoordinator, WhatsNewCoordinator>();
        // Training narration: host, narrator, launcher and content sync.
        services.AddSingleton<AlveTro.Training.Hosting.ITrainingHost, AlveTro.Services.Training.WpfTrainingHost>();
        // The narrator, launcher and content sync service are singletons, like the host above. One
        // instance of each serves the whole provider.
        services.AddSingleton<AlveTro.Training.Speech.INarrator, AlveTro.Training.Speech.WindowsNarrator>();
        services.AddSingleton<AlveTro.Training.Hosting.ITrainingLauncher, AlveTro.Training.Hosting.TrainingLauncher>();
        services.AddSingleton<AlveTro.Services.Training.ITrainingContentSyncService, AlveTro.Services.Training.TrainingContentSyncService>();
        services.AddSingleton<IDemoModeWorkflowService, DemoModeWorkflowService>();
        services.AddSingleton<IEpicorStoreHistoryService, EpicorStoreHistoryService>();
        services.AddSingleton<INewProductSpreadsheetService, NewProductSpreadsheetService>();
        // These workflow and database-switch services are singletons. Dependencies injected into
        // their constructors are fixed at first resolve, so a transient dependency is not
        // recreated per use.
        services.AddSingleton<IBackupWorkflowService, BackupWorkflowService>();
        services.AddSingleton<IDatabaseSwitchService, DatabaseSwitchService>();
        // STRAT-EVENT-LOG — best-effort TimeStrategy history appender.  Singleton so the
        // EnsureTableExists() result is cached for the process lifetime; the inner SQL
        // op is one-shot per process and never throws to callers.
        services.AddSingleton<ISittingMarginTelemetryService, SittingMarginTelemetryService>();

        // BATCH-FIRST-CLASS-001 Phase A — STRAT-READ-NODB query service.  Transient so
        // each VC open gets a fresh, isolated context with its own server-connection
        // cache (no cross-branch lifetime bug).  Per-store connection resolution via
        // fed MMConnectionInfo pairs + IGlobalFileConfigService sibling lookup; never
        // touches the IsCurrent-store connection that DatabaseService.ServerConnectionInfo
        // returns process-wide.
        services.AddTransient<AlveTro.Services.ISittingMarginQueryService, AlveTro.Services.SittingMarginQueryService>();
        // STRATEGY-COMPARISON-001 — branch-vs-chain diff service.
        services.AddTransient<AlveTro.Services.IStrategyComparisonService, AlveTro.Services.StrategyComparisonService>();
        // STRATEGY-COMPARISON-001 v1.1 — strategy freshness probe.
        services.AddTransient<AlveTro.Services.IStrategyFreshnessService, AlveTro.Services.StrategyFreshnessService>();
        // STRATEGY-COMPARISON-001 v1.1 — sensitivity score.
        services.AddTransient<AlveTro.Services.ISensitivityScoreService, AlveTro.Services.SensitivityScoreService>();
        // The rebuild service and the import service below are singletons, unlike most
        // database-facing services in this method. Their constructor dependencies are captured
        // once.
        services.AddSingleton<IMainTableRebuildService, MainTableRebuildService>();
        services.AddSingleton<IFalconImportService, FalconImportService>();
        services.AddTransient<AlveTro.Services.IVendorSyncService, AlveTro.Services.VendorSyncService>();
        services.AddTransient<PrintToDestinationService>();
        services.AddTransient<IEpicorFTPFileExtractorService, EpicorFTPFileExtractorService>();


        // Original File Readers
        services.AddTransient<ExcelFileReader>();

        // AlveTro.DataImport file reader factory
        services.AddTransient<IFileReaderFactory, FileReaderFactory>();
        // These adapters bind the data-import abstractions to classes in the Services.Adapters
        // namespace, which resolves relative to this file's AlveTro namespace. Each is transient.
        services.AddTransient<IImportDatabaseService, Services.Adapters.ImportDatabaseServiceAdapter>();
        services.AddTransient<IImportSettingsProvider, Services.Adapters.ImportSettingsProviderAdapter>();
        // The two Excel adapters are implemented on the DevExpress spreadsheet types named in
        // their class names. They are transient like the other adapters.
        services.AddTransient<IExcelHeaderReader, Services.Adapters.DevExpressExcelHeaderReader>();
        services.AddTransient<IExcelBcpImporter, Services.Adapters.DevExpressExcelBcpImporter>();

        // Factory delegate for SpruceIxvatecConnection (tenant-specific configuration)
        services.AddSingleton<Func<string, int, ISpruceIxvatecConnection>>(sp =>
        {
            // The outer lambda never uses the provider it receives. Each call goes straight to the
            // static Create with the JSON and the connection number, so the container does not
            // build, track or dispose the connections returned.
            return (json, connectionNumber) => SpruceIxvatecConnectionViewModel.Create(json, connectionNumber);
        });

        services.AddTransient<IImportSqlService, Services.Adapters.ImportSqlServiceAdapter>();
        services.AddTransient<ISyrelinImportService, Services.Adapters.SyrelinImportServiceAdapter>();
        services.AddTransient<IIxvaTecStoreWriter, Services.Adapters.IxvaTecStoreWriter>();
        // Lets a singleton obtain a fresh transient IIxvaTecStoreWriter on each call, instead of
        // capturing one instance for its whole lifetime. sp here is the root provider, so scoped
        // dependencies of the writer would resolve at root scope.
        services.AddSingleton<Func<IIxvaTecStoreWriter>>(sp => () => sp.GetRequiredService<IIxvaTecStoreWriter>());

        // View Models
        services.AddTransient<DatabaseMenuItemViewModel>();
        // These five go through the singleton POCO helper. Every other POCO view-model
        // registration in this method uses the transient helper.
        services.AddSingletonPOCOViewModel<ConditionDetail>();
        services.AddSingletonPOCOViewModel<MainMMViewModel>();
        services.AddSingletonPOCOViewModel<EditSortSequenceViewModel>();
        services.AddSingletonPOCOViewModel<AlveTro.Helper.Views.ViewManagerViewModel>();
        services.AddSingletonPOCOViewModel<FieldManagerViewModel>();

        services.AddTransientPOCOViewModel<FuturePricePanelViewModel>();
        services.AddTransientPOCOViewModel<StrategyCondition>();
        services.AddTransientPOCOViewModel<ApplicationThemeViewModel>();
        services.AddTransientPOCOViewModel<StoreGroupsViewModel>();
        // The DevExpress service container is a singleton built with the root provider sp.
        // Anything it resolves through sp therefore resolves at root scope.
        services.AddSingleton<DevExpress.Mvvm.IServiceContainer>(sp => new DevExpress.Mvvm.ServiceContainer(sp));

        //fields
        services.AddTransientPOCOViewModel<SybefenZonePriceStoreMatchUpViewModel>();
        services.AddTransientPOCOViewModel<AuthorizationViewModel>();
        services.AddTransientPOCOViewModel<BackupRestoreOptionViewModel>();
        services.AddTransientPOCOViewModel<BackupRestoreStrategyOptionsViewModel>();
        services.AddTransientPOCOViewModel<RestoreStrategyFromCloudViewModel>();
        services.AddTransientPOCOViewModel<RestoreStrategyPickerViewModel>();
        services.AddTransientPOCOViewModel<SharedStrategyCatalogViewModel>();
        services.AddTransientPOCOViewModel<SettingsTransferViewModel>();
        services.AddTransientPOCOViewModel<BackupCompleteSummaryViewModel>();
        services.AddTransientPOCOViewModel<BinLabelSelectionViewModel>();
        services.AddTransientPOCOViewModel<BistrackOptionsViewModel>();
        services.AddTransientPOCOViewModel<BulkSkuInputViewModel>();
        services.AddTransientPOCOViewModel<CatalogAddItemsViewModel>();
        services.AddTransientPOCOViewModel<ColumnPickerViewModel>();
        services.AddTransientPOCOViewModel<CatalogLookupViewModel>();
        services.AddTransientPOCOViewModel<CheckForUpdatesViewModel>();
        services.AddTransientPOCOViewModel<ChooseDatabaseViewModel>();
        services.AddTransientPOCOViewModel<CostBreakLevelViewModel>();
        services.AddTransientPOCOViewModel<CostBreakViewModel>();
        services.AddTransientPOCOViewModel<CreateMailboxBatchViewModel>();
        services.AddTransientPOCOViewModel<CustomGroupSelectViewModel>();
        services.AddTransientPOCOViewModel<CustomGroupSkuViewModel>();
        services.AddTransientPOCOViewModel<CustomGroupViewModel>();
        services.AddTransientPOCOViewModel<DataAgingViewModel>();
        services.AddTransientPOCOViewModel<DatabaseConfigurationViewModel>();
        services.AddTransientPOCOViewModel<DatabaseConfigurationTab_SqlInstallViewModel>();
        services.AddTransientPOCOViewModel<DatabaseMaintenanceViewModel>();
        services.AddTransientPOCOViewModel<DatabaseNameViewModel>();
        services.AddTransientPOCOViewModel<DatabaseResetViewModel>();
        services.AddTransientPOCOViewModel<DataDiagnosticsViewModel>();
        services.AddTransientPOCOViewModel<MissingIndexRecommendationsViewModel>();
        services.AddTransientPOCOViewModel<InstallationScriptsViewModel>();
        services.AddTransientPOCOViewModel<DRAVEZAFinalizeAndExportConfirmationViewModel>();
        services.AddTransientPOCOViewModel<LicenseActivationViewModel>();
        services.AddTransientPOCOViewModel<DRAVEZAMailboxItemViewModel>();
        services.AddTransientPOCOViewModel<DRAVEZAMailboxManagerOptionsViewModel>();
        services.AddTransientPOCOViewModel<DRAVEZAMailboxManagerProcessingViewModel>();
        services.AddTransientPOCOViewModel<DRAVEZAMailboxManagerViewModel>();
        services.AddTransientPOCOViewModel<DRAVEZAMailboxMigrationDetail>();
        services.AddTransientPOCOViewModel<DRAVEZAMailBox_ExportBatchViewModel>();
        services.AddTransientPOCOViewModel<DowngradeApplicationViewModel>();
        services.AddTransientPOCOViewModel<EditColumnsViewModel>();
        services.AddTransientPOCOViewModel<EditSelectionBoxesViewModel>();
        services.AddTransientPOCOViewModel<AlveTro.ClassLibraries.ExcelImporter.ViewModels.ExcelImportMapMainViewModel>();
        services.AddTransientPOCOViewModel<NameMappingVisibleViewModel>();
        services.AddTransientPOCOViewModel<EffectiveDateViewModel>();
        services.AddTransientPOCOViewModel<StoreImportSelectorViewModel>();
        services.AddTransientPOCOViewModel<FieldItemViewModel>();
        services.AddTransientPOCOViewModel<FTPExportViewModel>();
        services.AddTransientPOCOViewModel<FTPImportViewModel>();
        services.AddTransientPOCOViewModel<FuturePriceSetToLevel>();
        services.AddTransientPOCOViewModel<GetInputViewModel>();
        // Group SKU - Add Single line
        services.AddTransientPOCOViewModel<GroupSkuDetailViewModel>();
        // Group SKU - Add Multiple lines
        services.AddTransientPOCOViewModel<GroupSkusAddViewModel>();
        services.AddTransientPOCOViewModel<ImplementationPlanViewModel>();
        services.AddTransientPOCOViewModel<ImportCompetitorPricesViewModel>();
        services.AddTransientPOCOViewModel<ImportFilesViewModel>();
        services.AddTransientPOCOViewModel<IssueContactViewModel>();
        services.AddTransientPOCOViewModel<ImportFileViewModel>();
        services.AddTransientPOCOViewModel<LabelMasterBinLabelStartViewModel>();
        services.AddTransientPOCOViewModel<LabelMasterPriceLabelStartViewModel>();
        services.AddTransientPOCOViewModel<LabelMasterViewModel>();
        services.AddTransientPOCOViewModel<LabelTypeViewModel>();
        services.AddTransientPOCOViewModel<DuplicateSkusViewModel>();
        services.AddTransientPOCOViewModel<LoadSavedSelectionViewModel>();
        services.AddTransientPOCOViewModel<ManageCustomGroupsViewModel>();
        services.AddTransientPOCOViewModel<StrategyGroupPickerViewModel>();
        services.AddTransientPOCOViewModel<ManageMinMaxStrategiesViewModel>();
        services.AddTransientPOCOViewModel<ManageMailboxBatchViewModel>();
        services.AddTransientPOCOViewModel<ManagePricingStrategyViewModel>();
        services.AddTransientPOCOViewModel<ManagePricingStrategyV2ViewModel>();
        services.AddTransientPOCOViewModel<StrategyStepSummaryViewModel>();
        services.AddTransientPOCOViewModel<MySqlConnectionDetailViewModel>();
        services.AddTransientPOCOViewModel<MySqlScriptsManagerViewModel>();
        services.AddTransientPOCOViewModel<NCRViewModel>();
        services.AddTransientPOCOViewModel<StoreManagerInfoViewModel>();
        services.AddTransientPOCOViewModel<StoreManagerViewModel>();
        services.AddTransientPOCOViewModel<OneClickViewModel>();
        services.AddTransientPOCOViewModel<OptionsViewModel>();
        // The options-tab base class is registered itself, so it can be resolved as a concrete
        // type alongside the tab view models registered below.
        services.AddTransientPOCOViewModel<ViewModels.OptionViewModels.Base.OptionsTabViewModelBase>();
        services.AddTransientPOCOViewModel<POSStoreNumberMatchUpViewModel>();
        services.AddTransientPOCOViewModel<PresetSortNameViewModel>();
        services.AddTransientPOCOViewModel<PrintItem>();
        services.AddTransientPOCOViewModel<PrintViewModel>();
        services.AddTransientPOCOViewModel<ProfitAnalyzerDetailTabViewModel>();
        services.AddTransientPOCOViewModel<PricingEquationViewModel>();
        services.AddTransientPOCOViewModel<ProfitAnalyzerViewModel>();
        services.AddTransientPOCOViewModel<StrategyComparisonViewModel>();
        services.AddTransientPOCOViewModel<StrategyUtilitiesViewModel>();
        services.AddTransientPOCOViewModel<AlveTro.ViewModels.ObriToAssessmentViewModel>();
        services.AddTransientPOCOViewModel<AlveTro.ViewModels.ObriToAssessmentCreateViewModel>();
        services.AddTransientPOCOViewModel<StrategyExecutionSummaryViewModel>();
        services.AddTransientPOCOViewModel<RestoreDatabaseViewModel>();
        services.AddTransientPOCOViewModel<DemoModeViewModel>();
        services.AddTransientPOCOViewModel<BackupDatabaseOptionsViewModel>();
        services.AddTransientPOCOViewModel<RoundingEditViewModel>();
        // AI rounding modal Result header — outcome badge severity/text.
        services.AddTransientPOCOViewModel<AiResultViewModel>();
        services.AddTransientPOCOViewModel<AlveTro.ViewModels.SupportChat.SupportChatPanelViewModel>();
        // SR-001 — Rounding Scheme Check.
        services.AddTransientPOCOViewModel<RoundingSchemeCheckViewModel>();
        // STRAT-20 — thin name prompt for the rounding Save As-Copy path.
        services.AddTransientPOCOViewModel<RoundingSchemeNameInputViewModel>();
        // STRAT-ROUNDING-PICKER-001 — rounding-scheme SELECT dialog.
        services.AddTransientPOCOViewModel<RoundingSelectViewModel>();
        // STRAT-PRICELEVEL-PICKER-001 — PriceLevel SELECT dialog.
        services.AddTransientPOCOViewModel<PriceLevelSelectViewModel>();
        services.AddTransientPOCOViewModel<RoundRightLeftViewModel>();
        services.AddTransientPOCOViewModel<SaveSelectionNameViewModel>();
        services.AddTransientPOCOViewModel<SkuDetailViewModel>();
        services.AddTransientPOCOViewModel<SkuLevelExceptionsViewModel>();
        services.AddTransientPOCOViewModel<SkuLevelExceptionViewModel>();
        services.AddTransientPOCOViewModel<SkuLevelExceptionVM>();
        services.AddTransientPOCOViewModel<SkuLookupViewModel>();
        services.AddTransientPOCOViewModel<SkuViewModel>();
        services.AddTransientPOCOViewModel<SQLConnectionConfigurationViewModel>();
        services.AddTransientPOCOViewModel<SqlScriptsManagerViewModel>();
        services.AddTransientPOCOViewModel<StoreNumberMatchUpViewModel>();
        services.AddTransientPOCOViewModel<StrategyLoadErrorViewModel>();
        services.AddTransientPOCOViewModel<StrategyStepViewModel>();
        services.AddTransientPOCOViewModel<SybefenCriticalPricingOptionsViewModel>();
        services.AddTransientPOCOViewModel<GetHelpViewModel>();
        services.AddTransientPOCOViewModel<SubmitIssueViewModel>();
        services.AddTransientPOCOViewModel<SystemDiagnosticsViewModel>();
        services.AddTransientPOCOViewModel<QuickIssueSubmitViewModel>();
        services.AddTransientPOCOViewModel<SupportIssuesViewModel>();

        // Support Contact Selection & Team Involvement
        services.AddTransientPOCOViewModel<ContactPickerViewModel>();
        services.AddTransientPOCOViewModel<IssueContactEditorViewModel>();

        services.AddTransientPOCOViewModel<SupportDatabaseRestoreViewModel>();

        services.AddTransientPOCOViewModel<ReplicateIssueFilesViewModel>();
        services.AddTransientPOCOViewModel<SubmitIssueResolvedViewModel>();
        services.AddTransientPOCOViewModel<ConfirmIssueFixViewModel>();
        services.AddTransientPOCOViewModel<SubmitUserIssueResolvedViewModel>();
        services.AddTransientPOCOViewModel<SelectIssueToConfirmViewModel>();
        services.AddTransientPOCOViewModel<BeginWorkingOnIssueViewModel>();
        services.AddTransientPOCOViewModel<SubmitMailboxDataViewModel>();
        services.AddTransientPOCOViewModel<UpdateViewModel>();
        services.AddTransientPOCOViewModel<VersionHistoryViewModel>();

        // New Option Tab ViewModels
        services.AddTransientPOCOViewModel<OptionStoreInformationViewModel>();
        services.AddTransientPOCOViewModel<MiscellaneousTabViewModel>();
        services.AddTransientPOCOViewModel<AutoUpdateTabViewModel>();
        services.AddTransientPOCOViewModel<ExportOptionsTabViewModel>();
        services.AddTransientPOCOViewModel<VelleRexTabViewModel>();
        services.AddTransientPOCOViewModel<TorlaTecTabViewModel>();
        services.AddTransientPOCOViewModel<FenteBexTabViewModel>();
        services.AddTransientPOCOViewModel<EpicorTabViewModel>();
        services.AddTransientPOCOViewModel<Mi9TabViewModel>();
        services.AddTransientPOCOViewModel<SingleMainTableOptionViewModel>();
        services.AddTransientPOCOViewModel<SpruceIxvatecTabViewModel>();
        services.AddTransientPOCOViewModel<NCRCounterpointTabViewModel>();
        services.AddTransientPOCOViewModel<IxvaTecTabViewModel>();
        services.AddTransientPOCOViewModel<BistrackTabViewModel>();
        services.AddTransientPOCOViewModel<PropelloTabViewModel>();
        services.AddTransientPOCOViewModel<BackgroundServiceTabViewModel>();
        services.AddTransientPOCOViewModel<AITabViewModel>();

        // The controller, the install-directory unlocker and the install-offer service are
        // singletons registered as concrete classes, so consumers request these class types
        // directly.
        services.AddSingleton<Services.Background.BackgroundWindowsServiceController>();
        // Auto-update install prep — stops the running service before a build is deployed.
        services.AddSingleton<Services.Background.InstallDirectoryUnlocker>();
        // W13 Pass B — one-time install-offer orchestrator for the background Windows service.
        services.AddSingleton<Services.Background.ServiceInstallOfferService>();

        // W12 Step 6 — background-service status indicator on the connection bar reads this VM.
        services.AddTransientPOCOViewModel<ViewModels.ConfigurationViewModels.SQLServiceViewModel>();
    }

    /// <summary>
    /// Adds container-based views as Transient to the service collection.
    /// </summary>
    /// <param name="services"></param>
    public static void AddViews(this IServiceCollection services)
    {
        // TryAddTransient: protects against duplicate registrations if AddViews() is called twice.
        services.TryAddTransient<frmOptions>();
        // TryAddTransient checks only the service type. If DatabaseConfigurationWindow was already
        // registered, even with another lifetime, that registration stays and this line does
        // nothing.
        services.TryAddTransient<DatabaseConfigurationWindow>();  // Transient: a new instance (both config tabs) created per use
    }

    /// <summary>
    /// Returns at once unless a debugger is attached. Otherwise it builds a temporary provider from
    /// the collection as it stands, logs runtime and OS details, then logs duplicated AlveTro
    /// service types and a total count. The using declaration disposes that provider and any
    /// disposable singletons it created. Those instances are separate from the ones the
    /// application's own provider creates later.
    /// </summary>
    public static void LogDebugDetails(this IServiceCollection services)
    {
        // these require a running sevice provider
        // so we create one before we have created the actual service provider
        // and only when we are running in debug mode (we may have deffered debugging of a published application)

        if (!Debugger.IsAttached) { return; }
        // Only registrations already in the collection when this runs are visible. For the counts
        // to include everything, call this after the other Add methods.
        using var sp = services.BuildServiceProvider();

        // ILogger<App> must be resolvable from this temporary provider, so logging has to be
        // registered before this method runs, or GetRequiredService throws.
        var logger = sp.GetRequiredService<ILogger<App>>();
        // The interpolation inserts the property name and turns {{v}} into the {v} placeholder.
        // The logged template is "FrameworkDescription = {v}", with the value passed as a
        // structured argument; the four calls below follow the same pattern.
        logger.LogInformation($"{nameof(RuntimeInformation.FrameworkDescription)} = {{v}}",
            RuntimeInformation.FrameworkDescription);
        logger.LogInformation($"{nameof(RuntimeInformation.OSDescription)} = {{v}}",
            RuntimeInformation.OSDescription);
        logger.LogInformation($"{nameof(RuntimeInformation.OSArchitecture)} = {{v}}",
            RuntimeInformation.OSArchitecture);
        logger.LogInformation($"{nameof(RuntimeInformation.RuntimeIdentifier)} = {{v}}",
            RuntimeInformation.RuntimeIdentifier);
        logger.LogInformation($"{nameof(RuntimeInformation.ProcessArchitecture)} = {{v}}",
            RuntimeInformation.ProcessArchitecture);


        if (Debugger.IsAttached)
        {
            // Groups by ServiceType only, so two registrations of one interface with different
            // implementations count as a duplicate. Resolving such a type gives the last
            // registration, while IEnumerable<T> gives all of them. The FullName test keeps only
            // types in the AlveTro namespaces; a null FullName (open generic parameters) is
            // treated as no match.
            var duplicates = services
                .Where(d => (d.ServiceType.FullName?.StartsWith(nameof(AlveTro)) ?? false))
                .GroupBy(d => d.ServiceType)
                .Where(g => g.Count() > 1)
                .Select(g => new { Service = g.Key, Count = g.Count() })
                .ToList();

            // This filter checks the short Name, not the namespace-qualified FullName, so a
            // duplicated AlveTro type whose own name does not begin with "AlveTro" (for
            // example IPathService) passes the first filter but is never logged here.
            if (duplicates.Any(x => x.Service.Name.StartsWith(nameof(AlveTro))))
            {
                // The Name filter is applied again to choose which duplicates to log. The outer
                // Any only skips the loop when no duplicate qualifies.
                foreach (var dupe in duplicates.Where(x => x.Service.Name.StartsWith(nameof(AlveTro))))
                {
                    // The double braces yield the template "{count}x\tRegistrations for:\t{Name}
                    // => ". For example, two descriptors for a type whose short name is
                    // AlveTroWidget log count 2 and that name.
                    logger.LogDebug($"{{count}}x\tRegistrations for:\t{{Name}} => ", dupe.Count, dupe.Service.Name);
                }
            }
            // This counts descriptors, not distinct types. An AlveTro interface registered twice
            // adds 2 here even when its short name, such as IPathService, keeps it out of the
            // duplicate log above.
            var mmOnlyCount = services.Count(x => x.ServiceType.FullName?.StartsWith(nameof(AlveTro)) ?? false);
            logger.LogDebug("Registered {Count} AlveTro services", mmOnlyCount);

        }
    }
    /// <summary>
    /// Adds the error presenter, view, view model and window and the SQL configuration presenter to the Service Collection
    /// </summary>
    /// <param name="services"></param>
    public static void AddStartupServices(this IServiceCollection services)
    {
        // Error handling window and view model must be in the service collection
        services.AddTransient<ErrorPresenter>();
        // All four error pieces are transient, so two resolves never share a view, view model or
        // window.
        services.AddTransient<IErrorView, ErrorView>();
        services.AddTransient<IErrorViewModel, ErrorViewModel>();
        services.AddTransient<AlveTro.Views.ErrorWindow>();

        // Transient like the error pieces, so each resolve builds a new presenter.
        services.AddTransient<SqlConfigurationPresenter>();

    }


    /// <summary>
    /// Adds service delegates to the service collection (AddDelegates? didn't like the name)
    /// 
    /// <para>Delegates are a shortcut for factories that also includes parameters</para>
    /// 
    /// <para>By using delegates we can add additional bespoke parameters to factories that are normally injected</para>
    /// </summary>
    /// <param name="services"></param>
    public static void AddDelegateFactories(this IServiceCollection services)
    {
        // Unlike the TryAdd calls below, the first three registrations here use AddTransient, so
        // running this method twice adds second descriptors for them. This delegate captures the
        // provider it was resolved from and asks it for a CustomGroupViewModel on every call,
        // which returns a new instance under that view model's transient helper registration.
        services.AddTransient<CustomGroupViewModelFactoryDelegate>(provider =>
                                                                           () =>
                                                                               provider.
                                                                                        GetRequiredService<CustomGroupViewModel
                                                                                        >());



        // Each call resolves the progress service and sets its source to the given string before
        // returning it. Whether two callers share one instance, and so overwrite each other's
        // source, depends on how IProgressUpdaterService is registered.
        services.AddTransient<ProgressUpdaterServiceFactory>(s =>
                (string source) =>
                {
                    var progressUpdaterService = s.GetRequiredService<IProgressUpdaterService>();
                    progressUpdaterService.SetSource(source);
                    return progressUpdaterService;
                });





        // An async factory: it resolves the view model, awaits InitializeAsync with the caller's
        // progress callback, and only then returns it, so callers receive an initialised
        // StoreManagerViewModel. If initialisation throws, the exception reaches the awaiting
        // caller and no view model is returned.
        services.AddTransient<StoreManagerViewModelFactoryDelegate>(s => async (progressCallback) =>
        {
            var vm = s.GetRequiredService<StoreManagerViewModel>();
            await vm.InitializeAsync(progressCallback);
            return vm;
        });

        // TryAddTransient skips this registration if the delegate type is already registered, so
        // an earlier registration wins. This factory returns the panel after the full async
        // initialisation; the plain factory further down returns it with no initialiser call.
        services.TryAddTransient<FuturePricePanelViewModelFullFactoryAsyncDelegate>(s => async () =>
        {
            var vm = s.GetRequiredService<FuturePricePanelViewModel>();
            await vm.InitializeFuturePricePanelFullAsync();
            return vm;
        });

        // Resolves a fresh step view model and calls Initialize with the model before returning
        // it, so the instance the container built carries the caller's data.
        services.TryAddTransient<StrategyStepViewModelFromModelDelegate>(s => (StrategyStepModel model) =>
        {
            var vm = s.GetRequiredService<StrategyStepViewModel>();
            vm.Initialize(model);
            return vm;
        });

        // Returns the panel straight from the container with no initialisation. Callers that need
        // loaded data must initialise it themselves or use the full async factory above.
        services.TryAddTransient<FuturePricePanelViewModelFactoryDelegate>(s => () =>
        {
            return s.GetRequiredService<FuturePricePanelViewModel>();
        });

        // Resolves a fresh StrategyCondition and calls Initialize with the name and the
        // include/exclude choice, so each call returns a condition set up for those arguments.
        services.TryAddTransient<StrategyConditionFactoryDelegate>(s => (string conditionName, IncludeExclude includeExclude) =>
        {
            var vm = s.GetRequiredService<StrategyCondition>();
            vm.Initialize(conditionName, includeExclude);
            return vm;
        });


        // The logger and connection-string provider are resolved once, when the delegate is
        // resolved, and reused by every helper that delegate instance creates. The helper is built
        // with new, so the container does not construct, track or dispose it.
        services.TryAddTransient<SprucewareNetBulkImportHelperDelegate>(s =>
        {
            var logger = s.GetRequiredService<ILogger<SprucewareNetBulkImportHelper>>();
            var connectionStringProvider = s.GetRequiredService<IConnectionStringProvider>();
            return () => new SprucewareNetBulkImportHelper(logger, connectionStringProvider);
        });

        // Same pattern: the three dependencies are resolved once per delegate, and each call
        // builds a FieldPairModel with new. DatabaseService and ApplicationSettingsService are
        // requested as concrete classes, so they must be resolvable under those class types.
        services.TryAddTransient<FieldPairModelDelegate>(s =>
        {
            var logger = s.GetRequiredService<ILogger<FieldPairModel>>();
            var databaseService = s.GetRequiredService<DatabaseService>();
            var applicationSettingsService = s.GetRequiredService<ApplicationSettingsService>();
            return () => new FieldPairModel(logger, databaseService, applicationSettingsService);
        });

        // Connection details, direction and splash-screen callbacks arrive per call, while the
        // logger, file config and license service come from the provider once per delegate. The
        // argument order must match FTPHelperSync2's constructor. Because inIP, inUser, inPass and
        // inPort are all strings, swapped arguments would still compile.
        services.TryAddTransient<FTPHelperSync2FactoryDelegate>(s =>
        {
            var globalFileConfigService = s.GetRequiredService<IGlobalFileConfigService>();
            var logger = s.GetRequiredService<ILogger<FTPHelperSync2>>();
            var bribeNexLicenseService = s.GetRequiredService<IBribeNexLicenseService>();
            return (string inIP, string inUser, string inPass, FTPDirectionType fromTo, string inPort, Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress) =>
                new FTPHelperSync2(logger, globalFileConfigService, bribeNexLicenseService, inIP, inUser, inPass, fromTo, inPort, setSplashScreenState, setSplashScreenProgress);
        });

        // This parameterless factory builds an FTPHelperSync with new from the same three captured
        // dependencies. IFTPHelperSync is also mapped to FTPHelperSync as a transient above, so
        // the class can be obtained either through the container by interface or through this
        // delegate.
        services.TryAddTransient<FtpHelperSyncFactoryDelegate>(s =>
        {
            var globalFileConfigService = s.GetRequiredService<IGlobalFileConfigService>();
            var logger = s.GetRequiredService<ILogger<FTPHelperSync>>();
            var bribeNexLicenseService = s.GetRequiredService<IBribeNexLicenseService>();
            return () => new FTPHelperSync(logger, globalFileConfigService, bribeNexLicenseService);
        });

        // The four dependencies are captured once per delegate. The three splash-screen callbacks,
        // including the progress callback taking two doubles, pass unchanged into each new
        // ExcelMapService.
        services.TryAddTransient<ExcelMapServiceFactoryDelegate>(s =>
        {
            var applicationSettingsService = s.GetRequiredService<ApplicationSettingsService>();
            var logger = s.GetRequiredService<ILogger<ExcelMapService>>();
            var databaseService = s.GetRequiredService<DatabaseService>();
            var connectionStringProvider = s.GetRequiredService<IConnectionStringProvider>();
            return (Action showSplashScreen, Action<string> setSplashScreenState, Action<double, double> setSplashScreenProgress) =>
                new ExcelMapService(logger, applicationSettingsService, databaseService, connectionStringProvider, showSplashScreen, setSplashScreenState, setSplashScreenProgress);
        });

        // Here the dependencies are resolved inside the inner lambda, so every call asks the
        // provider again instead of reusing values captured when the delegate was resolved. It
        // needs ViewFieldDetailFactoryDelegate, which is registered further down. That order is
        // harmless, because nothing is resolved until the delegate is invoked.
        services.TryAddTransient<KnownColumnViewFactoryDelegate>(s => (DefaultViewTypeEnum knownColumnViewType) =>
        {
            return new KnownColumnView(knownColumnViewType, s.GetRequiredService<ViewFieldDetailFactoryDelegate>(), s.GetRequiredService<ApplicationSettingsService>());
        });

        // ColumnView also receives the known-column factory, so a column view can in turn create
        // KnownColumnView instances. Every nested delegate comes from the same provider s.
        services.TryAddTransient<ColumnViewFactoryDelegate>(s => (DefaultViewTypeEnum viewType) =>
        {
            return new ColumnView(viewType, s.GetRequiredService<ViewFieldDetailFactoryDelegate>(), s.GetRequiredService<IFieldSettingsService>(), s.GetRequiredService<ApplicationSettingsService>(), s.GetRequiredService<KnownColumnViewFactoryDelegate>());
        });

        // ApplicationSettingsService is captured once and shared by every ViewFieldDetail this
        // delegate instance creates. The field type and view type vary per call.
        services.TryAddTransient<ViewFieldDetailFactoryDelegate>(s =>
        {
            var applicationSettingsService = s.GetRequiredService<ApplicationSettingsService>();
            return (MainTableFieldTypeEnum mainTableFieldType, DefaultViewTypeEnum viewType) => new ViewFieldDetail(mainTableFieldType, viewType, applicationSettingsService);
        });

        // The provider s is unused. Each call builds a new RoundLeftDetailLevelService from the
        // arguments as given: fromValue 1.00, toValue 9.99 and points [0.49, 0.99] go straight
        // into the constructor.
        services.TryAddTransient<RoundLeftDetailLevelServiceFactoryDelegate>(s => (decimal fromValue, decimal toValue, List<decimal> roundingPoints) =>
        {
            return new RoundLeftDetailLevelService(fromValue, toValue, roundingPoints);
        });

        // The detail-level factory is resolved once and handed to each new RoundingLeftService
        // along with its list of levels. Each service thus gets a way to build detail-level
        // services without holding the provider.
        services.TryAddTransient<RoundingLeftServiceFactoryDelegate>(s =>
        {
            var roundLeftDetailLevelServiceFactory = s.GetRequiredService<RoundLeftDetailLevelServiceFactoryDelegate>();
            return (List<RoundingLevel> roundingLeft) => new RoundingLeftService(roundLeftDetailLevelServiceFactory, roundingLeft);
        });

        // The four dependencies are resolved when the delegate itself is resolved, and each call
        // passes the instruction text as the first constructor argument. GetRequiredService throws
        // at delegate resolution if any dependency cannot be resolved, not later when the delegate
        // is called.
        services.TryAddTransient<InstructionSetFactoryDelegate>(s =>
        {
            var globalFileConfigService = s.GetRequiredService<IGlobalFileConfigService>();
            var fieldSettingsService = s.GetRequiredService<IFieldSettingsService>();
            var minMax = s.GetRequiredService<IMinMaxService>();
            var applicationSettingsService = s.GetRequiredService<ApplicationSettingsService>();
            return (string instructions) => new InstructionSet(instructions, globalFileConfigService, fieldSettingsService, minMax, applicationSettingsService);
        });

        // Every FieldItem made by one delegate instance receives the same captured
        // ViewFieldDetailFactoryDelegate. The field type, long text and short text vary per call.
        services.TryAddTransient<FieldItemFactoryDelegate>(s =>
        {
            var viewFieldDetailFactory = s.GetRequiredService<ViewFieldDetailFactoryDelegate>();
            return (MainTableFieldTypeEnum mainTableFieldType, string userText, string userTextShort) => new FieldItem(mainTableFieldType, userText, userTextShort, viewFieldDetailFactory);
        });

    }


}
