using System.Windows.Threading;
using AlveTro.Startup.Services;
using AlveTro.Startup.ViewModels;
using AlveTro.ViewModels.Presenters;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Startup
{
    /// <summary>
    /// The core services the program's own classes take in their constructors and that no other
    /// registration method adds: the database, settings and connection services, the startup
    /// services, the splash screen and the main window. Called by <see cref="App"/> beside
    /// AddMMServiceClasses, AddViews, AddStartupServices and AddDelegateFactories.
    /// </summary>
    public static class AppServiceRegistrations
    {
        /// <summary>
        /// Adds the services below to the collection given and returns the same collection for
        /// chaining. The dispatcher passed in is the one every later resolver gets, so it has to
        /// belong to the UI thread.
        /// </summary>
        public static IServiceCollection AddAppCoreServices(this IServiceCollection services, Dispatcher dispatcher)
        {
            // The UI thread's dispatcher, taken by the view models and BackupService.
            services.AddSingleton(dispatcher);

            // Connection, settings and database core (011 and 010).
            services.AddSingleton<AlveTro.Common.Services.IConnectionStringProvider, AlveTro.Common.Services.ConnectionStringProvider>();
            services.AddSingleton<AlveTro.Data.ISchemaConfig, AlveTro.Common.Services.SchemaConfig>();
            services.AddSingleton<AlveTro.Common.Services.AlveTroDbContextFactory>();
            services.AddSingleton<AlveTro.Common.Services.MainDbDataContextFactory>();
            services.AddSingleton<AlveTro.Common.Services.IDatabaseConnectionService, AlveTro.Common.Services.DatabaseConnectionService>();
            // Registered by class so that the interface forward below hands out this same
            // instance. Registering the interface with its own implementation type would create a
            // second instance with its own cache.
            services.AddSingleton<AlveTro.Common.Services.ApplicationSettingsService>();
            // One settings instance, whether asked for by class or by interface.
            services.AddSingleton<AlveTro.Common.Services.IApplicationSettingsService>(sp => sp.GetRequiredService<AlveTro.Common.Services.ApplicationSettingsService>());
            services.AddSingleton<AlveTro.Common.Services.IGlobalFileConfigService, AlveTro.Common.Services.GlobalFileConfigService>();
            services.AddSingleton<AlveTro.Common.Services.IProgressService, AlveTro.Common.Services.ProgressService>();
            services.AddSingleton<AlveTro.Services.DatabaseService>();
            services.AddSingleton<AlveTro.Services.AzureBlobService>();
            services.AddSingleton<AlveTro.Common.Services.INetworkReachabilityService, AlveTro.Common.Services.NetworkReachabilityService>();
            // The background-job tables live in the active database, read afresh on every call so a
            // database switch is followed (as the background service does with its own settings).
            services.AddSingleton<AlveTro.Common.Services.Background.IBackgroundJobStatusService>(sp =>
                new AlveTro.Common.Services.Background.BackgroundJobStatusService(() => sp.GetRequiredService<AlveTro.Common.Services.IConnectionStringProvider>().ActiveConnectionString));
            // This follows the same delegate pattern as the status service. Passing a plain string
            // instead would fix these services to whichever database was active when they were
            // first resolved.
            services.AddSingleton<AlveTro.Common.Services.Background.IBackgroundJobRunHistoryService>(sp =>
                new AlveTro.Common.Services.Background.BackgroundJobRunHistoryService(() => sp.GetRequiredService<AlveTro.Common.Services.IConnectionStringProvider>().ActiveConnectionString));
            services.AddSingleton<AlveTro.Common.Services.Background.IBackgroundJobLockService>(sp =>
                new AlveTro.Common.Services.Background.BackgroundJobLockService(() => sp.GetRequiredService<AlveTro.Common.Services.IConnectionStringProvider>().ActiveConnectionString));
            services.AddSingleton<AlveTro.Common.Services.Background.IPendingPipelineWorkService>(sp =>
                new AlveTro.Common.Services.Background.PendingPipelineWorkService(() => sp.GetRequiredService<AlveTro.Common.Services.IConnectionStringProvider>().ActiveConnectionString));
            // Transient: every constructor that takes it gets a new updater.
            services.AddTransient<AlveTro.Common.Services.IProgressUpdaterService, AlveTro.Common.Services.ProgressUpdaterService>();
            services.AddSingleton<AlveTro.Common.Services.IScopedServiceManager, AlveTro.Common.Services.ScopedServiceManager>();
            services.AddSingleton<AlveTro.Common.Rounding.Services.IRoundingServiceFuture, AlveTro.Common.Rounding.Services.RoundingServiceFuture>();
            services.AddSingleton<AlveTro.Common.Rounding.Services.RoundingSchemeDataService>();
            services.AddSingleton<AlveTro.Common.Services.CentralSemaphoreRepository>();
            services.AddSingleton<AlveTro.Common.Services.IStoreInformationService, AlveTro.Common.Services.StoreInformationService>();
            services.AddSingleton<AlveTro.Common.Services.IConnectionRegistryCleanupService, AlveTro.Common.Services.ConnectionRegistryCleanupService>();

            // Schema creation and verification (001), component and FTP runtime licences (002, 013).
            services.AddTransient<AlveTro.Data.Services.IMigrationBasedSchemaCreator, AlveTro.Data.Services.MigrationBasedSchemaCreator>();
            services.AddTransient<AlveTro.Data.Services.ISchemaVerificationService, AlveTro.Data.Services.SchemaVerificationService>();
            services.AddSingleton<AlveTro.ComponentLicensing.IComponentLicenseCache, AlveTro.ComponentLicensing.ComponentLicenseCache>();
            services.AddSingleton<AlveTro.ComponentLicensing.ILicenseChecker, AlveTro.ComponentLicensing.LicenseChecker>();
            services.AddSingleton<AlveTro.Ftp.Licensing.IBribeNexLicenseService, AlveTro.Ftp.Licensing.BribeNexLicenseService>();
            services.AddSingleton<AlveTro.Ftp.Licensing.IBribeNexLicenseValidator, AlveTro.Ftp.Licensing.BribeNexLicenseValidator>();

            // 010's services that the view models and services take.
            services.AddSingleton<AlveTro.Services.IApiTokenManager, AlveTro.Services.ApiTokenManager>();
            services.AddSingleton<AlveTro.Services.IApplicationUninstallerService, AlveTro.Services.ApplicationUninstallerService>();
            services.AddSingleton<AlveTro.Services.AutoUpdate.IAutoUpdateService, AlveTro.Services.AutoUpdate.AutoUpdateService>();
            services.AddSingleton<AlveTro.Services.VelopackLogger>();
            services.AddSingleton<AlveTro.Common.Services.ICostBreakService, AlveTro.Common.Services.CostBreakService>();
            services.AddSingleton<AlveTro.Services.ILoggingManagementService, AlveTro.Services.LoggingManagementService>();
            services.AddSingleton<AlveTro.Services.ILorraBexKnownListService, AlveTro.Services.LorraBexKnownListService>();
            services.AddSingleton<AlveTro.Services.IMinMaxService, AlveTro.Services.MinMaxService>();
            services.AddSingleton<AlveTro.Services.IPricingStrategyService, AlveTro.Services.PricingStrategyService>();
            services.AddSingleton<AlveTro.Services.IStrategyExecutionLoggerService, AlveTro.Services.StrategyExecutionLoggerService>();
            services.AddSingleton<AlveTro.Services.IStrategyExecutionTrackingService, AlveTro.Services.StrategyExecutionTrackingService>();
            services.AddTransient<AlveTro.Services.SqlServerServices.ILanLoginService, AlveTro.Services.SqlServerServices.LanLoginService>();
            services.AddSingleton<AlveTro.Services.IConnectionChangeCoordinator, AlveTro.Services.ConnectionChangeCoordinator>();
            services.AddTransient<AlveTro.Services.IDatabaseMigrationService, AlveTro.Services.DatabaseMigrationService>();
            services.AddTransient<AlveTro.Services.ISchemaComparer, AlveTro.Services.SchemaComparer>();
            // global:: names types declared outside any namespace. Without it, lookup would also
            // search the enclosing namespaces for these names first.
            services.AddTransient<global::IDatabaseCleanupService, global::DatabaseCleanupService>();
            services.AddTransient<AlveTro.Services.ISqlDiscoveryService, AlveTro.Services.SqlDiscoveryService>();
            services.AddTransient<AlveTro.Services.AutoUpdate.IUpdateRepairService, AlveTro.Services.AutoUpdate.UpdateRepairService>();
            // FTPExportViewModel asks for the class itself (IFTPHelperSync is registered beside the others).
            services.AddTransient<AlveTro.Ftp.FTPHelperSync>();
            // Adds IHttpClientFactory, so services can take the factory instead of holding their
            // own HttpClient.
            services.AddHttpClient();

            // Startup/Services: the startup checks and the database setup they drive.
            services.AddSingleton<IStartupCheckService, StartupCheckService>();
            // This is a different interface from
            // AlveTro.Common.Services.IDatabaseConnectionService registered above. Both stay fully
            // qualified because this file's using makes the short name mean this one.
            services.AddSingleton<AlveTro.Startup.Services.IDatabaseConnectionService, AlveTro.Startup.Services.DatabaseConnectionService>();
            services.AddSingleton<ILicenseValidationService, LicenseValidationService>();
            services.AddSingleton<ILicenseIntegrityService, LicenseIntegrityService>();
            services.AddSingleton<IRuntimeRepairService, RuntimeRepairService>();
            services.AddSingleton<ISettingsFolderRepairService, SettingsFolderRepairService>();
            services.AddSingleton<IReferenceDataCacheService, ReferenceDataCacheService>();
            services.AddSingleton<ISqlServerScannerService, SqlServerScannerService>();
            services.AddTransient<IDatabaseCreatorService, DatabaseCreatorService>();
            services.AddTransient<IDatabaseCreationLogger, DatabaseCreationLogger>();
            services.AddTransient<IElevatedScriptRunner, ElevatedScriptRunner>();
            services.AddTransient<IInstanceMigrationService, InstanceMigrationService>();
            services.AddTransient<IRemoteSqlConnectionChecker, RemoteSqlConnectionChecker>();
            services.AddTransient<ISetupScriptResolver, SetupScriptResolver>();
            services.AddTransient<ISqlEnvironmentDetectionService, SqlEnvironmentDetectionService>();
            services.AddTransient<ISsmsDetectionService, SsmsDetectionService>();
            services.AddTransient<IStoreValidationService, StoreValidationService>();

            // Startup view models, resolved by the services and dialogs that show them.
            services.AddTransient<DatabaseSetupViewModel>();
            services.AddTransient<CreateNewDatabaseViewModel>();
            services.AddTransient<CheckConnectionSettingsViewModel>();
            services.AddTransient<ScriptProgressViewModel>();
            services.AddTransient<SqlServerSetupViewModel>();
            services.AddTransient<RenameDatabaseViewModel>();
            services.AddTransient<DeleteDatabaseViewModel>();
            services.AddTransient<MigrateDatabaseViewModel>();
            services.AddTransient<StoreConfigurationViewModel>();
            services.AddTransient<StartupStoreIdentityViewModel>();

            // The splash screen's view model runs the startup checks and opens the main window.
            services.AddTransient<SplashScreenNewViewModel>();
            // Transient: each resolve builds a new window together with its presenter.
            services.AddTransient<MainMMWindow>();
            services.AddTransient<MainWindowPresenter>();

            return services;
        }
    }
}

namespace AlveTro.DataImport
{
    /// <summary>
    /// The DataImport library's (003) own services, for the adapters and view models in the
    /// desktop app that take them.
    /// </summary>
    public static class DataImportServiceCollectionExtensions
    {
        /// <summary>
        /// Adds the import services and the POS import handlers and returns the collection for
        /// chaining. Nearly everything here is transient, so each consumer gets its own instance.
        /// </summary>
        public static IServiceCollection AddDataImportServices(this IServiceCollection services)
        {
            services.AddTransient<AlveTro.DataImport.Services.IFileImportService, AlveTro.DataImport.Services.FileImportService>();
            services.AddTransient<AlveTro.DataImport.Services.IRSImportFileHelperService, AlveTro.DataImport.Services.RSImportFileHelperService>();
            services.AddTransient<AlveTro.DataImport.Services.ISyrelinJDAFileImportService, AlveTro.DataImport.Services.SyrelinJDAFileImportService>();
            services.AddTransient<AlveTro.DataImport.Services.SingleMainTable.ISingleMainTableBuilderResolver, AlveTro.DataImport.Services.SingleMainTable.SingleMainTableBuilderResolver>();
            services.AddTransient<AlveTro.DataImport.Services.DelimitedFileReader>();
            // The implementation is the desktop app's AlveTro.Services class. Among these
            // registrations the interface is added only here.
            services.AddTransient<AlveTro.Common.Services.ISqlScriptService, AlveTro.Services.SqlScriptService>();
            services.AddTransient<AlveTro.Common.Services.IZonePricingService, AlveTro.DataImport.Services.ZonePricingService>();
            services.AddTransient<AlveTro.DataImport.Services.IBisTrackSQLService, AlveTro.DataImport.Services.BisTrackSQLService>();
            services.AddTransient<AlveTro.DataImport.Services.IIxvaTecImportExportService, AlveTro.DataImport.Services.IxvaTecImportExportService>();
            services.AddTransient<AlveTro.DataImport.Services.SprucewareNetIxvaTecMaxImportExportService>();
            services.AddTransient<AlveTro.DataImport.Services.Mi9.Mi9DataService>();
            services.AddTransient<AlveTro.Services.ImportFileProcessingDetailService>();
            // A factory for consumers that need more than one detail service after construction.
            // Each call resolves a new transient instance.
            services.AddTransient<Func<AlveTro.Services.ImportFileProcessingDetailService>>(sp => () => sp.GetRequiredService<AlveTro.Services.ImportFileProcessingDetailService>());
            services.AddTransient<AlveTro.Services.ImportProcessingResultService>();
            // One hook for the process: the desktop app sets its Handler, the single-main-table builders read it.
            services.AddSingleton<AlveTro.DataImport.Services.SingleMainTable.MultiTableRebuildHook>();
            // This is the only single-main-table builder added here, so resolving
            // ISingleMainTableBuilder or IEnumerable of it yields the Mi9 builder.
            services.AddTransient<AlveTro.DataImport.Services.SingleMainTable.ISingleMainTableBuilder, AlveTro.DataImport.Services.SingleMainTable.Mi9SingleMainTableBuilder>();
            // The POS import handlers the factory picks from, by POS system; the first registered
            // that accepts the files wins. A DRAVEZA6828 file also carries enough known headers for
            // the 1040 handler, so the 6828 handler, which needs its own headers, is asked first.
            services.AddTransient<AlveTro.DataImport.Abstractions.IPosImportHandler, AlveTro.DataImport.Services.Handlers.BisTrack.BisTrackDirectConnectHandler>();
            services.AddTransient<AlveTro.DataImport.Abstractions.IPosImportHandler, AlveTro.DataImport.Services.Handlers.BisTrack.BisTrackDraveza6828Handler>();
            // Keep this line after the 6828 handler. Placed above it, this handler would claim
            // DRAVEZA6828 files.
            services.AddTransient<AlveTro.DataImport.Abstractions.IPosImportHandler, AlveTro.DataImport.Services.Handlers.BisTrack.BisTrackDraveza1040Handler>();
            // The container returns IEnumerable<IPosImportHandler> in registration order, and the
            // order of the three lines above is what the factory's pick depends on.
            services.AddTransient<AlveTro.DataImport.Abstractions.IPosImportHandlerFactory, AlveTro.DataImport.Services.Handlers.PosImportHandlerFactory>();
            return services;
        }
    }
}
