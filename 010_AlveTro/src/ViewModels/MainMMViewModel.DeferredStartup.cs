/*
 * Runs the startup work that follows the main window's launch, in two passes that share one field.
 * RunDatabaseReadyChecksAsync applies schema updates, migrates legacy store data, warns about old
 * SQL Server engines, checks vendor data and table freshness, and records in
 * _firstRunSyncPerformed whether vendor data was missing. ProcessDeferredStartupWorkAsync reads
 * that field to skip database maintenance on a launch that just loaded vendor data, so it only
 * sees the right value once the first pass has finished on this launch. Almost every step catches
 * and logs its own exceptions as warnings, so one failure lets the later steps still run.
 * Settings-key interval checks keep maintenance, cleanup, validation and warnings to once per day
 * or less.
 */
using DevExpress.Mvvm;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Helper;
using AlveTro.DataImport.Services;
using AlveTro.Services;
using AlveTro.Startup.Services;
using AlveTro.Extensions;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Main ViewModel for AlveTro desktop application
    /// </summary>
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Both needs are computed before any step runs, so they describe the database as it was at
        /// launch; the migration below changes the state that needsMigration was read from.
        /// </summary>
        private async Task RunDatabaseReadyChecksAsync()
        {
            // Reset first so a value from an earlier call cannot carry over; it only becomes true
            // at the end of this method, so an exception thrown before then leaves it false.
            _firstRunSyncPerformed = false;
            // A database that does not yet use StoreManagerInfo still holds legacy store data and
            // needs the migration step below.
            bool needsMigration = !databaseService.UseStoreManagerInfo;
            // Already-configured stores keep booting without waiting on vendor data;
            // brand-new ones and databases still missing it sync here before the
            // window opens.
            bool needsVendorData = !IsDemoMode
                                   && CanUpdateVendorData()
                                   && await HasVendorDataAsync() == false;

            // This branch only shows a longer-wait message and logs the two flags; every step
            // below still runs whatever they are.
            if (needsMigration || needsVendorData)
            {
                SetSplashScreenState("Bringing this database up to date — this can take several minutes. Please wait.");
                logger.LogInformation("Database-ready checks: migration pending={Migration}, vendor data missing={VendorData}",
                    needsMigration, needsVendorData);
            }

            SetSplashScreenState("Checking database schema...");
            // Schema updates run before the migration and the later checks so the tables and
            // columns those steps read already exist.
            await ApplyDeferredSchemaUpdatesAsync();

            // Migrate legacy store data to StoreManagerInfo BEFORE the vendor data check.
            if (needsMigration)
            {
                try
                {
                    SetSplashScreenState("Migrating Store Data...");
                    // A failure is only logged and startup continues with the remaining checks.
                    await storeManagerViewModelFactory(null);
                }
                catch (Exception migEx)
                {
                    // Non-fatal — the user can retry the migration from the Store Manager
                    logger.LogWarning(migEx, "StoreManagerInfo migration failed — will retry on next launch");
                }
            }

            // This check can show modal dialogs and resumes the splash screen after each one, so
            // it runs before the splash-driven steps that follow.
            await CheckSqlServerVersionSupportAsync();
            await CheckVendorDataAvailabilityAsync();
            // Takes the value decided at the top, not a result of the availability check: for
            // example a non-demo store that may update vendor data but has none gives true, and
            // the second pass then skips maintenance.
            _firstRunSyncPerformed = needsVendorData;

            // Verify main tables exist - validates data is present for operation
            await VerifyMainTableFreshnessAsync();
        }

        /// <summary>
        /// The whole body sits in one try, so an unexpected exception stops the remaining steps but
        /// is only logged and never reaches the caller.
        /// </summary>
        private async Task ProcessDeferredStartupWorkAsync()
        {
            // If this fails, the app continues normally

            try
            {
                var startupCheckService = DI.Get<IStartupCheckService>();
                // Null-safe: a missing service or one whose checks have not completed both lead to
                // running the checks here.
                bool skipDuplicateChecks = startupCheckService?.AppStartupChecksCompleted == true;

                if (skipDuplicateChecks)
                {
                    logger.LogDebug("Skipping duplicate startup checks - app startup already validated database and license");
                }
                else
                {
                    SetSplashScreenState("Checking Internet Connectivity...");
                    // IsOffline is only updated on this path; when startup checks already ran it
                    // keeps its earlier value.
                    bool isOnline = await apiClientService.InternetConnectionIsAvailableAsync(null, false);
                    IsOffline = !isOnline;
                }

                // Pricing-strategy catalog refresh
                await pricingStrategyService.EnsureInitializedAsync();

                // A first-run vendor sync already rebuilt the database on this exact launch —
                // running the maintenance pipeline over top would only destroy that work.
                if (_firstRunSyncPerformed)
                {
                    // With no maintenance this launch, the table validation below is the only
                    // database work left on this path.
                    logger.LogInformation("Deferred database maintenance skipped — first-run vendor sync rebuilt the database on this launch");
                    // No running duplicate scan when startup already does its own table validation
                    if (!skipDuplicateChecks)
                    {
                        // Runs only when app startup did not already validate the tables, so the
                        // check is not done twice.
                        await ValidateMainTablesInBackgroundAsync();
                    }
                }
                else
                {
                    SetSplashScreenState("Performing Database Maintenance...");
                    // The task is kept in a field and started before either branch awaits it.
                    _deferredMaintenanceTask = PerformDeferredDatabaseMaintenanceAsync();
                    if (skipDuplicateChecks)
                    {
                        await _deferredMaintenanceTask;
                    }
                    else
                    {
                        // Maintenance and table validation run at the same time; both catch their
                        // own exceptions, so WhenAll waits for both without failing this method
                        // through them.
                        await Task.WhenAll(_deferredMaintenanceTask, ValidateMainTablesInBackgroundAsync());
                    }
                }

                // MM-1383: Auto-create ASCII char mappings for new binary header keys
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.VelleRex
                    && !mySqlConnectionDetail.UseMySqlCompass
                    && databaseService.UseStoreManagerInfo)
                {
                    try
                    {
                        // Mapping runs only for a VelleRex point of sale that does not use the
                        // MySQL Compass connection and already uses StoreManagerInfo; an
                        // unregistered service returns null and the step is skipped.
                        var ftpService = DI.Get<IEpicorFTPFileExtractorService>();
                        if (ftpService != null)
                            await ftpService.AutoMapBinaryToAsciiAsync();
                    }
                    catch (Exception autoEx)
                    {
                        logger.LogWarning(autoEx, "AutoMapBinaryToAsciiAsync at startup failed — non-critical");
                    }
                }

                // Initialize known lists service
                SetSplashScreenState("Loading Known Lists...");
                try
                {
                    var knownListService = DI.Get<ILorraBexKnownListService>();
                    if (knownListService != null)
                    {
                        // If initialization throws, the catch below runs and the rebuild hook is
                        // not installed.
                        await knownListService.InitializeAsync();
                        // The hook is installed only after the known lists have initialized.
                        InstallMultiTableRebuildHook();
                    }
                }
                catch (Exception knownListEx)
                {
                    logger.LogWarning(knownListEx, "Known list initialization encountered an error - non-critical");
                }

                SetSplashScreenState("Checking System Requirements...");
                await CheckForOLEDB12InBackgroundAsync();

                // A count of 0, or any negative value, clears HasAvailableAppointments; a thrown
                // error here goes to the outer catch.
                int availableAppointments = await apiClientService.GetAvailableAppointmentCountAsync();
                HasAvailableAppointments = availableAppointments > 0;

                // Reached only when no step threw past its own handling.
                logger.LogInformation("Deferred startup work completed successfully");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Deferred startup work encountered an error - non-critical");
            }
        }

        /// <summary>
        /// MM-1620: If the configured AlveTro Folder is not the one in use (e.g. the share is offline),
        /// warn instead of failing silently, and log the reason.
        /// </summary>
        private void WarnIfAlveTroFolderUnreachable()
        {
            try
            {
                // A blank configured folder means there is nothing to compare against, so no
                // warning is raised.
                var configured = applicationSettingsService.GetConfiguredAlveTroFolder();
                if (string.IsNullOrWhiteSpace(configured))
                    return;

                // The configured folder is normalized first so it can be compared with the folder
                // the settings service reports as in use.
                var wanted = AlveTroPaths.NormalizeRootFolder(configured);
                var actual = applicationSettingsService.GetAlveTroFolder();

                // Ordinal ignore-case comparison, so C:\AlveTro and c:\alvetro count as the same
                // folder and raise no warning.
                if (string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase))
                    return;

                logger.LogWarning("AlveTro Folder {Wanted} is not reachable; using {InUse} for this session", wanted, actual);
                // The notification names both the configured folder and the one files go to for
                // this session.
                ShowNotification("AlveTro Folder", $"{wanted} is not reachable.", $"Files are going to {actual} for now.");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "AlveTro Folder reachability check failed - non-critical");
            }
        }

        /// <summary>
        /// MM-1620: Prune import backup files older than the retention period
        /// so the import folder does not grow without bound.
        /// </summary>
        private void CleanupImportFolder(int retentionDays)
        {
            // Each guard returns without deleting anything; the outer catch keeps any error from
            // reaching the caller.
            try
            {
                var folder = applicationSettingsService.GetDefaultImportPath();
                // A blank or missing import folder has nothing to prune.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return;

                // Never delete from a program, Windows, or drive root directory, however the folder is set.
                var appRoot = applicationSettingsService.GetAlveTroFolder();
                // The folder must lie inside the application folder and must not be a protected
                // program or system directory; failing either guard skips the whole cleanup.
                if (!ImportFolderCleanupPolicy.IsAppOwnedFolder(folder, appRoot))
                {
                    logger.LogInformation("Import folder cleanup: skipped {Path} - outside {AppRoot}, so its files are not ours to remove", folder, appRoot);
                    return;
                }

                if (ImportFolderCleanupPolicy.IsProtectedFolder(folder))
                {
                    logger.LogWarning("Import folder cleanup: skipped {Path} - it is a program or system directory, not a AlveTro import folder", folder);
                    return;
                }

                // Local time is used on both sides, matching File.GetLastWriteTime: with
                // retentionDays 7, a backup last written 8 days ago is older than the cutoff and
                // removed, one written 6 days ago is kept.
                var cutoff = DateTime.Now.AddDays(-retentionDays);
                int removed = 0;

                // Only files directly in the folder are considered; subfolders are never touched.
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly))
                {
                    // The per-file try means one locked or unreadable file does not stop the rest
                    // of the loop.
                    try
                    {
                        if (!ImportFolderCleanupPolicy.IsRemovableBackup(file))
                            continue;

                        // Short-circuit order means TryDelete is only attempted on stale files,
                        // and the counter grows only when it reports success.
                        if (File.GetLastWriteTime(file) < cutoff && file.TryDelete())
                        {
                            removed++;
                            logger.LogInformation("Import folder cleanup: removed stale import backup {File}", Path.GetFileName(file));
                        }
                    }
                    catch (Exception fileEx)
                    {
                        logger.LogWarning(fileEx, "Import folder cleanup: could not remove {File}", file);
                    }
                }

                // The summary is logged only when at least one file was removed.
                if (removed > 0)
                {
                    logger.LogInformation("Import folder cleanup: removed {Count} stale import backup(s) older than {Days} days from {Path}", removed, retentionDays, folder);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Import folder cleanup encountered an error - non-critical");
            }
        }

        /// <summary>
        /// MM-1812 / MM-1819: the generic POS's single-store rule.
        ///   (1) Fold pre-existing duplicate StoreManagerInfo rows into the row the
        ///       POS store number already shows.
        ///   (2) If this organization owns exactly one store, match that row's stored
        ///       vendor store number to the real value WITHOUT loading vendor data.
        /// </summary>
        private async Task ReconcileGenericStoreManagerAsync()
        {
            var pos = applicationSettingsService.PointOfSaleSystemType;
            // Runs only for databases that use StoreManagerInfo and for point-of-sale types the
            // duplicate rule applies to.
            if (!databaseService.UseStoreManagerInfo || !StoreManagerDuplicates.AppliesTo(pos))
                return;

            try
            {
                // The table is ensured before merging so the fold has a table to work on.
                await StoreManagerInfoWriter.EnsureTableAsync(databaseService);
                // The fold runs even in demo mode, since the demo check comes after it.
                var folded = await StoreManagerDuplicates.MergeAsync(databaseService, pos);
                if (folded > 0)
                {
                    logger.LogWarning("Store Manager: folded {Count} duplicate row(s) into the row each POS store already shows", folded);
                }

                // Demo mode has never signed in.
                if (IsDemoMode)
                    return;

                var vendorId = applicationSettingsService.PrimaryVendorId;
                // A null store list becomes empty, so the filter below always has a list to work
                // on.
                var stores = await apiClientService.GetOrganizationStoresAsync(applicationSettingsService.StoreNumber, vendorId, false) ?? new List<RSStore>();
                // Keeps non-null stores of the primary vendor whose status is 0 or null and whose
                // store number is not blank; for example a store with a null status counts as
                // open.
                var openVendorStores = stores
                    .Where(s => s != null && s.VendorId == vendorId
                        && (s.StoreStatus ?? 0) == 0 && !string.IsNullOrWhiteSpace(s.StoreNumber))
                    .Select(s => s.StoreNumber)
                    .ToList();

                // The log reads the first open store number, so it runs only when the policy
                // reports that it matched.
                if (await SingleStoreMatchPolicy.ApplyAsync(databaseService, globalFileConfigService, pos, openVendorStores))
                {
                    logger.LogInformation("Store Manager: single-store organization, matched its POS store to vendor store {Vendor}", openVendorStores[0]);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Store Manager: duplicate fold / single-store match failed");
            }
        }

        /// <summary>
        /// MM-1859: Remove the known phantom stores once on startup, including
        /// anything imports already committed for them. MM-1969: Repeats once per
        /// shipped change to the phantom-store list (a versioned one-shot flag).
        /// </summary>
        private async Task RemoveKnownPhantomStoresAsync()
        {
            // Phantom stores live in StoreManagerInfo rows, so databases without that table are
            // skipped.
            if (!databaseService.UseStoreManagerInfo)
                return;

            try
            {
                // A positive count is logged as a warning; zero produces no log.
                var removed = await StoreManagerInfoWriter.RemoveKnownPhantomStoresOnceAsync(
                    databaseService,
                    globalFileConfigService,
                    applicationSettingsService.PrimaryVendorType,
                    applicationSettingsService.StoreNumber,
                    applicationSettingsService.PointOfSaleSystemTypeName);
                if (removed > 0)
                {
                    logger.LogWarning("MM-1859: removed {Count} row(s) of known phantom stores from Store Manager, Store and import history", removed);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "MM-1859: could not remove known phantom stores");
            }
        }

        /// <summary>
        /// Phantom stores are removed before the duplicate fold, so the fold works on rows that
        /// remain. The first nine awaited steps share the outer try, so one throwing skips every
        /// later step, while blocks with their own try let the sequence continue.
        /// </summary>
        private async Task ApplyDeferredSchemaUpdatesAsync()
        {
            try
            {
                await ApplyDatabaseUpdatesAsync();
                await ApplyPOSDatabaseUpdatesAsync();
                await FixTalveliaMi9MinMaxAsync();
                await RemoveKnownPhantomStoresAsync();
                await ReconcileGenericStoreManagerAsync();
                await UpdateSybefenMainTableColumnsAsync();
                await AddSybefenMapColumnToViewsAsync();
                await EnsureListPriceColumnAsync();
                await EnsureMfgCostColumnAsync();

                // Manual Catalog Items — persistent multi-store SKU storage
                try
                {
                    // Every statement is guarded by an existence check, so running this script on
                    // each launch only adds what is missing. The unique index allows each SKU only
                    // once per Store and VendorType, and rows that existed before the default or
                    // ImportLabel column was added keep working.
                    await databaseService.ExecuteAsync(@"IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[ManualCatalogItems]') AND type in (N'U'))
CREATE TABLE [dbo].[ManualCatalogItems](
    [ID] [int] IDENTITY(1,1) NOT NULL,
    [SKU] [nvarchar](25) NOT NULL,
    [Store] [nvarchar](10) NOT NULL,
    [VendorType] [nvarchar](20) NOT NULL,
    [Description] [nvarchar](100) NULL,
    [CreateDate] [datetime] NOT NULL DEFAULT(GETDATE()),
    CONSTRAINT [PK_ManualCatalogItems] PRIMARY KEY CLUSTERED ([ID] ASC)
);
IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'UQ_ManualCatalogItems_SKU_Store_VendorType')
CREATE UNIQUE NONCLUSTERED INDEX [UQ_ManualCatalogItems_SKU_Store_VendorType]
    ON [dbo].[ManualCatalogItems] ([SKU], [Store], [VendorType]);
-- Heal tables created without the CreateDate default (MigrationBasedSchemaCreator
-- omitted DEFAULT constraints, so inserts relying on it failed — MM-1383)
IF NOT EXISTS (SELECT * FROM sys.default_constraints dc
               INNER JOIN sys.columns c ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
               WHERE dc.parent_object_id = OBJECT_ID(N'[dbo].[ManualCatalogItems]') AND c.name = 'CreateDate')
ALTER TABLE [dbo].[ManualCatalogItems]
    ADD CONSTRAINT [DF_ManualCatalogItems_CreateDate] DEFAULT(GETDATE()) FOR [CreateDate];
-- The label an item was imported under (""{yard}-{spreadsheet name}""), re-applied to
-- User2 after every rebuild so a spreadsheet's items stay selectable (MM-1520).
IF COL_LENGTH('dbo.ManualCatalogItems', 'ImportLabel') IS NULL
ALTER TABLE [dbo].[ManualCatalogItems] ADD [ImportLabel] [nvarchar](50) NULL;");
                }
                catch (Exception miEx)
                {
                    logger.LogWarning(miEx, "Unable to ensure ManualCatalogItems table");
                }

                // DRAVEZAMailBox itemPricing table
                try
                {
                    // The helper builds the DDL for the named pricing table; a failure is logged
                    // and the remaining steps still run.
                    await databaseService.ExecuteAsync(DataImport.Helpers.MeltaNex.Create_DRAVEZAMailBox_ItemPricingTable("DRAVEZAMailBox_ItemPricing", false));
                }
                catch (Exception pricingEx)
                {
                    logger.LogWarning(pricingEx, "Unable to ensure DRAVEZAMailBox_ItemPricing table");
                }

                // Ensure IsNotFound and IgnoreRetailForGroupPrice columns exist on StoreManagerInfo (MM-1269)
                try
                {
                    // Each column is added only when the table exists and the column does not; BIT
                    // NOT NULL DEFAULT 0 gives existing rows the value 0.
                    await databaseService.ExecuteAsync(@"
IF OBJECT_ID('dbo.StoreManagerInfo', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.StoreManagerInfo') AND name = 'IsNotFound')
    ALTER TABLE [dbo].[StoreManagerInfo] ADD IsNotFound BIT NOT NULL DEFAULT 0;
IF OBJECT_ID('dbo.StoreManagerInfo', 'U') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.StoreManagerInfo') AND name = 'IgnoreRetailForGroupPrice')
    ALTER TABLE [dbo].[StoreManagerInfo] ADD IgnoreRetailForGroupPrice BIT NOT NULL DEFAULT 0;");
                }
                catch (Exception isNotFoundEx)
                {
                    logger.LogWarning(isNotFoundEx, "Unable to ensure the later columns on StoreManagerInfo");
                }

                // Only run a full table rebuild if the 24-hour interval has passed
                if (applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.ImportTablesLastRefreshedDate, TimeSpan.FromDays(1)))
                {
                    // The full rebuild runs only when more than one day has passed since the
                    // ImportTablesLastRefreshedDate setting.
                    await UpdateDatabaseAsync(1000);
                }

                // The column is added only when missing; this call has no try of its own, so a
                // failure skips the remaining steps through the outer catch.
                await databaseService.ExecuteAsync("IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'StoreGroups' AND COLUMN_NAME = 'ZoneNumber')\r\nALTER TABLE [dbo].[StoreGroups] ADD [ZoneNumber] [int] NULL;");

                await CreateDefaultSQLDatabaseUser();

                await ProcessTorlaTecMaintenanceAsync();

                // Strip leading zeros from Sybefen zone store numbers
                await StripLeadingZerosFromSybefenZoneDataAsync();

                // Migrate Sybefen 2003 rounding scheme reference to Sybefen-1 in GlobalFileConfig
                if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                {
                    try
                    {
                        // REPLACE changes only STRATEGIES rows that still contain the old text, so
                        // later launches find nothing to update.
                        await databaseService.ExecuteAsync(
                            "UPDATE GlobalFileConfig SET Value = REPLACE(Value, 'ACTIONROUNDING~Sybefen 2003', 'ACTIONROUNDING~Sybefen-1') WHERE Section = 'STRATEGIES' AND Value LIKE '%ACTIONROUNDING~Sybefen 2003%'");
                    }
                    catch (Exception rsEx)
                    {
                        logger.LogWarning(rsEx, "Unable to migrate Sybefen 2003 rounding scheme references");
                    }
                }

                // DRAVEZA_Costs table is dead — clean up if present.
                try
                {
                    // The table is dropped only if it exists, so the statement is harmless when it
                    // is already gone.
                    await databaseService.ExecuteAsync("IF OBJECT_ID('dbo.DRAVEZA_Costs', 'U') IS NOT NULL DROP TABLE [dbo].[DRAVEZA_Costs];");
                }
                catch (Exception dravezaEx)
                {
                    logger.LogWarning(dravezaEx, "Unable to drop dead DRAVEZA_Costs table");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Deferred schema updates encountered an error");
            }
        }

        /// <summary>
        /// Runs the daily optimization, the folder warning and import cleanup, POS-specific Store
        /// Manager repairs, and then reconciles the main tables with Store Manager; the outer try
        /// keeps any error from reaching the caller.
        /// </summary>
        private async Task PerformDeferredDatabaseMaintenanceAsync()
        {
            try
            {
                // Checks for database optimization (once per day) — skipped on Azure SQL,
                // which manages its own storage.
                if (!DatabaseOptimizationPolicy.AutomaticMaintenanceAllowed(databaseService.SQLServerVersionDetails))
                {
                    logger.LogInformation("Skipping daily database optimization: Azure SQL manages its own storage.");
                }
                else if (applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.DatabaseSpaceOptimizedDate, TimeSpan.FromDays(1)))
                {
                    var databaseCleanupService = DI.Get<IDatabaseCleanupService>();

                    // Check the space report first before committing
                    // to the full optimization workflow.
                    var spaceReport = await databaseCleanupService.GetDatabaseSpaceReportAsync();
                    // A null report skips optimization; the same 20m threshold is passed to both
                    // the check and the optimization call so they agree.
                    if (spaceReport != null && spaceReport.NeedsOptimization(20m))
                    {
                        // The cleanup service is registered with the busy debouncer before the
                        // optimization starts.
                        busyDebouncer.AddSourceListener(nameof(DatabaseCleanupService));
                        // Serialize with the manual heavy pipelines
                        await heavyPipelineGate.WaitAsync();
                        try
                        {
                            await databaseCleanupService.OptimizeDatabaseIfNeededAsync(20m, false);
                        }
                        finally
                        {
                            // Released in finally so a throwing optimization cannot leave the gate
                            // held and block the manual pipelines.
                            heavyPipelineGate.Release();
                        }
                    }
                }

                // MM-1620: surface an unreachable managed share up front, then prune stale import files.
                WarnIfAlveTroFolderUnreachable();

                // MM-1620: Import backups accumulate without bound — prune them.
                if (applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.ImportFolderLastCleanupDate, TimeSpan.FromDays(1)))
                {
                    // Runs at most once a day and keeps seven days of import backups.
                    CleanupImportFolder(7);
                }

                // MM-1708: repair Syrelin Store Manager rows and group its stores
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SyreLin
                    && databaseService.UseStoreManagerInfo)
                {
                    try
                    {
                        // Applies only to a SyreLin point of sale with StoreManagerInfo in use;
                        // the count returned covers rows repaired or grouped.
                        var repaired = await SyrelinStoreSetup.PrepareStoreManagerAsync(databaseService, globalFileConfigService);
                        if (repaired > 0)
                        {
                            logger.LogInformation("Syrelin: {Count} Store Manager row(s) repaired or grouped at startup", repaired);
                        }
                    }
                    catch (Exception wlEx)
                    {
                        logger.LogWarning(wlEx, "Syrelin Store Manager preparation failed at startup");
                    }
                }

                // MM-1814: A POS change leaves the previous point of sale's data behind.
                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.IndependentMarket
                    && databaseService.UseStoreManagerInfo)
                {
                    try
                    {
                        // Applies only to the IndependentMarket point of sale; a positive count of
                        // removed import-history rows is logged.
                        var removed = await StoreManagerInfoWriter.CleanUpCopiedPosDataOnceAsync(
                            databaseService, globalFileConfigService, applicationSettingsService.PointOfSaleSystemTypeName);
                        if (removed > 0)
                        {
                            logger.LogInformation("Removed {Count} import-history row(s) left by another point of sale and corrected store names", removed);
                        }
                    }
                    catch (Exception poscEx)
                    {
                        logger.LogWarning(poscEx, "Could not clean up data copied from another point of sale");
                    }
                }

                // Runs last, after the point-of-sale repairs above have had their chance to change
                // Store Manager rows.
                await ReconcileMainTablesWithStoreManagerAsync(
                    applicationSettingsService.PointOfSaleSystemTypeName,
                    applicationSettingsService.PointOfSaleSystemTypeName,
                    true);

                logger.LogDebug("Deferred database maintenance completed");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Deferred database maintenance encountered an error");
            }
        }

        // ValidateMainTablesInBackgroundAsync is a quick light check on MainTable counts
        private async Task ValidateMainTablesInBackgroundAsync()
        {
            try
            {
                // Runs at most once every five days; otherwise the method returns without
                // querying.
                if (await applicationSettingsService.OptionNeedsToRunAfterIntervalExceedsAsync(ApplicationSettingKey.MainTableRowCountLastCheckedDate, TimeSpan.FromDays(5)))
                {
                    // An empty dictionary is passed, so the table list comes only from the
                    // database service.
                    var tablesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
                    if (!await MainTablesAreValidAsync(tablesToSearch))
                    {
                        // The notification is dispatched to the UI thread because this method can
                        // run alongside the maintenance task.
                        await DispatcherService.BeginInvoke(() =>
                        {
                            ShowNotification("Configuration Warning", "Main Tables do NOT exist.", "Typically this indicates that data must be rebuilt or re-imported!");
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Background table validation encountered an error");
            }
        }

        /// <summary>
        /// Warns when the SQL Server engine is below the supported or recommended version.
        ///
        /// Unsupported versions warn once a day; below-recommended ones once every 30 days.
        /// After five warnings the user is offered to stop seeing them.
        /// </summary>
        private async Task CheckSqlServerVersionSupportAsync()
        {
            // title and message are only assigned once the checks below decide a warning is due.
            string message;
            string title;

            try
            {
                var sqlVersion = databaseService.SQLServerVersionDetails;

                // && binds tighter than ||, so the method returns when the details are null or
                // when the version is neither unsupported nor below the recommended level.
                if (sqlVersion == null || !sqlVersion.IsUnsupportedVersion && !sqlVersion.IsBelowSupportedVersion)
                    return;

                if (sqlVersion.IsUnsupportedVersion)
                {
                    // Error reporting is suppressed for an unsupported engine before the silence
                    // check, so it happens even when warnings are turned off.
                    DI.Get<AlveTro.Services.ErrorReporting.IErrorReportingService>()
                        ?.SuppressReporting($"SQL Server {sqlVersion.MajorVersion} is below the supported minimum");
                }

                // Once the user has chosen to stop the warnings, nothing further is shown.
                if (await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.SilenceUnsupportedSqlServerVersionWarnings, false))
                    return;

                // Unsupported warns daily; recommended backs off to once every 30 days
                var warningInterval = sqlVersion.IsUnsupportedVersion
                    ? TimeSpan.FromDays(1)
                    : TimeSpan.FromDays(30);

                // Both tiers share one last-warning date key: an unsupported engine warns after
                // one day, a below-recommended one after 30.
                if (!applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.UnsupportedSqlServerVersionLastWarningDate, warningInterval))
                    return;

                // Falls back to the product version when the major version is blank or "unknown".
                var installedVersion = string.IsNullOrWhiteSpace(sqlVersion.MajorVersion) || sqlVersion.MajorVersion == "unknown"
                    ? $"version {sqlVersion.ProductVersion}"
                    : $"SQL Server {sqlVersion.MajorVersion}";

                title = sqlVersion.IsUnsupportedVersion ? "Unsupported SQL Server Version" : "SQL Server Upgrade Recommended";

                message = sqlVersion.IsUnsupportedVersion
                    ? $"This computer is running {installedVersion}, which AlveTro no longer supports.\n\n" +
                      "Parts of the AlveTro database cannot be created on this version, so some features will not work correctly and errors will appear during startup.\n\n" +
                      "Please upgrade to SQL Server 2025 (recommended). SQL Server 2022 is the minimum supported version.\n\nSQL Server Express is a free download from microsoft.com. Contact us if you would like help."
                    : $"This computer is running {installedVersion}. The minimum supported version is SQL Server 2022, and SQL Server 2025 is recommended.\n\n" +
                      "AlveTro still works on this version, but please plan an upgrade.\n\n" +
                      "SQL Server Express is a free download from microsoft.com.";

                logger.LogWarning("SQL Server {Version} (engine major {Base}) is below the {Tier} threshold — notifying the user",
                    sqlVersion.MajorVersion, sqlVersion.ProductVersionBase,
                    sqlVersion.IsUnsupportedVersion ? "supported" : "recommended");

                // ConfigureAwait(true) keeps the continuation on the UI context for the
                // splash-screen call and any second dialog.
                await ShowModalAsync(
                    title,
                    () => MessageBoxService.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning)).ConfigureAwait(true);
                // Each dialog is followed by ResumeSplashScreen so startup continues with the
                // splash screen shown.
                ResumeSplashScreen();

                // MM-1833: after the dialog has shown five or more times,
                // offer to stop all future warnings.
                var stopWarningsCountKey = "UnsupportedSqlVersion_WarningsShown";
                // The count grows once per shown warning: a stored 4 becomes 5, which is the first
                // value that reaches the stop-warnings prompt.
                var warningsShown = await applicationSettingsService.GetValueAsync<int>(stopWarningsCountKey, 0) + 1;
                await applicationSettingsService.SetValueAsync<string>(stopWarningsCountKey, warningsShown.ToString());

                if (warningsShown >= 5)
                {
                    var stopAsking = MessageBoxResult.None;

                    await ShowModalAsync(
                        title,
                        () => stopAsking = MessageBoxService.Show("Would you like to STOP seeing this warning?", title, MessageBoxButton.YesNo, MessageBoxImage.Question)).ConfigureAwait(true);
                    ResumeSplashScreen();

                    // stopAsking stays None if the dialog never sets it, which counts as not
                    // choosing Yes.
                    if (stopAsking == MessageBoxResult.Yes)
                    {
                        // Saving true makes every later call return at the silence check above.
                        await applicationSettingsService.SetValueAsync<string>(ApplicationSettingKey.SilenceUnsupportedSqlServerVersionWarnings, true.ToString());
                        return;
                    }

                    // Declining resets the count to 0, so the prompt returns only after five more
                    // warnings.
                    await applicationSettingsService.SetValueAsync<string>(stopWarningsCountKey, "0");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "SQL Server version support check encountered an error");
            }
        }
    }
}
