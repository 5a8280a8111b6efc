namespace AlveTro.Common.Enums;

/// <summary>
/// Setting keys are likely looked up by member name; renaming one would orphan values already
/// stored under the old name.
/// </summary>
public enum ApplicationSettingKey
{
    UseLegacyStrategyManager,
    UseLegacyOptions,
    RoundingSchemeName,
    PrintDestinationIndex,
    CostBreakTypeSelected,
    MinMaxPriceLevelSelected,
    ProfitAnaylzerFiltersSelectedIndex,
    ActiveSortSequence,
    PresetSortSequence1,
    PresetSortSequence2,
    PresetSortSequence3,
    PresetSortSequence4,
    PresetSortSequence5,
    PresetSortSequence6,
    StoreGroupSelectedPrintIndex,
    LabelMasterIncludePrices,
    LabelMasterPrintFormat,
    PrintCreateMailboxBatch,
    DEFAULTLABEL,
    DEFAULTVIEWVERSION,
    SkuViewIndex,
    UseAverageCost,
    SetFuturePriceOnClick,
    ApplyRoundingScheme,
    ShowDataAgingViewAtStartup,
    CostBreakAutoRebuildChecked,
    CostBreakUpdateSkuDataOnRangeChangeChecked,
    FixTalveliaMi9MinMax,
    AllowFuturePriceEditing,
    BackgroundDataProcessing,
    UseStoreGrouping,
    /// <summary>
    /// Mi9-specific switch kept alongside the general UseSingleMainTable.
    /// </summary>
    Mi9UseSingleMainTable,
    UseSingleMainTable,
    UseModernCloudSync,
    AllowFullCloudSync,
    UseDatabaseScriptLoading,
    ShowMicrosoftACEOLEDBWarning,
    OLEDB_12_WarningsHidden,
    UnsupportedSqlVersion_WarningsHidden,
    EMPLOYEEENHANCEMENTS,
    LimitDRAVEZABatchSubmission,
    LoadSavedSelection_RefreshDataOnLoad,
    ProcessMySqlDeletedItems,
    ReconcileMySqlDeletedSkus,
    /// <summary>
    /// Holds the date of the last MySQL deleted-SKU reconcile.
    /// </summary>
    LastMySqlReconcileDate,
    ResetDatabase,
    BETAVERSION,
    DemoLicense,
    CovidIsVisible,

    // BACKUP OPTIONS
    AutoStrategyBackupEnabled,
    AutoStrategyBackupLocalEnabled,
    AutoStrategyBackupCloudEnabled,
    AutoStrategyBackupLastCloudUploadAt,
    AutoStrategyBackupLastCloudUploadHash,
    BackupOptions_CompressBackup,
    BackupOptions_UploadToCloud,
    MaximumDatabaseBackupCount,
    UploadSupportData,
    UploadToSupportDirectory,
    DatabaseUpdateDaily,
    DatabaseUpdateMonthly,
    ShrinkDatabaseFilesAsync,
    ImportFolderCleanup,
    DRAVEZAMailboxCleanup,
    LoadGlobalFileConfigDefaultValuesAsync,

    // data aging / import
    ShowDataAgingView,
    ValidateMainTablesAsync,
    CheckForOLEDB12,
    CheckSqlServerVersionSupport,
    SubmitSittingMargins,
    SubmittedSittingMarginHistoryDate,
    ImportPOSData,
    LastValidatedSkuExceptionDescriptions,
    LastSyncWipe,

    // Sync Vendor
    SyncDaysBeforeFull,
    SyncVendorData,
    SyncVendorDataFingerprint,
    VendorPublicationCutoffTime,
    VendorCatchUpLastRunDate,
    LastQueryStorePurge,
    AutoCreateHighImpactIndexes,
    AutoIndexImpactThreshold,
    ExportMySqlRawDataDate,

    // startup - misc
    POSDataAgingDays,
    NetworkImportRoot,
    /// <summary>
    /// Version markers like this one record completed one-time migrations so they are not run
    /// again.
    /// </summary>
    DatabaseMigrationVersion,
    CostBreakGlobalFileConfigCleanupVersion,
    StoreSettingsGlobalFileConfigCleanupVersion,
    CostBreakTablesCreate,
    StoreGroupTablesUpdate,
    SyncTableVersion,
    DefaultAppSettingsSet,
    CreatedAlveTroUserInSql,
    VerifiedGlobalFileConfigs,
    /// <summary>
    /// Flags of this group record one-time startup steps that are done.
    /// </summary>
    RanAllTableCreationScripts,
    ConvertedSpruceIxvatecConnection,
    EpicorStoreMapStrategiesConverted,
    MigratedLegacyPricingStrategies,
    RenamedSybefen4003PaladinTables,
    UpdatedPridaniaPOSStores,
    UpdateVendorStoreDetails,
    StoreNumberLeadingZeroFix,
    IMPORTEXCLUDECleaned,
    StoreInformationMigrated,
    SOFTWARELICENSE,
    /// <summary>
    /// Keys of this group can hold secret values, passwords and licences included.
    /// </summary>
    AdminPassword,
    BribeNexLicenseFTP,
    BribeNexLicenseSSH,
    BribeNexLicenseZip,

    // draveza settings
    DRAVEZAMailboxBatch_Finalized,
    DRAVEZAMailBoxFinalizeAfterCreation,
    DRAVEZAMailBoxPrintAfterCreation,
    DRAVEZARecordsToExportAlwaysSelected,
    DRAVEZARecordsToExportSelectedIndex,
    MMSTORECOUNT,
    MMSTORENUM,
    STORERSC,

    // Import DRAVEZA conversion file
    ImportDRAVEZAConversionFilePath,

    // price level model
    PriceLevelModel,

    // ObriTo stock transitions
    ObriToTransitioned,

    // MySQL compass connections and options
    UseMySqlCompass,
    UseMySqlStoreGroups,
    UseMySqlThreeDigitStoreNumbers,
    UseMySqlBigLittleReplacement,
    MySqlConnectionStringOptional,

    /// <summary>
    /// Routes MySQL import to the single main table when set.
    /// </summary>
    MySqlSingleTableImport,

    // Epicor settings
    EpicorUseStoreMapping,
    EpicorUseBCPImportFiles,
    EpicorUseStreamingImport,
    EpicorMySqlStoreManagerImportPath,

    // Import Settings
    ImportEpicorDataUsingMySqlImportManager,
    ExportMySqlRawData,
    StoreNumberSortPreference,
    StoreNumberDisplayMode,
    DravezaTaxonomyDisplayFormat,

    // DRAVEZA Bistrack settings
    UseBistrackDirectSQL,
    BistrackDirectConnectionIsValid,
    BistrackDirectConnectionString,
    ImportBisTrackServer_RunMillis,
    ReadBisTrackServer_RunMillis,

    // NCR Counterpoint
    NCRCounterpointConnectionString,

    // BCP-FolderCheck
    BCPRUNTIMESECONDS,
    BCPTIMEOUTSECONDS,
    /// <summary>
    /// Timeouts in this group are in seconds.
    /// </summary>
    SQL_BCP_COMMANDTIMEOUT_SECONDS,

    // MySQL bulk timeout overrides (seconds)
    BulkInsertMySqlINDataAsync_CommandTimeout,
    BulkInsertMySqlINXDataAsync_CommandTimeout,
    EpicorBulkOperationTimeoutSeconds,
    ProcessINUpdates_BlockSize,
    ProcessINUpdates_CommandTimeout,
    ProcessINXUpdates_BlockSize,
    ProcessINXUpdates_CommandTimeout,

    // import options:
    IMPORTUSINGPERSTORETABLES,
    GroupSkuImportDirectory,

    // MinMax Strategies
    MinMaxStrategiesExportPath,
    MinMaxStrategiesImportPath,

    // Custom Excel Map Import Settings
    CustomExcelImportMaps,

    /// <summary>
    /// Name of the active Cost Break cost source column.
    /// </summary>
    CostBreakCostFieldName,

    // Strategy Settings
    ExcludeMarginsAbove,
    ExcludeMarginsBelow,
    MaximumRetailValue,
    /// <summary>
    /// Upper store number bound used for main table handling.
    /// </summary>
    MaxMainTableStoreNumber,
    AlternateVendorsToSync,
    SelectedCustomGroupForSync,

    // db settings
    ALTCONN,
    KnownSqlServerInstances,
    BlobAccessDetail,

    // debug settings
    DEBUG_LOG,
    DEERROR_LOG,
    DEBUGMODE,

    // import settings
    ENCRYPTED,
    ImportedAppSettings,
    CleanupBlobStorage,

    // ImportFile layouts
    ImportFileLayoutVersionDetails,
    POSFieldMap,
    GlobalFileConfigOptionsMigrated,
    SybefenMapColumnsAdded,
    SybefenMapColumnAddedToViews,
    ListPriceColumnAdded,
    MfgCostColumnAdded,
    MigratedStoreDeptZoneOverrides,
    DravezaRscRetailRepaired,
    OldMMUninstallDismissedVersion,

    // query helpers
    AFTPIP,
    AFTPUSER,
    /// <summary>
    /// FTP credentials are stored under these keys together with host and port.
    /// </summary>
    AFTPPASS,
    AFTPPORT,
    PropelloUrl,
    PropelloUsername,
    PropelloPassword,
    PropelloDirectEnabled,
    LFTPIP,
    LFTPUSER,
    LFTPPASS,
    LFTPPORT,
    LINUXORSCO,
    EXPORTLAYOUT,
    EXPORTCOLUMNSYESNO,
    EXPORTDELIMITER,
    EXPORTTYPE,
    EXPORTSTEPS,
    IMPORTEXCLUDE,
    DEFAULTEXPORTPATH,
    DEFAULTIMPORTPATH,
    AlveTroFolder,

    COSTCODE,
    COSTTYPE,
    USEUNIFORMCOST,
    UNIFORMCOSTTOUSE,
    ALLOWGRIDFUTUREPRICEEDIT,
    MAXIMUMDISPLAYRECORDS,
    SEARCHTARGET,
    USEAUTOUPDATEREFRESHCHECK,
    ConvertSybefenDirectSkus,
    UseLegacySyncVendorData,
    ASKMAILBOX,
    DRAVEZAMailboxEnabled,
    RemovedSkuFromSelectionBoxes,
    AGINGVENDORDAYS,
    AGINGPOSDAYS,
    StorageConnectionString,
    StrategyBackupUploadToCloud,
    REPORTNAMES,
    USESUPERIMPORT,
    CHECKEDAGINGDATADATE,
    SECUREFTP,
    IMPORTFILESREQUIRED,

    EXPORTALAMO,
    EXPORTSORT,
    SQLDATAPATH,

    MySql_Server,
    MySql_Uid,
    /// <summary>
    /// MySQL connection parts; password kept here.
    /// </summary>
    MySql_Pwd,
    MySql_Port,
    MySql_Database,
    MySql_PrimeVendorPipe,
    MySql_AuthPlugin,
    UseMySqlConnector,
    MySqlConnectorDefaultApplied,
    // software updates
    UpdateChannel,
        WhatsNewLastShownVersion,
        ShowWhatsNewAtStartup,

    // in-app update (beta/full install)
    AutoUpdateSnoozeInterval,
    AutoUpdateLastChecked,
    AutoUpdatePendingVersion,
    AutoUpdatePendingFromVersion,
    AutoUpdateRestartBackgroundService,
    UpdateBlockedByServiceLock,
    RequireUpdateApproval,

    // resilient auto-update (idle defer + failure lockout)
    AutoUpdateIdleDelay,
    AutoUpdateDeferredSince,
    AutoUpdateDeferredVersion,
    AutoUpdateConsecutiveFailures,
    AutoUpdateLastFailureUtc,
    AutoUpdateLastFailureTarget,
    AutoUpdateLastFailureReason,
    AutoUpdateProblemPromptLastUtc,

    // active strategy — unified identity
    ActiveStrategyName,
        StrategyLoadErrorAction,
    StrategyLoadErrorCountdownSeconds,
    StrategyLoadErrorAutoApply,

    // settings options persistence
    SettingsOptionsMigrated,

    // active strategy identity migration
    ActiveStrategyNameMigrated,

    // connection settings migration
    ConnectionSettingsMigrated,

    // support chat preferences
    SupportCommentUseBubbleView,

    ActiveSupportIssueId,
    ActiveSupportIssueTitle,
    ActiveSupportIssueDbId,

    IsDemoDatabase,
    DemoDatabaseVendor,

    UseStoreManagerInfo,
    StoreManagerInfoMigrated,

    UseStoreNumberConversion,

    LegacyStrategyRulesMigrated,

    BackupFolderAclAttemptedFor,
    BackupFolderAclAttemptedDate,
    BackupFolderAclGrantSucceeded,

    // BackgroundSyncVendor — scheduled vendor sync
    BackgroundSyncVendorEnabled,
    BackgroundSyncVendorMode,
    BackgroundSyncVendorIntervalHours,
    BackgroundSyncVendorDailyTime,
    BackgroundSyncVendorLastRunUtc,

    // BackgroundImportPos — scheduled POS import
    BackgroundImportPosEnabled,
    BackgroundImportPosMode,
    BackgroundImportPosIntervalHours,
    BackgroundImportPosDailyTime,
    BackgroundImportPosLastRunUtc,

    // BackgroundDataUpdate — automated data update
    BackgroundDataUpdateEnabled,
    BackgroundDataUpdateDays,
    BackgroundDataUpdateTime,
    BackgroundDataUpdateLastRunUtc,
    BackgroundDataUpdateIncludePos,
    BackgroundDataUpdateIncludeVendor,
    BackgroundDataUpdateExecuteStrategy,
    BackgroundScheduleMigrated,

    // BackgroundCheckUpdates — Check For Updates
    BackgroundCheckUpdatesDays,
    BackgroundCheckUpdatesTime,
    BackgroundCheckUpdatesEnabled,
    BackgroundCheckUpdatesMode,
    BackgroundCheckUpdatesIntervalHours,
    BackgroundCheckUpdatesDailyTime,
    BackgroundCheckUpdatesLastRunUtc,

    // background service registry
    AlveTroInstalledVersion,
    AlveTroExePath,
    BackgroundServiceTickIntervalMinutes,

    // remote administration — background service lifecycle
    BackgroundServiceFeatureEnabled,
    BackgroundServiceStartStopGrantOk,
    BackgroundServiceFullGrantOk,
    BackgroundServiceGrantAttemptedDate,
    BackgroundServiceRelocated,
    // AI Services
    AIServicesEnabled,
    ShowStrategyExecutionSummary,
    AutoCaptureStrategyResults,
    SupportChatCustomerName,
    SupportChatCustomerEmail,

    // Remote admin
    BackgroundServiceUpdatesPausedRemotely
}
