/*
 * Part of the main view model covering four areas: vendor catalog sync, training mode, auto-update
 * health and update-related dialogs. Each vendor sync method builds a VendorSyncStats, logs its
 * steps into it, and returns it instead of throwing. The update-health helpers persist failure
 * counts, targets and markers through applicationSettingsService via UpdateHealthState, and
 * UpdateHealthPolicy decides from those values whether a prompt is due. The dialog methods await
 * modals one after another on the captured context, so two dialogs never stack. Screenshot mode
 * gates the preview methods, and headless mode swaps modals for notifications.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Extensions;
using AlveTro.Services;
using AlveTro.Services.Training;
using AlveTro.Training.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        #region Command Methods

        /// <summary>
        /// Sybefen-type helpers first pick a zone list and ask whether it is ready; other vendor
        /// types skip straight to a fixed list. Every outcome is reported through the returned
        /// stats rather than an exception: early returns carry a SyncError, and success sets
        /// ChangesApplied and finishes processing.
        /// </summary>
        private async Task<VendorSyncStats> SyncVendorDataSybefenAsync(ICloudSyncService syncHelper)
        {
            var stats = new VendorSyncStats();

            try
            {
                // The splash appears before any awaited work; each failing zone status hides it
                // again before showing its message box.
                ShowSplashScreen();
                SetSplashScreenState($"Syncing {syncHelper.VendorName} Data...");

                var zoneSuccess = false;

                var vendor = applicationSettingsService.LorraBexVendor.Name;
                var world = applicationSettingsService.StoreNumber;

                logger.LogInformation("SYNC VENDOR: {vendor}", vendor);
                logger.LogInformation("SYNC WORLD: {world}", world);

                // These messages go into the stats log, which the caller can show; the logger
                // calls above write the same vendor and world values to the application log.
                stats.AddProcessingMessage("This is the NEW SYNC");
                stats.AddProcessingMessage($"SYNC VENDOR: {vendor}");
                stats.AddProcessingMessage($"SYNC WORLD: {world}");

                var status = ZoneProcessingStatus.Unknown;

                List<int> zoneList;
                // Only a Sybefen-type helper looks up zones; any other vendor type takes the fixed
                // list in the else branch and is treated as ready with no lookup.
                if (syncHelper.VendorType == VendorTypeEnum.Sybefen)
                {
                    stats.AddProcessingMessage("Getting Zones");

                    // Zones come from the local store-manager table only when both the MySQL
                    // import manager and store grouping are on; otherwise they come from the API
                    // client for the configured store number.
                    if (databaseService.UseMySqlImportManager && databaseService.UseStoreGrouping)
                    {
                        // UseStoreManagerInfo true reads StoreManagerInfo, false reads
                        // MySqlStoreManagerInfo; both tables must have the columns the query and
                        // the eligibility predicate use.
                        var tableName = databaseService.UseStoreManagerInfo
                            ? "StoreManagerInfo"
                            : "MySqlStoreManagerInfo";

                        // Selects only ZoneNumberOverride from rows that are not deleted, not
                        // excluded, eligible and have an override; the "m" passed to
                        // EligiblePredicate must match the table alias here.
                        var zoneSyncSqlQuery = $@"
SELECT m.ZoneNumberOverride
FROM [{tableName}] m
WHERE m.DeleteDate IS NULL AND m.Excluded = 0 AND {StoreManagerSql.EligiblePredicate(true, "m")} AND m.ZoneNumberOverride IS NOT NULL;";
                        // Each row is mapped onto StoreManagerInfo, but only ZoneNumberOverride is
                        // filled and read.
                        var zoneRows = await databaseService.QueryAsync<StoreManagerInfo>(
                            zoneSyncSqlQuery, null, 600, false);

                        if (zoneRows != null)
                        {
                            // GetValueOrDefault(99999) maps a null override to 99999 and Distinct
                            // drops repeats; for example overrides 5, 7, 5 give [5, 7], and the
                            // check below appends 99999 to make [5, 7, 99999].
                            zoneList = zoneRows
                                .Select(x => x.ZoneNumberOverride.GetValueOrDefault(99999))
                                .Distinct()
                                .ToList();
                            // Always ensure 99999 is in the list.
                            if (!zoneList.Contains(99999))
                            {
                                zoneList.Add(99999);
                            }
                        }
                        else
                        {
                            // A null query result still yields a one-zone list, so the database
                            // route never produces an empty list.
                            zoneList = new List<int> { 99999 };
                        }
                    }
                    else
                    {
                        // The false argument goes straight to the API client; the store number is
                        // the same one logged as the sync world.
                        zoneList = await apiClientService.GetSybefenZonesToSync(applicationSettingsService.StoreNumber, false);
                    }

                    // Since the database route always returns at least 99999, this fallback can
                    // only be reached after the API route returns null or nothing; the vendor sync
                    // service then fetches zones with splash updates of its own.
                    if (zoneList == null || zoneList.Count == 0)
                    {
                        var zoneHelper = await vendorSyncService.SyncSybefenGetZones(ShowSplashScreen, SetSplashScreenState, SetSplashScreenProgress);
                        zoneList = zoneHelper.Zones;
                    }

                    // Readiness is decided from the final zone list, whichever of the three
                    // sources produced it.
                    status = await SybefenZonesAreReadyToSync(zoneList);
                }
                else
                {
                    // DRAVEZA Zones don't need the first http sync call to get zones
                    zoneList = new List<int> { 41001, 99999 };
                    // Marking the fixed list Ready sends these vendor types straight to the
                    // success branch below.
                    status = ZoneProcessingStatus.Ready;
                }

                // Only Ready sets zoneSuccess; the three failure cases return at once with the
                // splash hidden and an error recorded.
                switch (status)
                {
                    case ZoneProcessingStatus.Failure:
                    // Unknown, returned by the readiness check, is handled exactly like Failure:
                    // one message box and the ZonesNotFound error.
                    case ZoneProcessingStatus.Unknown:
                        {
                            HideSplashScreen();
                            MessageBoxService.Show("Unable to Process Zones.  No Zones Found.");
                            stats.AddError(SyncError.ZonesNotFound);
                            stats.AddProcessingMessage("Unable to Process Zones.  No Zones Found.");

                            return stats;
                        }
                    // This case records the same ZonesNotFound error as a general failure; only
                    // the warning box text differs for the user.
                    case ZoneProcessingStatus.NoStoreRecordsToUpdate:
                        {
                            HideSplashScreen();
                            var messageStr = new StringBuilder();

                            messageStr.AppendLine("Unable to process Zone because there");
                            messageStr.AppendLine("is no Store/POS mapping information.");
                            MessageBoxService.Show(messageStr.ToString(), "Zone Processing Failure", MessageBoxButton.OK, MessageBoxImage.Warning);

                            stats.AddError(SyncError.ZonesNotFound);
                            stats.AddProcessingMessage("Unable to Process Zones.  No Zones Found.");

                            return stats;
                        }
                    // Missing store-number mappings get their own error code,
                    // VendorCodeMappingMissing, so callers can tell this case apart from missing
                    // zones.
                    case ZoneProcessingStatus.VendorStoreMappingMissing:
                        {
                            HideSplashScreen();
                            MessageBoxService.Show("Unable to Process Zones.  Sybefen Store # to POS # assignments missing.");

                            stats.AddError(SyncError.VendorCodeMappingMissing);
                            stats.AddProcessingMessage("Unable to Process Zones.  Assignemnts Missing.");

                            return stats;
                        }

                    // In this method the Ready case writes no data; it records the zone list and a
                    // note in the stats and lets the success block finish.
                    case ZoneProcessingStatus.Ready:
                        {
                            stats.AddProcessingMessage($"Zones Found: {string.Join(",", zoneList)}");
                            stats.AddProcessingMessage($"Zone pricing sync requires modern sync path (SybefenZoneRecords).");
                            zoneSuccess = true;
                            break;
                        }
                }

                // zoneSuccess is true only after the Ready case, so this is the sole place this
                // method marks changes applied and finishes with success.
                if (zoneSuccess)
                {
                    stats.ChangesApplied = true;
                    stats.AddProcessingMessage($"{syncHelper.VendorName} catalog data available via Sybefen_Current view");

                    stats.FinishProcessing(true);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the zone lookup or readiness check ends here; the stats get a
                // failed finish, the message, the exception and GeneralSyncError, and are still
                // returned.
                stats.FinishProcessing(success: false);
                stats.AddProcessingMessage($"EXCEPTION: {ex.Message}");
                stats.Exception = ex;
                stats.AddError(SyncError.GeneralSyncError);
                var methodName = MethodBase.GetCurrentMethod()?.Name ?? "UnknownMethod";
                var className = MethodBase.GetCurrentMethod()?.ReflectedType?.Name ?? "UnknownClass";
                var sourceStr = $"{className}.{methodName}";
                logger.LogError(ex, sourceStr);
            }

            return stats;
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Runs two independent table syncs, vendor data then vendor GTIN data, each with its own
        /// sync mode and last-sync date. A failure in the first step does not stop the second.
        /// Either step that succeeds sets ChangesApplied.
        /// </summary>
        private async Task<VendorSyncStats> SyncVendorDataDRAVEZAAsync(ICloudSyncService syncHelper)
        {
            var stats = new VendorSyncStats();

            try
            {
                var vendor = applicationSettingsService.LorraBexVendor.Name;
                var world = applicationSettingsService.StoreNumber;

                logger.LogInformation("SYNC VENDOR: {vendor}", vendor);
                logger.LogInformation("SYNC WORLD: {world}", world);

                stats.AddProcessingMessage("This is the NEW SYNC");
                stats.AddProcessingMessage($"SYNC VENDOR: {vendor}");
                stats.AddProcessingMessage($"SYNC WORLD: {world}");

                // Unlike the Sybefen path, the splash appears only after the vendor and world have
                // been logged.
                ShowSplashScreen();
                SetSplashScreenState($"Syncing DRAVEZA Data...");

                // SYNC VENDOR DATA
                stats.AddProcessingMessage("Beginning DRAVEZA Catalog Update");
                // The sync mode is looked up per table, so vendor data and GTIN data can run in
                // different modes in the same call.
                var syncMode = await GetSyncModeAsync(SyncTableType.VendorData);

                var syncProcessingResult_VendorData = await syncHelper.SyncMMVendorDataAsync(syncMode, globalFileConfigService);

                // A step counts as successful only if every cloud record to process was processed,
                // no exception was captured, and the local table holds at least one record; for
                // example 120 of 120 processed with 0 local records still counts as a failure.
                if (syncProcessingResult_VendorData.CloudRecordsToProcess == syncProcessingResult_VendorData.RecordsProcessed &&
                    syncProcessingResult_VendorData.Exception is null &&
                    syncProcessingResult_VendorData.LocalRecordTotalCount > 0)
                {
                    stats.ChangesApplied = true;

                    if (syncMode == SyncMode.Incremental)
                    {
                        // In incremental mode the last-sync date moves forward only when the local
                        // total has caught up with the cloud total; 500 cloud and 498 local leaves
                        // the date alone, so the next incremental run starts from the old point.
                        if (syncProcessingResult_VendorData.CloudRecordTotalCount <= syncProcessingResult_VendorData.LocalRecordTotalCount)
                        {
                            await SetLastSyncDateAsync(SyncTableType.VendorData);
                        }
                    }

                    stats.AddProcessingMessage($"{syncHelper.VendorName} Current Resuts: \n{syncProcessingResult_VendorData.ResultLog}");
                }
                else
                {
                    // The failure message names the primary vendor's short name, not
                    // syncHelper.VendorName used in the success message.
                    stats.AddProcessingMessage($"ERROR: No Records Processed for {applicationSettingsService.PrimaryVendorNameShort} Data");
                    if (syncProcessingResult_VendorData.Exception is not null)
                    {
                        stats.Exception = syncProcessingResult_VendorData.Exception;
                        stats.AddProcessingMessage($"Exception: {stats.Exception.Message}");
                    }
                }

                // SYNC VENDOR GTIN DATA
                syncMode = await GetSyncModeAsync(SyncTableType.VendorGTINData);

                // This step runs whatever the vendor-data step returned, using the mode looked up
                // for the GTIN table.
                var syncProcessingResult_VendorGTIN = await syncHelper.SyncVendorGTINDataAsync(syncMode, globalFileConfigService);

                // Same three-part success test as the vendor-data step, applied to the GTIN
                // result.
                if (syncProcessingResult_VendorGTIN.CloudRecordsToProcess == syncProcessingResult_VendorGTIN.RecordsProcessed &&
                    syncProcessingResult_VendorGTIN.Exception is null &&
                    syncProcessingResult_VendorGTIN.LocalRecordTotalCount > 0)
                {
                    stats.ChangesApplied = true;

                    if (syncMode == SyncMode.Incremental)
                    {
                        if (syncProcessingResult_VendorGTIN.CloudRecordTotalCount <= syncProcessingResult_VendorGTIN.LocalRecordTotalCount)
                        {
                            await SetLastSyncDateAsync(SyncTableType.VendorGTINData);
                        }
                    }

                    stats.AddProcessingMessage($"{syncHelper.VendorName} Current Resuts: \n{syncProcessingResult_VendorGTIN.ResultLog}");
                }
                else
                {
                    stats.AddProcessingMessage($"ERROR: No Records Processed for {applicationSettingsService.PrimaryVendorNameShort} Data");
                    if (syncProcessingResult_VendorGTIN.Exception is not null)
                    {
                        // If both steps fail with exceptions, this assignment replaces the
                        // vendor-data exception, so stats.Exception holds only the GTIN one.
                        stats.Exception = syncProcessingResult_VendorGTIN.Exception;
                        stats.AddProcessingMessage($"Exception: {stats.Exception.Message}");
                    }
                }

                // Reached whenever neither step threw out of the service calls, so processing
                // finishes with success even when one or both steps fell into their else branches.
                stats.FinishProcessing(true);
            }
            catch (Exception ex)
            {
                // Unlike the Sybefen path, no GeneralSyncError is added here; only the exception and
                // the log record the failure.
                stats.Exception = ex;
                stats.FinishProcessing(success: false);

                var methodName = MethodBase.GetCurrentMethod()?.Name ?? "UnknownMethod";
                var className = MethodBase.GetCurrentMethod()?.ReflectedType?.Name ?? "UnknownClass";
                var sourceStr = $"{className}.{methodName}";
                logger.LogError(ex, sourceStr);
            }

            return stats;
        }

        /// <summary>
        /// The primary vendor type always comes first. Extra types come from a pipe-separated
        /// setting, and entries that do not parse as VendorTypeEnum are skipped. If reading the
        /// setting throws, the list built so far is returned, which is at least the primary type.
        /// </summary>
        private async Task<List<VendorTypeEnum>> VendorTypesToSync()
        {
            var vendorList = new List<VendorTypeEnum>
            {
                applicationSettingsService.PrimaryVendorType
            };

            try
            {
                var value = await applicationSettingsService.GetValueAsync<string>(ApplicationSettingKey.UpdateOtherVendorTypes, string.Empty);

                if (!string.IsNullOrEmpty(value))
                {
                    // Each pipe-separated entry is parsed on its own; with three entries of which
                    // one does not parse, two types are added after the primary. Duplicates,
                    // including a repeat of the primary, are kept.
                    var splits = value.Split('|');
                    foreach (var split in splits)
                    {
                        if (Enum.TryParse<VendorTypeEnum>(split, out var vendorType))
                        {
                            vendorList.Add(vendorType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a settings failure never stops the caller from syncing
                // the primary vendor.
                logger.LogError(ex, ex.Message);
            }

            return vendorList;
        }

        /// <summary>
        /// Returns true when the SQL connection failed due to a network-level
        /// problem (server not found, timeout, connection error) rather than a
        /// credentials or SQL error.
        /// </summary>
        private static bool IsNetworkConnectionError(Exception ex)
        {
            // Only a SqlException at the top level is checked; any other exception type, including
            // a SqlException wrapped inside another exception, returns false.
            return ex is SqlException sql &&
                   sql.Number is (53 or 258 or -1);
        }

        /// <summary>
        /// As a virtual auto-property on a DevExpress POCO view model created through
        /// ViewModelSource, setting it raises change notification and calls
        /// OnIsTrainingModeChanged.
        /// </summary>
        public virtual bool IsTrainingMode
        {
            get;
            set;
        }

        /// <summary>
        /// Pushes the new mode to the training launcher, starts a content refresh when the mode
        /// turns on, and updates the window title. A failure in any of these is logged and does not
        /// undo the property change.
        /// </summary>
        protected void OnIsTrainingModeChanged()
        {
            try
            {
                // With no launcher registered, the launcher steps are skipped but the window title
                // is still updated.
                var launcher = DI.Get<ITrainingLauncher>();
                if (launcher is not null)
                {
                    launcher.IsTrainingMode = IsTrainingMode;

                    // Marketing revisions reach the machine without an app update:
                    // the launch-time pull covers users already in the mode, this
                    // covers the ones who just switched it on.
                    if (IsTrainingMode)
                    {
                        // The returned task is not awaited, so this handler returns before the
                        // sync ends; RefreshTrainingContentAsync catches and logs its own
                        // failures.
                        RefreshTrainingContentAsync(launcher);
                    }
                }

                // Show the mode in the window title rather than popping a modal.
                var baseTitle = WindowTitle?.Replace(TrainingTitleSuffix, string.Empty) ?? string.Empty;
                // The suffix is stripped before it is re-added, so repeated toggles never stack
                // it: a title ending in the suffix becomes the bare title when the mode is off,
                // and gains exactly one suffix when it is on.
                WindowTitle = IsTrainingMode ? baseTitle + TrainingTitleSuffix : baseTitle;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Training mode toggle failed");
            }
        }

        /// <summary>
        /// Pulls training content when the user toggles the mode on mid-session.
        /// Any failure here simply leaves the mode running on the catalog it
        /// already had.
        /// </summary>
        private async Task RefreshTrainingContentAsync(ITrainingLauncher launcher)
        {
            try
            {
                // With no sync service registered the method returns early and the launcher keeps
                // its current catalog.
                var syncService = DI.Get<ITrainingContentSyncService>();
                if (syncService is null)
                {
                    return;
                }
                await syncService.SyncAsync();
                // Reload on EVERY toggle, not only on changes: ReloadCatalog
                // re-reads the local cache (now current) at negligible cost.
                launcher.ReloadCatalog();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Training content refresh failed");
            }
        }

        /// <summary>
        /// Delayed launch-time pull of training content; it reloads the catalog only when the sync
        /// applied at least one mission while training mode is on. When the mode is off, the reload
        /// happens later through OnIsTrainingModeChanged.
        /// </summary>
        private async Task RefreshTrainingContentInBackgroundAsync()
        {
            try
            {
                // Yield once for launch time; this is not a user-visible operation.
                await Task.Delay(TimeSpan.FromSeconds(45));
                var syncService = DI.Get<ITrainingContentSyncService>();
                if (syncService is null)
                {
                    return;
                }

                var missionsApplied = await syncService.SyncAsync();
                // A sync that applied nothing, or one that ran while the mode was off, leaves the
                // catalog alone; for example 3 missions applied with the mode off triggers no
                // reload.
                if (missionsApplied > 0 && IsTrainingMode)
                {
                    var launcher = DI.Get<ITrainingLauncher>();
                    if (launcher is null)
                    {
                        return;
                    }

                    launcher.ReloadCatalog();
                }
            }
            catch (Exception ex)
            {
                // Logged only at debug level because this refresh runs in the background and its
                // failure has no visible effect.
                logger.LogDebug(ex, "Background training content refresh skipped");
            }
        }

        /// <summary>
        /// Exposed as a DevExpress command; when no launcher is registered the null-conditional
        /// call does nothing and no error is logged.
        /// </summary>
        [DevExpress.Mvvm.DataAnnotations.Command]
        public void ShowLessons()
        {
            try
            {
                DI.Get<ITrainingLauncher>()?.ShowLessons();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Lesson list failed to open");
            }
        }
        #endregion




        #region Auto-update lifecycle

        /// <summary>
        /// Classifies a failed apply. A deferral — the user never approved the
        /// change (UAC declined) or declined to stop the service — returns false
        /// before recording any failure, so a decline is visible in the log but
        /// invisible to the recovery engine.
        /// </summary>
        private bool HandleFailedApply(
            AlveTro.Services.AutoUpdate.IAutoUpdateService autoUpdateService,
            string? targetVersion, string reason)
        {
            // The unlock result from the service's most recent attempt decides the outcome, so
            // this must be called after the failed apply and before any further unlock attempt.
            var unlockResult = autoUpdateService.LastUnlockResult;

            if (unlockResult.IsDeferral)
            {
                logger.LogInformation(
                    "Update to {Target} deferred rather than failed — not counted against update health.",
                    targetVersion);
                return false;
            }

            logger.LogError("ApplyUpdatesAndRestart failed: {Error}", reason);
            // Only a non-deferral failure reaches here and adds to the consecutive-failure count
            // that drives the update-problem prompt.
            RecordUpdateFailure(targetVersion, reason);

            // A user-actionable lock leaves a marker naming the target version, in addition to the
            // recorded failure.
            if (unlockResult.IsUserActionable)
            {
                MarkUpdateBlockedByServiceLock(targetVersion);
            }

            return true;
        }

        /// <summary>
        /// Stores the target version under LastUpdateBlockedByServiceLock, or an empty string when
        /// no version is known; a settings failure is logged as a warning and not rethrown.
        /// </summary>
        private void MarkUpdateBlockedByServiceLock(string? targetVersion)
        {
            try
            {
                applicationSettingsService.SetValue(
                    ApplicationSettingKey.LastUpdateBlockedByServiceLock,
                    targetVersion ?? string.Empty);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not record that the background service is blocking the update");
            }
        }

        /// <summary>
        /// Writing an empty string resets the marker; failures are logged only at debug level.
        /// </summary>
        private void ClearUpdateBlockedByServiceLock()
        {
            try
            {
                applicationSettingsService.SetValue(
                    ApplicationSettingKey.LastUpdateBlockedByServiceLock, string.Empty);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not clear the background-service update block marker");
            }
        }

        /// <summary>
        /// RecordFailure stores the target and reason and returns the running failure count, which
        /// is logged; failures to write are swallowed.
        /// </summary>
        private void RecordUpdateFailure(string? targetVersion, string reason)
        {
            try
            {
                var failures = AlveTro.Services.AutoUpdate.UpdateHealthState.RecordFailure(applicationSettingsService, targetVersion, reason);
                logger.LogWarning("Update failure #{Count} recorded for target {Target}: {Reason}", failures, targetVersion, reason);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not record the update failure state");
            }
        }

        /// <summary>
        /// One-time reconcile of update-failure state written by an installed
        /// copy that predates machine-scoped storage.
        /// </summary>
        private void MigrateUpdateHealthState()
        {
            try
            {
                // A failed migration is logged and leaves the old state in place; nothing here
                // stops startup.
                AlveTro.Services.AutoUpdate.UpdateHealthState.MigrateLegacyStoreWideState(applicationSettingsService);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not migrate the update-health state to this machine");
            }
        }

        /// <summary>
        /// Drops recorded update failures once this machine is running the
        /// version they were counted against.
        /// </summary>
        private void ReconcileObsoleteUpdateFailures()
        {
            try
            {
                // The stored failure count and target version are compared with the running
                // version to decide whether the failures still apply.
                var failures = AlveTro.Services.AutoUpdate.UpdateHealthState.GetConsecutiveFailures(applicationSettingsService);
                var target = AlveTro.Services.AutoUpdate.UpdateHealthState.GetLastFailureTarget(applicationSettingsService);
                var running = AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer;

                // When the policy finds the stored failures still relevant, nothing is changed.
                if (!AlveTro.Services.AutoUpdate.UpdateHealthPolicy.IsFailureStateObsolete(failures, target, running))
                {
                    return;
                }

                logger.LogInformation(
                    "Clearing {Count} recorded update failure(s) for {Target} — this machine is now running that version, so it was installed by a path that does not write a sentinel.",
                    failures, target);
                // RecordUpdateSuccess also clears the service-lock marker and the deferral anchor,
                // not only the failure count.
                RecordUpdateSuccess();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not reconcile the update failure state");
            }
        }

        /// <summary>
        /// Clears the update failure state, the service-lock marker and the
        /// update deferral anchor.
        /// </summary>
        private void RecordUpdateSuccess()
        {
            try
            {
                // If clearing the failure state throws, the lock-marker and deferral-anchor steps
                // are skipped; ClearUpdateBlockedByServiceLock also catches its own exceptions.
                AlveTro.Services.AutoUpdate.UpdateHealthState.ClearFailureState(applicationSettingsService);
                ClearUpdateBlockedByServiceLock();
                ClearUpdateDeferralAnchor();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not clear the update failure state");
            }
        }

        #endregion

        #region What's-new + update-problem dialogs

        /// <summary>
        /// Shows the "What's New" dialog, then the one-time Background Service
        /// install offer.
        /// </summary>
        private async Task CheckAndShowWhatsNewThenOfferServiceInstallAsync()
        {
            // Awaiting each step in turn keeps the two dialogs from appearing at the same time;
            // ConfigureAwait(true) keeps the continuations on the captured context.
            await CheckAndShowWhatsNewAsync().ConfigureAwait(true);
            await CheckAndOfferServiceInstallAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// One-time offer to install the Background Service so updates can
        /// install overnight while AlveTro is closed. Decision logic
        /// lives in <see cref="Services.Background.ServiceInstallOfferService"/>
        /// (testable); this method only gathers inputs, asks, and records.
        /// </summary>
        private async Task CheckAndOfferServiceInstallAsync()
        {
            try
            {
                // With no offer service registered, nothing is asked or recorded.
                var offer = DI.Get<Services.Background.ServiceInstallOfferService>();
                if (offer is null)
                {
                    return;
                }

                // Skip in headless mode and during screenshot capture.
                var suppress = IsHeadless || Services.Screenshots.ScreenshotMode.IsActive;
                // Suppression and any outstanding update problem are handed to ShouldAskAsync,
                // which makes the decision; this method does not check them itself.
                if (!await offer.ShouldAskAsync(suppress, HasOutstandingUpdateProblem()).ConfigureAwait(true))
                {
                    return;
                }

                var vm = ViewModelSource.Create<ServiceInstallOfferViewModel>();
                await ShowModalAsync(
                    "AlveTro Updates",
                    () => DialogService_ServiceInstallOfferView.ShowDialog(null, "AlveTro Updates", "Dialog", vm))
                    .ConfigureAwait(true);

                // Declining records the question as asked, along with the user's don't-ask-again
                // choice, and installs nothing.
                if (!vm.Install)
                {
                    logger.LogInformation(
                        "Background Service install question: not now (don't ask again: {DontAsk})",
                        vm.DontAskAgain);
                    offer.RecordAsked(vm.DontAskAgain);
                    return;
                }

                var installed = await offer.InstallForSilentUpdatesAsync().ConfigureAwait(true);
                // A successful install records the question without don't-ask-again; a failed
                // install keeps the user's don't-ask-again choice.
                offer.RecordAsked(vm.DontAskAgain && !installed);

                if (installed)
                {
                    ShowNotification(
                        "Automatic Updates On",
                        "The AlveTro Background Service is installed.",
                        "Updates will install overnight while AlveTro is closed.");
                }
                else
                {
                    ShowNotification(
                        "Background Service Not Installed",
                        "Windows did not allow the install, so nothing was changed.",
                        "AlveTro will ask again after its next update.");
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Background Service install question failed");
            }
        }

        /// <summary>
        /// Shows the update-problem dialog when recorded update failures (or a
        /// long-pending update) call for it. A service-unblock offer takes
        /// precedence; headless mode shows only a balloon tip.
        /// </summary>
        private async Task CheckAndShowUpdateProblemAsync()
        {
            try
            {
                // Headless mode never shows a modal; it shows a notification only when
                // HasOutstandingUpdateProblem reports a problem, and skips the unblock offer.
                if (IsHeadless)
                {
                    if (HasOutstandingUpdateProblem())
                    {
                        ShowNotification(
                            "Update Problem",
                            "AlveTro could not install an update.",
                            "Open AlveTro to install it manually or contact support.");
                    }
                    return;
                }

                // A service-unblock offer takes priority; showing both would
                // stack two modals at once.
                if (await CheckAndOfferServiceUnblockAsync().ConfigureAwait(true))
                {
                    return;
                }

                // The failure count, the stored on-disk modify time of the update target, the last
                // prompt time and the snooze flag are all passed to ShouldPromptUser with the
                // current local time, which decides whether to prompt.
                var failures = AlveTro.Services.AutoUpdate.UpdateHealthState.GetConsecutiveFailures(applicationSettingsService);
                var time = applicationSettingsService
                    .GetValue<string>(ApplicationSettingKey.LatestUpdateTargetAppModifyOnDiskTime, string.Empty);
                var promptAt = AlveTro.Services.AutoUpdate.UpdateHealthState.GetProblemPromptLastUtc(applicationSettingsService);
                var snoozed = IsAutoUpdateSnoozed();

                if (!AlveTro.Services.AutoUpdate.UpdateHealthPolicy.ShouldPromptUser(failures, time, promptAt, snoozed, System.DateTime.Now))
                {
                    return;
                }

                var targetVersion = AlveTro.Services.AutoUpdate.UpdateHealthState.GetLastFailureTarget(applicationSettingsService);
                var reason =
                    AlveTro.Services.AutoUpdate.UpdateHealthState.GetLastFailureReason(applicationSettingsService);
                // When no failure target is stored, the target version from the stop-service
                // consent setting is used, which may also be empty.
                if (string.IsNullOrWhiteSpace(targetVersion))
                {
                    targetVersion = applicationSettingsService.GetValue<string>(
                        ApplicationSettingKey.UpdaterStopServiceConsentTargetVersion, string.Empty);
                }
                if (string.IsNullOrWhiteSpace(reason))
                {
                    // The default reason depends on whether failures were counted: one or more
                    // failures gives the not-finished text, zero gives the long-pending text.
                    reason = failures > 0
                        ? "The update did not finish installing."
                        : "A newer version has been available for several days but has not installed.";
                }

                await ShowUpdateProblemDialogAsync(targetVersion, reason, failures).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while checking update health");
            }
        }

        /// <summary>
        /// Shows the problem dialog at once for a given target and reason, without asking
        /// UpdateHealthPolicy; headless mode gets a notification instead.
        /// </summary>
        private async Task ShowUpdateProblemNowAsync(string? targetVersion, string reason)
        {
            try
            {
                if (IsHeadless)
                {
                    ShowNotification("Update Failed", "Failed to install AlveTro " + targetVersion + ".", reason);
                    return;
                }

                var failures = AlveTro.Services.AutoUpdate.UpdateHealthState.GetConsecutiveFailures(applicationSettingsService);
                await ShowUpdateProblemDialogAsync(targetVersion, reason, failures).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error showing the update-problem dialog");
            }
        }

        /// <summary>
        /// Fills the dialog's view model from its arguments, the running version and the log
        /// folder, and shows it modally. The prompt time is stamped after it closes, whatever the
        /// choice, and the chosen result is then carried out.
        /// </summary>
        private async Task ShowUpdateProblemDialogAsync(string? targetVersion, string reason, int failures)
        {
            logger.LogWarning(
                "Showing the update-problem dialog (failures={Failures}, target={Target}, running={Running})",
                failures, targetVersion, AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer);

            var vm = ViewModelSource.Create<UpdateProblemViewModel>();
            vm.RunningVersion = AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer;
            vm.TargetVersion = targetVersion;
            vm.ReasonText = reason;
            vm.FailureCount = failures;
            vm.LogFolderPath = SafeLogFolderPath();

            await ShowModalAsync(
                "AlveTro Update Problem",
                () => DialogService_UpdateProblemView.ShowDialog(null, "AlveTro Update Problem", "Dialog", vm))
                .ConfigureAwait(true);

            // Stamp the prompt time so the next launch's check doesn't re-show
            // the dialog inside the re-prompt interval — whatever the user chose.
            AlveTro.Services.AutoUpdate.UpdateHealthState.StampProblemPrompt(applicationSettingsService);

            // RepairInstall and ContactSupport start their own flows; any other result, including
            // a plain close, is logged as a deferral.
            switch (vm.Result)
            {
                case UpdateProblemResult.RepairInstall:
                    await RunRepairInstallAsync().ConfigureAwait(true);
                    break;
                case UpdateProblemResult.ContactSupport:
                    await ContactSupportAboutUpdateAsync(targetVersion, reason, failures).ConfigureAwait(true);
                    break;
                default:
                    logger.LogInformation("User deferred the update-problem dialog");
                    break;
            }
        }
        /// <summary>
        /// Uses the real dialog pipeline but a sample problem, so the app can be
        /// launched and captured (screenshots, UI checks) without waiting for a
        /// natural failure. Runs only in screenshot mode — never on a normal
        /// launch, which always runs the real recovery checks.
        /// </summary>
        public async Task PreviewUpdateProblemDialogAsync()
        {
            // Outside screenshot mode this returns before creating any view model, so nothing is
            // shown.
            if (!AlveTro.Services.Screenshots.ScreenshotMode.IsActive)
            {
                return;
            }

            var vm = ViewModelSource.Create<UpdateProblemViewModel>();
            vm.RunningVersion = AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer;
            vm.TargetVersion = SampleNextVersion(vm.RunningVersion);
            vm.ReasonText = "The download did not finish.";
            vm.FailureCount = 2;
            vm.LogFolderPath = SafeLogFolderPath();

            await ShowModalAsync(
                "AlveTro Update Problem (preview)",
                () => DialogService_UpdateProblemView.ShowDialog(null, "AlveTro Update Problem", "Dialog", vm))
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Screenshot-mode-only preview of the stop-service dialog with a sample target version;
        /// like the problem preview, it records nothing.
        /// </summary>
        public async Task PreviewStopServiceForUpdateDialogAsync()
        {
            if (!AlveTro.Services.Screenshots.ScreenshotMode.IsActive)
            {
                return;
            }

            var vm = ViewModelSource.Create<StopServiceForUpdateViewModel>();
            vm.RunningVersion = AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer;
            vm.TargetVersion = SampleNextVersion(vm.RunningVersion);

            await ShowModalAsync(
                "AlveTro Update (preview)",
                () => DialogService_StopServiceForUpdateView.ShowDialog(null, "AlveTro Update", "Dialog", vm))
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Bumps the trailing .revision so a previewed release reads as a real,
        /// plausible "next version" (X.Y.Z.W -> X.Y.Z.W+1).
        /// </summary>
        private static string SampleNextVersion(string running)
        {
            var lastDot = running.LastIndexOf('.');
            if (lastDot <= 0 || !int.TryParse(running[(lastDot + 1)..], out var revision))
            {
                return running;
            }

            return $"{running[..lastDot]}.{revision + 1}";
        }

        /// <summary>
        /// Chooses between the stop-service consent dialog and the generic update-problem path for
        /// a blocked update. The consent dialog is used only when a window can be shown and the
        /// last unlock result is user-actionable.
        /// </summary>
        private async Task ShowUpdateBlockedNowAsync(string? targetVersion, string reason)
        {
            var autoUpdateService = DI.Get<Services.AutoUpdate.IAutoUpdateService>();
            // When the user can act on the service lock, offer that instead of
            // the generic failure modal.
            var unblockConsentRequired = !IsHeadless &&
                                         autoUpdateService.LastUnlockResult.IsUserActionable;
            if (unblockConsentRequired)
            {
                await ShowStopServiceForUpdateDialogAsync(targetVersion, true).ConfigureAwait(true);
                return;
            }

            // Headless runs, and locks the user cannot act on, end here, where
            // ShowUpdateProblemNowAsync picks a notification or the problem dialog.
            await ShowUpdateProblemNowAsync(targetVersion, reason).ConfigureAwait(true);
        }

        #endregion
    }
}
