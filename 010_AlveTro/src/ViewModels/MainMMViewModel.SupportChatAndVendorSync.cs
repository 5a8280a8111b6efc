/*
 * Restores the user's pricing strategy after comparison runs, drives the support chat panel, and
 * runs vendor data sync with follow-up cleanup of store main tables. A sync starts at
 * SyncVendorData and goes through SyncVendorDataForAsync, which picks the modern or legacy path
 * from a setting and then refreshes the data-aging indicator. On the legacy path,
 * SyncVendorDataLegacyAsync shows the splash screen and calls LegacySyncVendorDataAsync, which
 * opens the cloud connection and syncs each enabled vendor type. It then reports the result,
 * stores a completion fingerprint on full success, and queues post-update steps. The rebuild and
 * reconcile wrappers delegate to mainTableRebuildService and pass the splash screen callbacks for
 * state and progress. Splash screen state, the application settings and the strategy-run fields
 * are shared across these methods.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services.Sync;
using AlveTro.Services;
using AlveTro.ViewModels.SupportChat;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, AlveTro.Services.IWhatsNewUi
    {
        /// <summary>
        /// Puts the pre-comparison strategy back as active and lets the user choose how to handle
        /// the Future Prices left by the last comparison run: reapply the original strategy, clear
        /// the prices, or leave them.
        /// </summary>
        async Task RestoreOriginalStrategyAfterComparisonAsync(string originalActive, string lastRun)
        {
            // Nothing needs restoring when either name is missing or the last run already used the
            // original strategy. For example, originalActive "Base" and lastRun "base" compare
            // equal ignoring case, so the method returns.
            if (string.IsNullOrEmpty(originalActive) || string.IsNullOrEmpty(lastRun) ||
                string.Equals(lastRun, originalActive, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // The comparison's last run left a non-original strategy's Future Prices in BinaryDataPricingEngine.
                // Give the user a choice instead of silently recomputing — recomputing can take a while.
                ShowSplashScreenImmediate($"Restoring active strategy: {originalActive}");
                // The active strategy is reset before the prompt, so it is the original whatever
                // the user answers; only the Future Prices depend on the choice.
                await pricingStrategyService.SetActiveStrategyAsync(originalActive);
                HideSplashScreen();

                var choice = DevExpress.Mvvm.MessageBoxServiceExtensions.ShowMessage(MessageBoxService,
                    $"Your active strategy is back to \"{originalActive}\", but the comparison runs " +
                    "changed the Future Prices in your data.\n\n" +
                    "Yes — reapply \"" + originalActive + "\" now (runs the strategy again; this can take a while)\n" +
                    "No — clear all Future Prices instead\n" +
                    "Cancel — leave the Future Prices as they are",
                    "Restore Future Prices", DevExpress.Mvvm.MessageButton.YesNoCancel);

                if (choice == DevExpress.Mvvm.MessageResult.Yes)
                {
                    ShowSplashScreenImmediate($"Reapplying strategy: {originalActive}");
                    // Both fields are set just before ExecuteStrategy so they apply to this
                    // reapply run, tagging it as coming from the comparison.
                    nextStrategyTriggerSource = "Compare";
                    suppressRunCompletionUi = true;
                    await ExecuteStrategy();
                    // A null lastExecutionSummary counts as a failed run, so the snapshot is
                    // captured only after a run that reports success.
                    if (lastExecutionSummary?.WasSuccessful ?? false)
                    {
                        await CaptureStrategyComparisonSnapshotAsync(originalActive, lastExecutionSummary);
                    }
                }
                else if (choice == DevExpress.Mvvm.MessageResult.No)
                {
                    ShowSplashScreenImmediate("Clearing Future Prices…");
                    // Cancel reaches neither branch and leaves the Future Prices untouched.
                    await ResetFuturePriceToZeroAsync(true);
                    HideSplashScreen();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including in SetActiveStrategyAsync, is logged as a warning and
                // swallowed, so the caller carries on.
                logger.LogWarning(ex, "Restoring the original strategy after comparison runs failed (non-fatal).");
            }
        }

        /// <summary>
        /// Created on the first successful open and kept afterwards, so later opens reuse the same
        /// panel instance.
        /// </summary>
        public virtual SupportChatPanelViewModel SupportChat { get; set; }

        public virtual bool IsSupportChatOpen { get; set; }

        public bool IsSupportChatAvailable
        {
            // Availability comes from the SupportChatEnabled setting, which defaults to false; a
            // missing settings service also gives false.
            get { return applicationSettingsService?.GetValue<bool>(ApplicationSettingKey.SupportChatEnabled, false) ?? false; }
        }

        [Command]
        public void OpenSupportChat()
        {
            // When chat is disabled, an open request leaves both the panel instance and the open
            // flag unchanged.
            if (!IsSupportChatAvailable)
            {
                return;
            }

            try
            {
                if (SupportChat == null)
                {
                    var chat = AlveTro.Extensions.DI.Get<SupportChatPanelViewModel>();
                    // Issue drafts from the chat panel are routed to SubmitIssueAsync with their
                    // title and description.
                    chat.OpenIssueDraftHandler = (title, description) => SubmitIssueAsync(title, description);
                    SupportChat = chat;
                }

                IsSupportChatOpen = true;
            }
            catch (Exception ex)
            {
                // IsSupportChatOpen is set only after the panel exists, so a failed creation
                // leaves the chat closed.
                logger.LogError(ex, "Could not open Chat with Support");
            }
        }

        [Command]
        public void ToggleSupportChat()
        {
            // Closing skips the availability check, while opening goes through OpenSupportChat and
            // so respects the SupportChatEnabled setting.
            if (IsSupportChatOpen)
            {
                IsSupportChatOpen = false;
                return;
            }

            OpenSupportChat();
        }

        [Command]
        public void CloseSupportChat()
        {
            // Only the open flag is cleared; the SupportChat instance is kept for the next open.
            IsSupportChatOpen = false;
        }

        /// <summary>
        /// Invokes the vendor data sync for all vendors.
        /// </summary>
        public Task SyncVendorData()
        {
            // Passing null applies no vendor filter.
            return SyncVendorDataForAsync(null);
        }

        /// <summary>
        /// onlyVendor reaches only the modern path; the legacy path takes no vendor argument and
        /// syncs every enabled vendor type.
        /// </summary>
        async Task SyncVendorDataForAsync(VendorTypeEnum? onlyVendor)
        {
            // The modern service is the default, but the legacy path runs whenever
            // multiTableSyncService is null, even if the setting asks for modern.
            var useModernSync = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.UseModernSyncService, true);
            if (useModernSync && multiTableSyncService != null)
            {
                logger.LogInformation("Using MODERN sync service");
                await SyncVendorDataModernAsync(onlyVendor);
            }
            else
            {
                logger.LogInformation("Using LEGACY sync service only");
                await SyncVendorDataLegacyAsync();
            }

            // Repaint the sidebar Data Aging lamps as soon as the sync finishes.
            await RefreshDataAgingIndicatorAsync();
        }

        Task<List<string>> GetRSCListAsync()
        {
            return mainTableRebuildService.GetRSCListAsync();
        }

        /// <summary>
        /// Records that a vendor data sync has completed, along with a fingerprint of the
        /// vendor tables the store syncs. Best-effort: a failure to read or store the
        /// fingerprint is logged and never fails the sync.
        /// </summary>
        async Task RecordVendorSyncSucceededAsync()
        {
            // The completion date is written before the fingerprint is attempted, so it is
            // recorded even if the fingerprint cannot be read. DateTime.Now.ToString uses the
            // current culture's format.
            applicationSettingsService.SetValue(ApplicationSettingKey.LastVendorDataSyncDate, DateTime.Now.ToString());

            // Stamp a fingerprint of the synced vendor tables; on failure the previous
            // fingerprint stays in place.
            try
            {
                var engineConn = connectionStringProvider.ActiveConnectionString;
                // With no active engine connection, the method returns early: the date is kept and
                // the previous fingerprint stays.
                if (string.IsNullOrEmpty(engineConn))
                    return;

                var vendor = applicationSettingsService.PrimaryVendorType;
                // The table set depends on the primary vendor and that vendor's catalog sync plan.
                var tables = AlveTro.Common.Services.Sync.VendorSyncTables.ForStore(
                    vendor,
                    applicationSettingsService.GetVendorCatalogSyncPlan(vendor));
                var fingerprint = await AlveTro.Common.Services.Sync.VendorSyncFingerprint
                    .ReadAsync(engineConn, tables);

                applicationSettingsService.SetValue(
                    ApplicationSettingKey.VendorDataSyncCompletedFingerprint,
                    fingerprint);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex,
                    "Could not record the vendor data fingerprint after a successful sync");
            }
        }

        Task RebuildMainTablesFromIxvaTecAsync()
        {
            // Each rebuild wrapper forwards SetSplashScreenState and SetSplashScreenProgress so
            // the service can report status and percent progress on the splash screen.
            return mainTableRebuildService.RebuildMainTablesFromIxvaTecAsync(SetSplashScreenState, (p, m) => SetSplashScreenProgress(p, m));
        }

        Task RebuildMainTablesFromTransactAsync()
        {
            return mainTableRebuildService.RebuildMainTablesFromTransactAsync(SetSplashScreenState, (p, m) => SetSplashScreenProgress(p, m));
        }

        Task RebuildMainTablesFromEpicorDRAVEZAAsync()
        {
            return mainTableRebuildService.RebuildMainTablesFromEpicorDRAVEZAAsync(SetSplashScreenState, (p, m) => SetSplashScreenProgress(p, m));
        }

        async Task RebuildSybefenMainTablesFromPosTableAsync(string posTableName, List<string> vendorStoreNumbers = null)
        {
            // The core rebuild is awaited before any post-update step is queued, so the steps act
            // on the rebuilt tables.
            await mainTableRebuildService.RebuildSybefenMainTablesFromPosTableCoreAsync(posTableName, vendorStoreNumbers, SetSplashScreenState, (p, m) => SetSplashScreenProgress(p, m));

            // These steps are queued in this order after the SYBEFEN rebuild: empty tables are removed
            // before moved items are compared and pricing tables are updated.
            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.DeleteEmptyMainTablesAfterCopy));
            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.CompareMovedItems));
            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.UpdatePricingTables));
            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.CalculatedField));
        }

        private Task ReconcileMainTablesWithStoreManagerAsync(string baseTableName, string posTableName, bool rebuildMissing)
        {
            // Only the state callback is passed here, so reconciliation reports status text but no
            // progress.
            return mainTableRebuildService.ReconcileMainTablesWithStoreManagerAsync(baseTableName, posTableName, rebuildMissing, SetSplashScreenState);
        }

        /// <summary>
        /// Finds main tables named for stores that are no longer active and not excluded, then
        /// drops each one. Each drop is confirmed by the user, unless dropSilently is set; headless
        /// runs without dropSilently skip the prompts and drop nothing.
        /// </summary>
        async Task PromptAndDropExcludedStoreMainTablesAsync(string baseTableName, bool dropSilently = false)
        {
            try
            {
                // The Sybefen flag changes both the store-key expression and the eligibility
                // predicate used in the query.
                bool isSybefen = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SYBEFEN;
                // The store list is read from StoreManagerInfo or MySqlStoreManagerInfo, depending
                // on the database service setting.
                string storeManagerTable = databaseService.UseStoreManagerInfo ? "StoreManagerInfo" : "MySqlStoreManagerInfo";

                // active (non-deleted, not Excluded) stores
                var activeVsns = await databaseService.QueryAsync<string>($"SELECT DISTINCT {StoreManagerSql.KeyExpr(isSybefen)} FROM [{storeManagerTable}] WHERE DeleteDate IS NULL AND Excluded = 0 AND {StoreManagerSql.EligiblePredicate(isSybefen)}");
                // Without this guard, an empty or unusable store list would leave expectedTables
                // empty, and every store's main table would look like an orphan.
                if (!MainTableRebuildService.HasUsableExpectedStoreList(activeVsns))
                {
                    logger.LogWarning("Orphan main-table check skipped: [{StoreManager}] returned no eligible stores.", storeManagerTable);
                    return;
                }
                // Expected names follow "{base}_{store}_mainTable". For example, base "Items" and
                // store "1234" give "Items_1234_mainTable", matched ignoring case.
                var expectedTables = new HashSet<string>(activeVsns.Select(s => $"{baseTableName}_{s}_mainTable"), StringComparer.OrdinalIgnoreCase);

                // main tables that exist in DB but are no longer supposed to be there
                var orphanTables = databaseService.MainTableNameList(false)
                    .Where(t => t.StartsWith(baseTableName + "_", StringComparison.OrdinalIgnoreCase)
                             && t.EndsWith("_mainTable", StringComparison.OrdinalIgnoreCase)
                             && !t.Equals(baseTableName + "_99999_mainTable", StringComparison.OrdinalIgnoreCase)
                             && !SingleMainTablePolicy.IsSingleMainTable(t) // MM-1262: the single table belongs to no store — never an orphan
                             && !expectedTables.Contains(t))
                    .ToList();

                if (orphanTables.Count == 0)
                {
                    return;
                }

                // resolve each orphan back to the store that owns it (if we still have its row at all)
                var storeRows = await databaseService.QueryAsync<AlveTro.Common.Models.EntitiesOld.StoreManagerInfo>($"SELECT * FROM [{storeManagerTable}]");

                foreach (var table in orphanTables)
                {
                    // The store key is cut from between the base prefix and the suffix. For
                    // "Items_1234_mainTable" (length 20) with base "Items" (length 5), the start
                    // is 6 and the length is 20 − 5 − 1 − 10 = 4, giving "1234".
                    var vsn = table.Substring(baseTableName.Length + 1, table.Length - baseTableName.Length - 1 - "_mainTable".Length);
                    var store = storeRows?.FirstOrDefault(s => string.Equals(s.EffectiveStoreKey, vsn, StringComparison.OrdinalIgnoreCase));
                    // Labels read "Store #1234" without a POS store number, or "Store 42 (#1234)"
                    // with one, plus " — name" when a store name exists.
                    string label = store == null || string.IsNullOrWhiteSpace(store.PosStoreNumber)
                        ? $"Store #{vsn}"
                        : $"Store {store.PosStoreNumber} (#{vsn})";
                    if (!string.IsNullOrWhiteSpace(store?.StoreName))
                    {
                        label += $" — {store.StoreName}";
                    }

                    // With dropSilently set, neither the prompt nor the headless check applies,
                    // and every orphan is dropped.
                    if (!dropSilently)
                    {
                        // MM-1306: never block the headless run on the user-consent prompt —
                        // skip the orphan instead.
                        if (IsHeadless)
                        {
                            logger.LogInformation("MM-1306: orphan main table [{Table}] for excluded/removed {Label} — skipped (headless, no prompt)",
                                table, label);
                            continue;
                        }

                        var result = await ShowMessageAsync(
                            $"{label} is excluded or no longer imported, but still has a data table in AlveTro.\n\n" +
                            "Excluded stores are not shown or priced in AlveTro.\n\n" +
                            "Remove this store's leftover data now?",
                            "Excluded Store Has Data", MessageButton.YesNoCancel, MessageIcon.Warning, MessageResult.None);

                        // Cancel stops the whole pass; tables dropped earlier in the loop stay
                        // dropped.
                        if (result == MessageResult.Cancel)
                        {
                            break;
                        }

                        if (result != MessageResult.Yes)
                        {
                            continue; // "No": keep this one, move on to the next orphan
                        }
                    }

                    // For each confirmed orphan, the table is dropped, then its ManagedIndexes
                    // row, then the ImportProcessing rows for this POS and the trimmed store
                    // number.
                    await databaseService.ExecuteAsync($"IF OBJECT_ID('[{table}]') IS NOT NULL DROP TABLE [{table}];");
                    await databaseService.ExecuteAsync(
                        "IF OBJECT_ID('ManagedIndexes') IS NOT NULL DELETE FROM [ManagedIndexes] WHERE [TableName] = @table;",
                        new { table });
                    await databaseService.ExecuteAsync(
                        "DELETE FROM ImportProcessing WHERE POSName = @pos AND LTRIM(RTRIM(POSStoreNumber)) = @store",
                        new { pos = applicationSettingsService.PointOfSaleSystemTypeName, store = vsn });

                    logger.LogInformation("MM-1306: dropped orphan main table [{Table}] after user confirmation ({Label})", table, label);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the pass at the failing table; it is logged as a warning and
                // not rethrown.
                logger.LogWarning(ex, "Failed prompting/cleaning excluded-store main tables");
            }
        }

        public async Task SyncVendorDataLegacyAsync()
        {
            try
            {
                // When DoButtonsWork is false, nothing runs apart from the finally block.
                if (DoButtonsWork)
                {
                    ResetAllSelectionControls();
                    ShowSplashScreen();
                    EnableSplashScreenCancel("vendor data sync");

                    // A null result means no cloud connection was available; the splash status set
                    // inside stays until the finally block hides it.
                    var stats = await LegacySyncVendorDataAsync();
                    if (stats is not null)
                    {
                        logger.LogInformation("End Synchronizing " + applicationSettingsService.PrimaryVendorName + " Data");

                        if (stats.Success && stats.SyncErrorList.Count == 0)
                        {
                            SetSplashScreenState(applicationSettingsService.PrimaryVendorName + " Data Updated in " + stats.ElapsedTimeDisplay);
                            // Thread.Sleep blocks the calling thread so the message stays readable
                            // before the splash screen moves on.
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            // Only a Sybefen primary vendor gets a failure message here; other
                            // vendors' failures go straight on to the progress and post-update
                            // steps.
                            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SYBEFEN)
                            {
                                // SYBEFEN credentials not found or server unreachable - show friendly message instead of internal error
                                if (stats.SyncErrorList.Contains(SyncError.SybefenCredentialsRequired) || stats.SyncErrorList.Contains(SyncError.CannotCommunicateWithServer))
                                {
                                    SetSplashScreenState(applicationSettingsService.PrimaryVendorName + " Zone Data Update Failed");
                                    Thread.Sleep(3000);
                                }
                                else
                                {
                                    // For other SYBEFEN errors, show the diagnostic info
                                    SetSplashScreenState(applicationSettingsService.PrimaryVendorName + " Data Updated Failed");
                                    Thread.Sleep(3000);
                                    HideSplashScreen();
                                    // The splash screen is hidden while the diagnostic text is
                                    // shown, then shown again for the remaining steps.
                                    MessageBoxService.Show(stats.SyncDebugList);
                                    ShowSplashScreen();
                                }
                            }
                        }

                        // Progress is set to full whatever the outcome.
                        SetSplashScreenProgress(100, 100);

                        if (stats.Success && stats.SyncErrorList.Count == 0)
                        {
                            // The fingerprint is stored only after a fully successful sync with no
                            // recorded errors.
                            await RecordVendorSyncSucceededAsync();
                        }

                        // A null ChangesApplied counts as no changes. When changes exist,
                        // UnifyCurrentCost is queued before CalculatedField.
                        if (stats.ChangesApplied == true)
                        {
                            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.UnifyCurrentCost));
                            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.CalculatedField));
                        }
                        else
                        {
                            ShowNotification("No Changes Found", "Because there were no changes,", "Data does not need to be rebuilt.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            finally
            {
                // Runs even after an exception, so the splash screen is always hidden and its
                // logging is reset.
                LogSplashScreenToLogType = LogFileType.None;
                HideSplashScreen();
            }
        }

        async Task SetLastSyncDateAsync(SyncTableType syncTableType)
        {
            // Each table type has its own key, such as "LastFullSync_" followed by the enum name.
            var asKeyName = $"LastFullSync_{syncTableType}";
            await applicationSettingsService.SetValueAsync<string>(asKeyName, DateTime.Now.ToString());
        }

        async Task<SyncMode> GetSyncModeAsync(SyncTableType syncTableType)
        {
            var asKeyName = $"LastFullSync_{syncTableType}";

            // A missing date defaults to 2000-01-01, so a table type never synced before gets a
            // full sync.
            DateTime LastSync = await applicationSettingsService.GetValueAsync<DateTime>(asKeyName, new DateTime(2000, 1, 1));
            bool AllowFullCloudSync = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.AllowFullCloudSync, defaultValue: true);
            double daysAgo = DateTime.Now.Subtract(LastSync).TotalDays;

            // frequency of FULL sync
            var fullSyncRequiredAfter = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.FullSyncRequiredAfterDays, defaultValue: 5);

            // A negative threshold forces a full sync every time. Otherwise a full sync happens
            // only when the last one is older than the threshold and AllowFullCloudSync is not
            // false. For example, threshold 5 and 6.2 days ago gives full; 3 days gives fast.
            if (fullSyncRequiredAfter < 0 || (daysAgo > fullSyncRequiredAfter && AllowFullCloudSync != false))
            {
                logger.LogInformation($"{syncTableType} Last FULL Sync was {daysAgo} days ago!  FULL SYNC NEEDED");
                return SyncMode.NeedsFullSync;
            }
            else
            {
                logger.LogInformation($"{syncTableType} Last FULL Sync was {daysAgo} days ago!  FAST SYSC");
                return SyncMode.NeedsFastSync;
            }
        }

        /// <summary>
        /// Opens the cloud connection, sets up the cloud sync helper, and syncs each enabled vendor
        /// type. It returns the stats of the last vendor synced, or null when none ran or the cloud
        /// connection string was empty.
        /// </summary>
        async Task<VendorSyncStats> LegacySyncVendorDataAsync()
        {
            VendorSyncStats stats = null;

            var cloudConnectionString = await cloudConnectionService.GetConnectionStringAsync();

            // An empty cloud connection string ends the sync with a user-facing status and a null
            // result.
            if (string.IsNullOrEmpty(cloudConnectionString))
            {
                logger.LogWarning("Legacy vendor sync skipped: cloud connection string is empty. API may be unreachable.");
                SetSplashScreenState("Vendor data was not refreshed: could not connect to the cloud. Check your internet connection and try again.");
                return null;
            }

            // Only cloudDB is opened here; localDB goes to the sync helper unopened, and both are
            // disposed when the method returns.
            using var localDB = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            using var cloudDB = new SqlConnection(cloudConnectionString);
            {
                try
                {
                    cloudDB.Open();

                    var syncHelper = AlveTro.Extensions.DI.Get<AlveTro.Services.ICloudSyncService>();
                    syncHelper.Initialize(
                        localDB,
                        cloudDB,
                        connectionStringProvider.ActiveConnectionString,
                        "",
                        "",
                        SetSplashScreenState,
                        SetSplashScreenProgress
                        );

                    // Sybefen Plano Mapping
                    if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SYBEFEN)
                    {
                        // For a Sybefen primary vendor, the planogram records are pulled from the
                        // cloud before any vendor data.
                        await syncHelper.SyncCloudTableToLocalAsync("SybefenPlanogramRecords", globalFileConfigService);
                    }

                    var pricingEngineSyncEnabledVendorTypes = await VendorTypesToSync();

                    ShowSplashScreen();
                    // stats is overwritten on each pass; a vendor type that hits the default case
                    // keeps the previous vendor's stats.
                    foreach (var i in pricingEngineSyncEnabledVendorTypes)
                    {
                        var RSVendor = new LorraBexVendor(i);
                        syncHelper.VendorName = RSVendor.Name;
                        syncHelper.VendorType = i;

                        switch (i)
                        {
                            case VendorTypeEnum.Epicor:
                            case VendorTypeEnum.DRAVEZA:
                            case VendorTypeEnum.DIBBRS:
                                {
                                    SetSplashScreenState($"Synchronizing {RSVendor.Name} Data");
                                    LogSplashScreenToLogType = LogFileType.None;
                                    logger.LogInformation("Start Synchronizing " + RSVendor.Name + " Data");

                                    stats = await SyncVendorDataDRAVEZAAsync(syncHelper);

                                    logger.LogInformation("End Synchronizing " + RSVendor.Name + " Data");
                                    break;
                                }
                            case VendorTypeEnum.SYBEFEN:
                            case VendorTypeEnum.SYBEFEN_NPD:
                                {
                                    SetSplashScreenState($"Synchronizing {RSVendor.Name} Data");
                                    LogSplashScreenToLogType = LogFileType.None;
                                    logger.LogInformation("Start Synchronizing " + RSVendor.Name + " Data");

                                    stats = await SyncVendorDataSybefenAsync(syncHelper);

                                    logger.LogInformation("End Synchronizing " + RSVendor.Name + " Data");
                                    break;
                                }

                            default:
                                {
                                    logger.LogWarning(" - Unable to Synchronize " + RSVendor.Name + " Data");
                                    break;
                                }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the loop; whatever stats were set so far, possibly null,
                    // are still returned.
                    logger.LogError(ex, ex.Message);
                }
            }
            return stats;
        }
    }
}
