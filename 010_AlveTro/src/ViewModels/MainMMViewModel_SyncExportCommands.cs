/*
 * Runs one vendor data sync from the cloud into the active local database, either for every vendor
 * or, when onlyVendor is given, for just that vendor. It builds one request per source (the
 * primary vendor's zones or RSC numbers, plus any additional catalogs from the catalog plan),
 * wraps them in a single multi-vendor request, and runs it over direct SQL or through an HTTPS
 * proxy. The proxy is used when the direct connection test fails or when the direct run hits a
 * network error. For Sybefen/Zepf it then syncs zone records for zones that turn up after the bulk
 * run. When data merged, it cleans zone data, rebuilds derived data, records success and queues a
 * tab reset and reload; otherwise it reports why the sync failed, and with no requests and no
 * vendor filter it falls back to the legacy sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using AlveTro.CloudSync.Services;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Sync;
using AlveTro.Startup.Services;
using AlveTro.ViewModels.Sync;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
namespace AlveTro.ViewModels;

public partial class MainMMViewModel
{
    #region Internal Methods

    #region Sync Export Commands

    /// <summary>
    /// Exposed as an asynchronous command; onlyVendor null means a full run, and a value narrows
    /// both the primary-vendor requests and the additional catalogs to that vendor.
    /// </summary>
    [AsyncCommand]
    private async Task SyncVendorDataModernAsync(VendorTypeEnum? onlyVendor = null)
    {
        try
        {
            // Returning here still runs the finally block, so the splash-close call and the
            // log-type reset happen even though no splash was shown.
            if (!DoButtonsWork)
            {
                return;
            }

            #region Modern Sync - CloudSync Services

            // Selections are cleared before the splash opens, so nothing selected is carried into
            // data that the sync may replace.
            ResetAllSelectionControls();

            // Create and show splash screen
            ShowSplashScreen();
            EnableSplashScreenCancel("vendor data sync", true);
            SetSplashScreenState("Starting Modern Vendor Data Sync");

            // Vendors to sync for this run, combined so every vendor's requests flow through one multi-vendor sync.
            IVendorSyncRequest[] requests = [];
            // Holds the zones that went into the bulk Sybefen request, extras included; the
            // supplemental step later subtracts these to find zones it has not synced yet.
            List<int> sybefenSyncedZones = [];
            // The catalog plan is read once, up front. Its extra zones feed the Sybefen request and
            // its additional catalogs become requests of their own.
            var catalogPlan = applicationSettingsService.GetVendorCatalogSyncPlan(applicationSettingsService.PrimaryVendorType);
            // null = sync every vendor; a value limits this run to that one vendor.
            var syncEveryVendor = !onlyVendor.HasValue || applicationSettingsService.PrimaryVendorType == onlyVendor.Value;

            // Sybefen/Zepf: sync the zones and stores returned for the primary vendor.
            if (syncEveryVendor && (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen
                || applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Zepf))
            {
                // The splash callbacks are passed in so the zone lookup can report its own
                // progress on the same splash.
                var (zones, storeNumbers) = await vendorSyncService.SyncSybefenGetZones(
                    ShowSplashScreen,
                    SetSplashScreenState,
                    SetSplashScreenProgress);

                // Merge vendor-specific extra zones (Zepf etc.) into the primary Sybefen sync
                if (catalogPlan.ExtraPrimaryZones.Count > 0)
                {
                    // Keeps only the extras that are not already returned, so no zone is requested
                    // twice; for example, zones [1, 2] and extras [2, 5] give additionalZones [5]
                    // and zones becomes [1, 2, 5]. Repeats inside ExtraPrimaryZones itself are not
                    // removed.
                    var additionalZones = catalogPlan.ExtraPrimaryZones.Where(zone => !zones.Contains(zone)).ToList();
                    // Only the newly added zones are logged, so this shows empty brackets when
                    // every extra was already present.
                    logger.LogInformation("Additional vendor catalog zone(s) added to the Sybefen sync: [{Zones}]",
                        string.Join(", ", additionalZones));
                    zones = [.. zones, .. additionalZones];
                }

                // Assigned after the merge so that the later Except also drops the extra zones.
                sybefenSyncedZones = zones;
                // Sybefen and Zepf both go through this request type, with a batch size of 20000
                // against 10000 for the RSC-based vendors.
                var sybefenRequest = new VelleRexSyncRequest
                {
                    StoreNumbers = [.. storeNumbers],
                    Zones = [.. zones],
                    BatchSize = 20000,
                };
                // Each append builds a new array, so requests stay in this order: the
                // primary-vendor request, then additional catalogs. Because the primary type is a
                // single value, at most one of the three primary blocks adds a request.
                requests = [.. requests, sybefenRequest];
            }

            // DRAVEZA/RSC sync
            if (syncEveryVendor && applicationSettingsService.PrimaryVendorType == VendorTypeEnum.TorlaTec)
            {
                // Both the raw RSC setting and the resolved list are logged so a mismatch between
                // them can be spotted from the log.
                var rscNums = await GetRSCListAsync();
                logger.LogInformation(
                    "DRAVEZA sync — raw RSC setting: '{RawRSC}', resolved RSCNums: [{RSCs}], VendorId: {VendorId}",
                    applicationSettingsService.RSC,
                    string.Join(", ", rscNums),
                    applicationSettingsService.PrimaryVendorId);
                var dravezaRequest = new TorlaTecSyncRequest { RSCNums = [.. rscNums], BatchSize = 10000 };
                // VendorId travels in the untyped Parameters dictionary, not in a typed property
                // of the request.
                dravezaRequest.Parameters["VendorId"] = applicationSettingsService.PrimaryVendorId;
                requests = [.. requests, dravezaRequest];
            }

            // ObriTo sync – same pattern; pass VendorId and the GTIN vendor ids
            if (syncEveryVendor && applicationSettingsService.PrimaryVendorType == VendorTypeEnum.ObriTo)
            {
                var rscNums = await GetRSCListAsync();
                logger.LogInformation(
                    "ObriTo sync — raw RSC setting: '{RawRSC}', resolved RSCNums: [{RSCs}], VendorId: {VendorId}",
                    applicationSettingsService.RSC,
                    string.Join(", ", rscNums),
                    applicationSettingsService.PrimaryVendorId);
                var tvRequest = new ObriToSyncRequest { RSCNums = [.. rscNums], BatchSize = 10000 };
                tvRequest.Parameters["VendorId"] = applicationSettingsService.PrimaryVendorId;
                // The set of GTIN vendor ids depends on whether the ObriTo transition flag is set.
                tvRequest.Parameters["VendorIds"] = ObriToGtinVendors.For(applicationSettingsService.IsObriToTransitioned());
                requests = [.. requests, tvRequest];
            }

            // Additional Special Catalogs — each flows through the same multi-vendor sync as its own request.
            foreach (var catalog in catalogPlan.AdditionalCatalogs)
            {
                // With no filter every catalog is added; when onlyVendor names the primary vendor,
                // its primary request is still built but catalogs for other vendors are skipped.
                if (onlyVendor.HasValue && catalog.Vendor != onlyVendor.Value) continue;

                logger.LogInformation(
                    "Additional vendor catalog: {Vendor} (priority {Priority}), zones [{Zones}], RSCs [{Rscs}], tables [{Tables}]",
                    catalog.Vendor, catalog.Priority, string.Join(", ", catalog.Zones),
                    string.Join(", ", catalog.Rscs), string.Join(", ", catalog.Tables));
                requests = [.. requests, AdditionalCatalogSyncRequestFactory.Create(catalog)];
            }

            // An empty request list falls through to either a warning (one-vendor run) or the
            // legacy sync (full run).
            if (requests.Length > 0)
            {
                var multiRequest = new MultiVendorSyncRequest { VendorRequests = requests };

                // The cloud connection string comes from the API.
                var cloudConnString = await cloudConnectionService.GetConnectionStringAsync();

                // A null or empty connection string stops the run; the return still goes through
                // finally, which closes the splash.
                if (string.IsNullOrEmpty(cloudConnString))
                {
                    logger.LogError("Modern cloud sync aborted: cloud connection string is empty. API may be unreachable.");
                    SetSplashScreenState("Sync failed: could not connect to the cloud. Check your internet connection and try again.");
                    return;
                }

                // Stays null for the direct SQL path; whatever value it ends up with is passed to
                // every later sync call, including the supplemental one.
                ICloudSyncProxy? cloudSyncProxy = null; // non-null = using proxy path

                SetSplashScreenState("Checking cloud connectivity...");

                // The connectivity probe runs once, before any data moves, so a blocked port
                // switches to the proxy without a failed sync first.
                var directConnected = await cloudConnectionService.TestDirectConnectionAsync(cloudConnString);

                if (!directConnected)
                {
                    // Firewall blocks port 1433 — fall back to HTTPS API proxy
                    logger.LogInformation("Direct SQL unavailable — falling back to HTTPS API proxy for cloud sync");
                    SetSplashScreenState("Firewall detected — syncing via secure API...");
                    // The proxy is resolved from the service provider only when it is needed.
                    cloudSyncProxy = serviceProvider.GetRequiredService<ICloudSyncProxy>();
                }
                else
                {
                    logger.LogInformation("Direct SQL available — using direct cloud connection");
                }

                var fullSyncResult = await multiTableSyncService.SyncMultipleVendorsAsync(
                    cloudConnString,
                    connectionStringProvider.ActiveConnectionString,
                    multiRequest,
                    SetSplashScreenState,
                    p => SetSplashScreenProgress(p, 1),
                    cloudSyncProxy: cloudSyncProxy);

                // If direct SQL was attempted but we hit a connection failure during the sync,
                // retry everything via HTTPS proxy.
                if (cloudSyncProxy is null &&
                    fullSyncResult.VendorResults.Values.SelectMany(r => r)
                        .Any(r => !r.Success && IsNetworkConnectionError(r.Error)))
                {
                    // Reached only when the first run was direct and at least one table failed
                    // with a network connection error; the whole multi-vendor request is run
                    // again, not just the failed tables.
                    logger.LogInformation("Direct SQL failed with network connection error — retrying full sync via HTTPS API proxy");
                    SetSplashScreenState("Firewall detected — retrying sync via secure API...");
                    cloudSyncProxy = serviceProvider.GetRequiredService<ICloudSyncProxy>();

                    // The first run's result, including its record counts, is replaced; the proxy
                    // set above also applies to the supplemental sync.
                    fullSyncResult = await multiTableSyncService.SyncMultipleVendorsAsync(
                        cloudConnString,
                        connectionStringProvider.ActiveConnectionString,
                        multiRequest,
                        SetSplashScreenState,
                        p => SetSplashScreenProgress(p, 1),
                        cloudSyncProxy: cloudSyncProxy);
                }
                else if (cloudSyncProxy is null && fullSyncResult.FailedTableCount > 0)
                {
                    // Failures that are not network errors are only logged here, and they are not
                    // retried over the proxy.
                    logger.LogInformation(
                        "Sync completed with {FailedCount}/{TotalCount} table failures — errors are not network connection errors, no proxy retry",
                        fullSyncResult.FailedTableCount, fullSyncResult.TotalTableCount);
                }

                // Records only the bulk run's count; supplemental zone records are not included in
                // this value.
                LastRunRecordsRead = fullSyncResult.TotalRecordsSynced;

                // Sybefen only: after the bulk sync, sync the store-specific data of any zones that were not part of it.
                var supplementalRecordsSynced = 0;
                if (syncEveryVendor && applicationSettingsService.PrimaryVendorType is VendorTypeEnum.Sybefen or VendorTypeEnum.Zepf)
                {
                    // The zone list is fetched a second time, after the bulk sync, to catch zones
                    // that appeared since the first lookup.
                    var (allSybefenZones, _) = await vendorSyncService.SyncSybefenGetZones(
                        ShowSplashScreen,
                        SetSplashScreenState,
                        SetSplashScreenProgress);
                    // Except also removes the extra zones merged in earlier, because they are in
                    // sybefenSyncedZones.
                    var newSybefenZones = allSybefenZones.Except(sybefenSyncedZones).ToList();

                    // For example, synced zones [1, 2, 5] and a fresh list [1, 2, 3] give
                    // newSybefenZones [3]; Except also removes repeats.
                    if (newSybefenZones.Count > 0)
                    {
                        logger.LogInformation(
                            "Supplemental zone sync: {Count} new zone(s) discovered after initial sync: [{Zones}]",
                            newSybefenZones.Count, string.Join(", ", allSybefenZones));

                        // Limited to the zone-records table and carries no store numbers, so only
                        // zone data is pulled for the new zones.
                        var supplementalRequest = new VelleRexSyncRequest
                        {
                            TablesToSync = [SyncableTable.SybefenZoneRecords],
                            Zones = [.. newSybefenZones],
                            BatchSize = 20000,
                        };

                        var supplementalMultiRequest = new MultiVendorSyncRequest
                        {
                            VendorRequests = [supplementalRequest],
                        };

                        SetSplashScreenState("Syncing store-specific zone pricing...");

                        // This run has no network-error retry, and its failures are not added to
                        // failedTableResults nor weighed in the success decision below.
                        var supplementalResult = await multiTableSyncService.SyncMultipleVendorsAsync(
                            cloudConnString,
                            connectionStringProvider.ActiveConnectionString,
                            supplementalMultiRequest,
                            SetSplashScreenState,
                            p => SetSplashScreenProgress(p, 1),
                            cloudSyncProxy: cloudSyncProxy);

                        supplementalRecordsSynced = supplementalResult.TotalRecordsSynced;
                        logger.LogInformation("Supplemental zone sync complete: {Records} additional records", supplementalRecordsSynced);
                    }
                }

                // Supplemental records count as merged data; a bulk count of 0 with 40
                // supplemental records still makes this true.
                var anyDataMerged = fullSyncResult.TotalRecordsSynced + supplementalRecordsSynced > 0;
                // Built from the final bulk result, after any proxy retry, so failures from a
                // discarded direct run are not shown.
                var failedTableResults = fullSyncResult.VendorResults.Values.SelectMany(r => r).Where(r => !r.Success).ToList();
                // A one-vendor run never records a succeeded sync, whatever the table counts are.
                var shouldRecordSyncSucceeded = !onlyVendor.HasValue
                    && VendorSyncOutcomePlanner.ShouldRecordSyncSucceeded(
                        fullSyncResult.TotalTableCount,
                        fullSyncResult.SuccessfulTableCount,
                        anyDataMerged);

                // Data merged, but the result could not be recorded on the local database for some tables.
                if (fullSyncResult.UnrecordedTables.Count > 0)
                {
                    // The "dbo." schema prefix is removed only for display in the log and the
                    // notification.
                    var failedTableNames = string.Join(", ",
                        fullSyncResult.UnrecordedTables.Select(t => t.Replace("dbo.", string.Empty)));
                    logger.LogError(
                        "Cloud sync merged data for {Count} table(s) but could not record the result on the local database: {Tables}. The data is up to date; the Data Aging history will not show it.",
                        fullSyncResult.UnrecordedTables.Count, failedTableNames);
                    ShowNotification(
                        "Vendor Data Synced, But Not Recorded",
                        $"{fullSyncResult.UnrecordedTables.Count} table(s) synced but could not be recorded: {failedTableNames}.",
                        "Your data is up to date. The sync history will look out of date until this clears.");
                }

                // Three outcomes: data merged (process and rebuild), nothing merged but counted as
                // success, or failure reporting.
                if (anyDataMerged)
                {
                    // Show any per-table failures while still completing the pipeline for the
                    // tables that DID succeed.
                    if (failedTableResults.Count > 0)
                    {
                        // Partial failures are reported, but processing continues below for the
                        // tables that succeeded.
                        var failedTableNames = string.Join(", ",
                            failedTableResults.Select(r => r.TableName.Replace("dbo.", string.Empty)));
                        logger.LogError(
                            "Cloud sync completed with {Failed} of {Total} tables failed: {Tables}. The tables that succeeded were processed normally.",
                            fullSyncResult.FailedTableCount,
                            fullSyncResult.TotalTableCount,
                            failedTableNames);
                        ShowNotification(
                            "Some Vendor Data Did Not Sync",
                            $"{fullSyncResult.FailedTableCount} of {fullSyncResult.TotalTableCount} tables failed: {failedTableNames}.",
                            "The rest synced normally. See the application log for details.");
                    }

                    // Strip leading zeros from the Sybefen zone data before any post-sync processing.
                    SetSplashScreenState("Cleaning up zone data...");
                    // Runs before the Sybefen and DRAVEZA builders, which read the cleaned zone data.
                    await StripLeadingZerosFromSybefenZoneDataAsync();

                    // Build the Sybefen current data from the catalog and zone data for Sybefen or Zepf vendors
                    if (applicationSettingsService.PrimaryVendorType is VendorTypeEnum.Sybefen or VendorTypeEnum.Zepf)
                    {
                        // Depends on the primary vendor type, not on onlyVendor, so it also runs
                        // on a one-vendor run whose data merged.
                        await sybefenCurrentBuilder.BuildSybefenCurrentFromCatalogAndZoneAsync(
                            connectionStringProvider.ActiveConnectionString,
                            SetSplashScreenState);
                    }

                    // Build the vendor data view for vendors that use the DRAVEZA catalog.
                    if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                    {
                        // Runs for any primary vendor type whose UsesDravezaCatalog check is true,
                        // after the zone cleanup above.
                        await mmVendorDataBuilder.BuildMMVendorDataViewAsync(
                            connectionStringProvider.ActiveConnectionString,
                            SetSplashScreenState,
                            applicationSettingsService.GetMMVendorDataViewOptions());
                    }

                    // Success is recorded only after the rebuilds; if a builder throws, control
                    // goes to the catch and nothing is recorded.
                    if (shouldRecordSyncSucceeded)
                    {
                        await RecordVendorSyncSucceededAsync();
                    }

                    // Reset and reload tab data so tabs pick up the refreshed data on their next load.
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(
                        PostUpdateProcessingStepType.ControlResetData,
                        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    // Queued after ControlResetData, so tabs are reset before they load again.
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(
                        PostUpdateProcessingStepType.ControlLoadData,
                        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                }
                else if (shouldRecordSyncSucceeded)
                {
                    // Nothing merged, yet the planner judged the run a success, so it is recorded
                    // and no rebuild is queued.
                    await RecordVendorSyncSucceededAsync();
                    ShowNotification("No Changes Found", "Because there were no changes,", "Data does not need to be rebuilt.");
                }
                else
                {
                    // Distinguish API reachability failures from database server connectivity failures.
                    bool apiReachabilityFailure = failedTableResults.Any(r => r.IsConnectivityFailure);
                    // Checked separately from API reachability; the message below gives the API
                    // case priority when both are true.
                    bool databaseServerFailure = failedTableResults
                        .Any(r => IsNetworkConnectionError(r.Error));

                    // Takes the first failed table whose error names a missing framework assembly;
                    // null when none does.
                    string? missingAssemblyName = failedTableResults
                        .Select(r => RowVersionTableSync.FindMissingFrameworkAssembly(r.Error))
                        .FirstOrDefault(name => name is not null);

                    if (missingAssemblyName is not null)
                    {
                        // Hand a missing framework assembly to the repair service instead of showing a
                        // connection error, when the repair service is available.
                        var repairService = Extensions.DI.Get<IRuntimeRepairService>();
                        // Without a repair service the run falls through to the ordinary failure
                        // message.
                        if (repairService is not null)
                        {
                            repairService.ReportMissingAssembly(missingAssemblyName);
                            // The splash is closed before the repair dialog opens so the two do
                            // not overlap.
                            await EnsureSplashClosedAsync("SyncVendorDataModernAsync").ConfigureAwait(true);
                            await repairService.ShowRepairDialogAsync();
                            RefreshRuntimeHealthIndicator();
                            // The return skips the failure message; finally still runs and calls
                            // the splash close again.
                            return;
                        }
                    }

                    // Picks one message in priority order: API unreachable, then database server
                    // unreachable, then a general count of failed tables.
                    string failMessage = apiReachabilityFailure
                        ? "Could not reach the AlveTro cloud service. Check the internet connection and try the sync again."
                        : databaseServerFailure
                            ? "Could not connect to the cloud database server. Verify that outbound TCP port 1433 " +
                              "is allowed on your network and firewall.\n\n" +
                              $"Failed tables: {fullSyncResult.FailedTableCount}/{fullSyncResult.TotalTableCount}"
                            : $"Cloud sync completed with errors — {fullSyncResult.FailedTableCount} of " +
                              $"{fullSyncResult.TotalTableCount} tables failed.\n\n" +
                              "See the application log for details.";

                    await ShowMessageAsync(failMessage, "Cloud Sync Failed");
                }
            }
            else if (onlyVendor.HasValue)
            {
                // One-vendor request for a vendor that has nothing to sync.
                logger.LogWarning(
                    "One-vendor sync requested for {Vendor}, which has nothing to sync",
                    onlyVendor);
            }
            else
            {
                // Only reached on a full run that produced no requests.
                await SyncVendorDataLegacyAsync();
            }
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, including the builders and the record call, ends
            // up here and is shown to the user with its message.
            logger.LogError(ex, "Modern vendor sync failed");
            await ShowMessageAsync($"Modern sync failed: {ex.Message}", "Sync Error");
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the splash log type never
            // stays set after a run.
            LogSplashScreenToLogType = LogFileType.None;
            await EnsureSplashClosedAsync("SyncVendorDataModernAsync").ConfigureAwait(true);
        }

        #endregion
    }

    #endregion
    #endregion
}
