/*
 * Runs the main view model's startup sequence and the queue of database steps that follow a main
 * dataset load. ProcessApplicationLicenseAsync resets the bound collections and checks the
 * license. It then builds the future price panel, columns and selection panel, closes the splash
 * and runs environment checks, ending with an optional uninstall of an old installed copy.
 * ProcessStepsAfterPopulateMainDataset drains PostUpdateProcessingSteps one step at a time under
 * heavyPipelineGate, with the destructive-phase marker set around the drain. Some steps call back
 * into the sanity check, cost sync and selection-list builders defined here. Splash state and
 * progress are updated throughout, and the splash is closed on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

// ReSharper disable InconsistentNaming

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel
    {
        /// <summary>
        /// Builds a multi-line licensing message from the license details and an internet check,
        /// hides the splash, and then shows the message as an error box.
        /// </summary>
        private void ProcessApplicationLicenseError()
        {
            SoftwareLicenseDetailModelDTO mySoftwareLicense = null;

            // LicenseExpired is only raised when a license object exists and its expiration date
            // is already in the past.
            if (mySoftwareLicense != null && mySoftwareLicense.ExpirationDate < DateTime.Now)
            {
                LicenseExpired = true;
            }

            StringBuilder sb = new StringBuilder();

            // A valid license only adds the expiry details when it has also expired, so a valid,
            // unexpired license produces just the heading line.
            if (mySoftwareLicense != null && mySoftwareLicense.IsValid)
            {
                sb.AppendLine("Application Licensing Issue");
                if (mySoftwareLicense.ExpirationDate < DateTime.Now)
                {
                    // The vendor lookup is built from the license's VendorID only to print its
                    // Name in the expiry text.
                    var vendor = new LorraBexVendor(mySoftwareLicense.VendorID);
                    sb.AppendLine($"\nThe current license has expired: {mySoftwareLicense.ExpirationDate.ToShortDateString()}\nStore: {mySoftwareLicense.StoreNumber}\nVendor: {vendor.Name}");
                }
            }
            else
            {
                // Task.Run avoids SynchronizationContext capture deadlocks on the UI thread
                var hasInternet = Task.Run(async () => await apiClientService.InternetConnectionIsAvailableAsync()).GetAwaiter().GetResult();
                // Message choice on this path: an explicit "Internet Unavailable" error text, or a
                // failed connection check, gives the reconnect instructions; any other outcome
                // gives the generic licensing error.
                if (mySoftwareLicense != null && !string.IsNullOrEmpty(mySoftwareLicense.ErrorText))
                {
                    // This compares against the exact, case-sensitive string, so any other wording
                    // falls through to the live connection result.
                    if (mySoftwareLicense.ErrorText.Equals("Internet Unavailable"))
                    {
                        sb.AppendLine("The Internet is currently unavailable.");
                        sb.AppendLine("\nMargin Master MUST connect to the LorraBex");
                        sb.AppendLine("licensing server at least every 30 days!\n");
                        sb.AppendLine("Restore your connection to the Internet and");
                        sb.AppendLine("try again!");
                    }
                    else if (!hasInternet)
                    {
                        sb.AppendLine("The Internet is currently unavailable.");
                        sb.AppendLine("\nMargin Master MUST connect to the LorraBex");
                        sb.AppendLine("licensing server at least every 30 days!\n");
                        sb.AppendLine("Restore your connection to the Internet and");
                        sb.AppendLine("try again!");
                    }
                    else
                    {
                        sb.AppendLine("Application Licensing Error.");
                    }
                }
                else if (!hasInternet)
                {
                    sb.AppendLine("The Internet is currently unavailable.");
                    sb.AppendLine("\nMargin Master MUST connect to the LorraBex");
                    sb.AppendLine("licensing server at least every 30 days!\n");
                    sb.AppendLine("Restore your connection to the Internet and");
                    sb.AppendLine("try again!");
                }
                else
                {
                    sb.AppendLine("Application Licensing Error.");
                    // The null-conditional makes the date part empty rather than throwing when
                    // there is no license object.
                    sb.AppendLine($"The current license expired: {mySoftwareLicense?.ExpirationDate.ToShortDateString()}");
                }
            }

            // The splash is hidden first so the error box is not covered by a top-most splash
            // window.
            HideSplashScreen();
            // BeginInvoke queues the message box on the current thread's dispatcher, so it appears
            // after the current call returns rather than blocking it.
            Dispatcher.CurrentDispatcher.BeginInvoke(() =>
            {
                MessageBoxService.Show(sb.ToString(), "Licensing Issue", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        /// <summary>
        /// Compares store main tables with their source import tables after an import and logs a
        /// warning, plus the merge script, when a source table has more rows. Only the MySqlCompass
        /// point-of-sale type does any checking, and only when UseMySqlCompassImportAsync also
        /// agrees. Either way the PerformSanityCheck step is removed and the method returns true.
        /// </summary>
        private async Task<bool> ProcessSanityCheckAsync()
        {
                // Every other point-of-sale type leaves result false, which skips the whole
                // comparison but still reaches the step removal below.
                bool result = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.MySqlCompass;

                if (result)
                {
                    result = await UseMySqlCompassImportAsync();
                }

                if (result)
                {
                    Dictionary<string, List<string>> sanityCheckDictionary = new();
                    // The dictionary is passed in empty, and the returned list drives the loop.
                    List<string> mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(sanityCheckDictionary);

                    // The splash is shown before the loop because each table updates its state
                    // text and progress bar.
                    ShowSplashScreen();

                    foreach (var mainTableName in mainTableNamesToSearch)
                    {
                        // Each table has its own try/catch, so a failed count or script load is
                        // logged and the loop moves on to the next table.
                        try
                        {
                            // Store-group tables and the plain mainTable are skipped, so only
                            // per-store main tables are compared.
                            if (!mainTableName.StartsWith("StoreGroup", StringComparison.OrdinalIgnoreCase) &&
                                !mainTableName.Equals("mainTable", StringComparison.OrdinalIgnoreCase))
                            {
                                var storeGroupLabel = mainTableName.StartsWith("StoreGroup", StringComparison.OrdinalIgnoreCase)
                                    ? "Group"
                                    : "Store";

                                // The store number taken from the table name both builds the
                                // source table name and fills the storeNumber script variable.
                                var storeOrGroupNumber = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);

                                // Get the source table name
                                var compassTableName = "Compass_IN_" + storeOrGroupNumber;

                                // Check to ensure tables exist
                                if (await databaseService.TableExistsAsync(compassTableName))
                                {
                                    // The position is one-based. For example, the third of five
                                    // tables reads "[3 of 5]" and sets progress to 3 of 5.
                                    SetSplashScreenState($"Confirming {storeGroupLabel} {storeOrGroupNumber}.  [{mainTableNamesToSearch.IndexOf(mainTableName) + 1} of {mainTableNamesToSearch.Count}]");
                                    SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);

                                    // Doubling any closing bracket keeps the name inside one
                                    // bracket-quoted identifier. For example, "a]b" becomes
                                    // "[a]]b]".
                                    var mainTableCount = await databaseService.QueryFirstOrDefaultAsync<int>($"SELECT COUNT(*) FROM [{mainTableName.Replace("]", "]]")}]");

                                    var sourceTableCount = await databaseService.QueryFirstOrDefaultAsync<int>($"SELECT COUNT(*) FROM [{compassTableName.Replace("]", "]]")}]");

                                    // Only a larger source count counts as suspect; equal or
                                    // smaller counts are logged as fully merged.
                                    if (sourceTableCount > mainTableCount)
                                    {
                                        logger.LogWarning(compassTableName + " HAS MORE Records than " + mainTableName + ".  This could indicate a problem.  SQL added to SQL Log");
                                        logger.LogWarning(compassTableName + " HAS MORE Records than " + mainTableName + ".  This could indicate a problem.  Merge SQL is:");

                                        // Each placeholder token is paired with the value that
                                        // replaces it when the merge script is loaded; the store
                                        // number token includes its square brackets.
                                        var scriptVariables = new List<ScriptVariable>
                                        {
                                            new ScriptVariable() { Variable = "{mainTableName}", Value = mainTableName },
                                            new ScriptVariable() { Variable = "{sourceTableName}", Value = compassTableName },
                                            new ScriptVariable() { Variable = "[{storeNumber}]", Value = storeOrGroupNumber }
                                        };

                                        await sqlScriptService.LoadScriptAsync("SqlMergeMySqlStoreToStoreMainTable", "", scriptVariables);
                                    }
                                    else
                                    {
                                        logger.LogInformation("This indicates ALL records are merged successfully.");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, ex.Message);
                        }
                    }
                }

            // This removal runs whether or not any comparison happened, so the step cannot stay
            // queued after this call.
            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.PerformSanityCheck,
                PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
            // Later splash log output is routed to the SQL log.
            LogSplashScreenToLogType = LogFileType.SqlLog;
            return true;
        }

        /// <summary>
        /// This method gets executed after the MainDataColumn and View Settings have been Processed
        /// This method takes steps to be executed based on the instructions found in the PostUpdateProcessingSteps collection
        /// </summary>
        /// <returns></returns>
        private async Task ProcessStepsAfterPopulateMainDataset()
        {
            // A null queue means there is nothing to drain and no splash handling to do.
            if (PostUpdateProcessingSteps is null)
                return;

            // When a wrapping pipeline (RunAfterSetAndLoad) owns the single pass, the drain
            // must NOT run here — it holds the drain queued and runs once after the Post-Set scripts, so
            // RebuildMainTables does not wipe/rebuild MainTable twice (and import data appears exactly once).
            if (SuppressPostProcessingDrain)
            {
                // The early return leaves every queued step in place for the wrapping pipeline to
                // drain later.
                logger.LogInformation("Post-processing drain deferred: {Count} step(s) queued for the combined rebuild",
                    PostUpdateProcessingSteps.Count);
                return;
            }

            // A pending MySql import record counts as work even with an empty queue, because the
            // core records import history after the loop.
            var hasMySqlImportManager = ProcessMySqlStoreManagerInfoViewModels is not null && databaseService.UseMySqlImportManager;

            // No steps queued and no MySql import to record — there is no work the splash would do,
            // so close it explicitly here.
            if (PostUpdateProcessingSteps.Count == 0 && !hasMySqlImportManager)
            {
                // With nothing to do, the splash must be closed here, because the core that
                // normally closes it will not run.
                await EnsureSplashClosedAsync(nameof(ProcessStepsAfterPopulateMainDataset));
                return;
            }

            if (strategyRunInProgress)
            {
                // This only logs; the actual waiting happens on heavyPipelineGate below.
                logger.LogInformation("Post-processing drain waiting for the in-progress strategy run to finish");
            }

            // Only one heavy pipeline holds the gate at a time. It is taken before the destructive
            // marker is set and released only after the marker is cleared.
            await heavyPipelineGate.WaitAsync();
            await SetDestructivePhaseAsync(true); // restore the in-app splash for the deferred pipeline
            try
            {
                // The finally block clears the marker and releases the gate even if a step throws,
                // so a failed drain cannot block the next pipeline.
                await ProcessStepsAfterPopulateMainDatasetCore();
            }
            finally
            {
                await SetDestructivePhaseAsync(false); // deferred pipeline done — close the in-app splash
                heavyPipelineGate.Release();
            }
        }

        /// <summary>
        /// Lets other classes in the assembly toggle the same destructive-phase marker used by the
        /// post-processing drain.
        /// </summary>
        internal Task SetStrategyPhaseDestructiveAsync(bool isDestructive) => SetDestructivePhaseAsync(isDestructive);

        /// <summary>
        /// Publishes whether the current pipeline job is in a destructive phase. It does nothing
        /// when the background feature is off, and it never throws.
        /// </summary>
        private async Task SetDestructivePhaseAsync(bool isDestructive)
        {
            if (!BackgroundFeatureEnabled)
            {
                return;
            }

            try
            {
                // The marker is keyed by CurrentPipelineJobType, so it applies to whichever
                // pipeline job is current.
                await BackgroundJobStatusService.SetDestructivePhaseAsync(CurrentPipelineJobType, isDestructive);
            }
            catch (Exception ex)
            {
                // Best effort — a tracker write failure must never interrupt the heavy pipeline.
                logger?.LogDebug(ex, "Could not publish destructive-phase marker ({State})", isDestructive);
            }
        }

        /// <summary>
        /// Drains PostUpdateProcessingSteps until it is empty or cancelled, runs each step's work,
        /// then records import history and closes the splash. The caller must hold
        /// heavyPipelineGate.
        /// </summary>
        private async Task ProcessStepsAfterPopulateMainDatasetCore()
        {
            // _isProcessingSteps marks the drain as active. _rebuildNeededAfterProcessing starts
            // false so only a rebuild requested during this drain gets re-queued at the end.
            _isProcessingSteps = true;
            _rebuildNeededAfterProcessing = false;
            ShowSplashScreenImmediate();
            // The pattern match skips the progress reset when the splash view model is missing or
            // of another type.
            if ((SplashScreenService?.ViewModel as AlveTro.DXSplashScreen.DXSplashScreenViewModelEx) is var pvm
                && pvm != null)
            {
                pvm.ResetProgressOnly();
            }
            // The count is re-read on every pass, so steps added by a running step are picked up
            // in the same drain.
            while (PostUpdateProcessingSteps != null && PostUpdateProcessingSteps.Count > 0)
            {
                // Honor cancel between steps: stop the queued steps here and drop the queue
                // so completion UI does not report a finished rebuild.
                if (IsCancellationRequestedSafe)
                {
                    // Clearing the queue on cancel also skips the remaining steps; the finalizing
                    // code after the loop still runs.
                    PostUpdateProcessingSteps.Clear();
                    logger.LogInformation("Post-processing pipeline cancelled by user");
                    break;
                }

                // Reset per-step progress/state so one step's bar and labels do not leak into the next,
                // which made the splash look like the load was looping.
                (SplashScreenService?.ViewModel as AlveTro.DXSplashScreen.DXSplashScreenViewModelEx)?.ResetProgressOnly();

                // The lowest enum value is picked each time, not the first queued step. For
                // example, a queue holding RebuildSelectionLists then RebuildMainTables runs
                // RebuildMainTables first if its value sorts lower. A step queued mid-run with a
                // lower value goes ahead of older ones.
                var step = PostUpdateProcessingSteps.OrderBy(x => x).First();
                switch (step)
                {
                    case PostUpdateProcessingStepType.RebuildMainTables: //0
                        SetSplashScreenState("Begin Rebuilding Main Tables");
                        // Progress always shows 1 of the steps still queued. For example, with
                        // three steps left the bar reads 1 of 3, then 1 of 2, and so on.
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        await RebuildMainTablesAsync();

                        // The price-level model and the mapping refresh run between the rebuild
                        // and the cost sync, so the sync sees the refreshed mappings.
                        if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
                        {
                            // The price-level model is applied only for vendors that use the DRAVEZA
                            // catalog, and it must come before the cost sync that follows.
                            await FieldNameMappings_ApplyPriceLevelModelAsync();

                            // Refresh the cached field mappings so the ACCT cost-source lookup
                            // and any other mapping-driven logic see the set's latest model.
                            await fieldSettingsService.RefreshFieldMappingsAsync();
                        }

                        // Promote non-zero cost to mainTable.StoreCost.
                        SetSplashScreenState("Synchronizing cost fields...");
                        // The cost sync runs after every main table rebuild, whatever the vendor
                        // type.
                        await SyncMainTableCostFieldsAsync();

                        // Rebuild all managed indexes after a main table rebuild.
                        // Skip if RebuildSelectionLists is also pending.
                        if (!PostUpdateProcessingSteps.Contains(PostUpdateProcessingStepType.RebuildSelectionLists))
                        {
                            try
                            {
                                // progress label so the splash reads as busy, not frozen
                                SetSplashScreenState("Rebuilding managed indexes — this can take several minutes...");
                                await queryStoreDiagnosticsService.RebuildAllManagedIndexesAsync(
                                    progress: m => SetSplashScreenState(m));
                            }
                            catch (Exception ex)
                            {
                                // An index rebuild failure is logged and the step still counts as
                                // done.
                                logger.LogWarning(ex, "Failed to rebuild managed indexes after main table rebuild");
                            }
                        }

                        break;

                    case PostUpdateProcessingStepType.UpdateZonePricing: //2
                        SetSplashScreenState("Begin Update Zone Pricing");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        // With the MySql import manager on, this step is consumed without running
                        // the zone pricing update.
                        if (!databaseService.UseMySqlImportManager)
                        {
                            await UpdateMainTableZonePricing();
                        }
                        break;

                    case PostUpdateProcessingStepType.UpdateMSURetail: //8
                        SetSplashScreenState("Begin Update MSU Retail");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);

                        await UpdateDIBMSURetail();

                        break;

                    case PostUpdateProcessingStepType.PerformSanityCheck: //1
                        SetSplashScreenState("Begin Sanity Check");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        await ProcessSanityCheckAsync();
                        break;

                    case PostUpdateProcessingStepType.BuildMainTablesFromTempMainTables: // 3
                        SetSplashScreenState("Building Main Tables");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        // Building main tables from the temp tables can leave zero or empty cost
                        // fields again, so the sync is repeated here.
                        await BuildMainTableFromTempMainTablesAsync();

                        // Re-sync Cost fields after rebuild
                        SetSplashScreenState("Synchronizing cost fields...");
                        await SyncMainTableCostFieldsAsync();
                        break;

                    case PostUpdateProcessingStepType.RebuildSelectionLists: //7
                        SetSplashScreenState("Creating Top Panel");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        await BuildSelectionBoxesAsync();
                        break;

                    case PostUpdateProcessingStepType.UpdateStoreGrouping: //5
                        SetSplashScreenState("Updating Store Grouping");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        await UpdateStoreGrouping();
                        break;

                    case PostUpdateProcessingStepType.BuildTableGroups: //4
                        SetSplashScreenState("Building Store Group Tables");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        await BuildGroupTablesAsync();
                        break;

                    case PostUpdateProcessingStepType.RebuildManufacturerVendorList: //6
                        SetSplashScreenState("Building Selection Lists");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        await RebuildSelectionListsAsync();
                        break;

                    case PostUpdateProcessingStepType.UpdateEpicorINXData: //9
                        SetSplashScreenState("Update Extended Inventory Data");
                        SetSplashScreenProgress(1, PostUpdateProcessingSteps.Count);
                        await UpdateEpicorINXDataAsync();
                        break;
                }

                // The step is removed only after its work finishes, so it stays visible to
                // Contains checks while it runs. A step that throws stays queued, because the
                // exception leaves the loop before this line.
                PostUpdateProcessingSteps.Remove(step);
            }

            // Record the processed Compass batch only after every queued step (including
            // any ones added mid-run) has finished, so the import-history row logs
            // LastProcessingSteps from a complete queue.
            if (ProcessMySqlStoreManagerInfoViewModels is not null && databaseService.UseMySqlImportManager)
            {
                SetSplashScreenState("Finalizing — recording import history…");
                // This runs after the loop so the history row sees the final queue state,
                // including steps added during the drain.
                await RecordMySqlCompassImportProcessingAsync();
            }

            SetSplashScreenState("Finalizing…");
            // The flag is cleared before the re-queue below, so that request is treated as a fresh
            // one rather than deferred again.
            _isProcessingSteps = false;

            // If a RebuildMainTables was requested while processing steps, re-queue it so the
            // data is not silently dropped when PostUpdateProcessingSteps was already consumed.
            if (_rebuildNeededAfterProcessing)
            {
                _rebuildNeededAfterProcessing = false;
                logger.LogInformation("Re-queueing deferred RebuildMainTables after processing cycle completed");
                // Queues the deferred rebuild through the normal add path, where it waits for a
                // later drain.
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(
                    PostUpdateProcessingStepType.RebuildMainTables,
                    PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
            }

            // Clearing the import list stops the next drain from recording the same import a
            // second time.
            ProcessMySqlStoreManagerInfoViewModels = null;
            await EnsureSplashClosedAsync(nameof(ProcessStepsAfterPopulateMainDatasetCore));
        }

        /// <summary>
        /// Fills zero or null cost columns from the others in each main table, so StoreCost, Cost
        /// and Cost2 agree wherever any of them holds a value.
        /// </summary>
        private async Task SyncMainTableCostFieldsAsync()
        {
            try
            {
                // Finds user tables named mainTable or ending in "_mainTable". In LIKE the
                // underscore matches any single character, so any name with at least one character
                // before "mainTable" also matches.
                var tableNames = await databaseService.QueryAsync<string>(
                    "SELECT name FROM sys.tables WHERE type = N'U' AND (name = 'mainTable' OR name LIKE '%_mainTable')");
                // A null or empty result ends the method quietly with no progress updates.
                if (tableNames is null || tableNames.Count == 0) return;

                int i = 0;
                foreach (var tableName in tableNames)
                {
                    i++;
                    SetSplashScreenState($"Synchronizing cost fields — {tableName} [{i} of {tableNames.Count}]");
                    SetSplashScreenProgress(i, tableNames.Count);
                    try
                    {
                        // Only the table that SingleMainTablePolicy treats as the single main
                        // table gets the extra grain filter; other tables update every matching
                        // row.
                        var grainScopeSql = SingleMainTablePolicy.IsSingleMainTable(tableName)
                            ? $" AND {SingleMainTablePolicy.GrainScopeSql()}"
                            : string.Empty;
                        // Each column takes its own non-zero value first and then the others, in a
                        // fixed order; SQL Server reads the pre-update values on the right-hand
                        // side. For example, StoreCost 0, Cost 5 and Cost2 NULL all become 5,
                        // while all three zero stay 0. The WHERE clause skips rows whose three
                        // costs are already all non-zero.
                        var sql = @"
UPDATE [" + tableName.Replace("]", "]]") + @"]
SET StoreCost = COALESCE(NULLIF(StoreCost, 0), NULLIF(Cost, 0), NULLIF(Cost2, 0), 0),
    Cost      = COALESCE(NULLIF(Cost, 0), NULLIF(StoreCost, 0), NULLIF(Cost2, 0), 0),
    Cost2     = COALESCE(NULLIF(Cost2, 0), NULLIF(Cost, 0), NULLIF(StoreCost, 0), 0)
WHERE (ISNULL(StoreCost, 0) = 0
   OR ISNULL(Cost, 0) = 0
   OR ISNULL(Cost2, 0) = 0)" + grainScopeSql;
                        var affected = await databaseService.ExecuteAsync(sql);
                        if (affected > 0)
                        {
                            logger.LogInformation("SyncMainTableCostFields: updated {Rows} rows in [{Table}]", affected, tableName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one table is logged and the remaining tables are still
                        // processed.
                        logger.LogWarning(ex, "SyncMainTableCostFields: failed for [{Table}]", tableName);
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch only covers the table query and anything else outside the
                // per-table try.
                logger.LogWarning(ex, "SyncMainTableCostFields: failed to enumerate main tables");
            }
        }

        /// <summary>
        /// Builds the FuturePricePanel view model and wires up its events.
        /// </summary>
        private async Task BuildFuturePricePanelAsync()
        {
            try
            {
                // The factory's panel is fully set up, with its handlers attached and buttons
                // shown, before it is assigned to the bound property.
                var futurePricePanelViewModel = await futurePricePanelViewModelFullFactoryDelegate();
                // Rounding scheme changes are observed before any handlers are attached.
                futurePricePanelViewModel.ObserveRoundingSchemeChanges();
                futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError += FuturePricePanelViewModelLoadingError;
                futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked += FuturePricePanelViewModelButtonClicked;
                futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged += FuturePricePanelViewModelValueChanged;
                futurePricePanelViewModel.ShowButtons = true;
                FuturePricePanel = futurePricePanelViewModel;
            }
            catch (Exception ex)
            {
                // FuturePricePanel stays null when set load fails; log it like the other load steps.
                logger.LogError(ex, "BuildFuturePricePanelAsync failed — FuturePricePanel will be null for this session and no strategy step can execute");
            }
        }

        private void FuturePricePanelViewModelValueChanged(object sender, EventArgs e)
        {
            // Panel edits change the dirty state, so IsDirty is re-announced for the bindings to
            // re-read it.
            RaisePropertyChanged(nameof(IsDirty));
        }

        private void OnActiveViewNameChanged(object sender, string viewName)
        {
            // The refresh is marshalled onto the dispatcher, because the handler may be raised off
            // the UI thread and the refresh replaces a bound collection.
            ExecuteOnDispatcher(RefreshFuturePriceSetToLevels, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Re-pull the Set To price level dropdown from the active set's rows. Called on every
        /// view change (OnActiveViewNameChanged) so it always matches the set being worked on; also exposed
        /// for direct use.
        /// </summary>
        public void RefreshFuturePriceSetToLevels()
        {
            try
            {
                // The panel's own list is refreshed first and then the view model's list is
                // rebuilt from the service. Both are skipped together if either call throws.
                FuturePricePanel?.RefreshPriceLevelList();
                // A new collection instance replaces the old one, so the explicit PropertyChanged
                // below makes bindings pick up the new reference.
                PriceLevelList = new ObservableCollection<FuturePriceSetToLevel>(priceLevelListService.GetFuturePriceSetToLevelList());
                RaisePropertyChanged(nameof(PriceLevelList));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error refreshing the set-to price level list after a view change");
            }
        }

        /// <summary>
        /// Runs the startup load: resets the bound state, checks the license, builds the UI pieces,
        /// closes the splash, then runs the environment checks and prompts. Any exception is
        /// logged, and loadSequenceCompleted is set on every exit.
        /// </summary>
        private async Task ProcessApplicationLicenseAsync()
        {
            try
            {
                // Bound collections are replaced with empty instances before any loading, so views
                // never bind to stale data from an earlier load.
                PriceLevelList = new ObservableCollection<FuturePriceSetToLevel>();
                MainTableList = new ObservableCollection<MainTableViewModel>();
                MainCurrentTable = new mainTable();
                MainTableColumns = new ObservableCollection<GridColumn>();
                MainTabs = new ObservableCollection<DXTabItem>();
                MainSummaryTableColumns = new ObservableCollection<GridColumn>();
                SelectedTabIndex = 0;
                RefreshEnabled = true;
                ShowSplashScreen();

                var isLicenseApproved = await LicenseApprovedAsync(applicationSettingsService.ApplicationLicense);

                // A rejected license ends the sequence here; initialLoadCompleted is still set,
                // and the finally block still marks the sequence done and hides the splash.
                if (!isLicenseApproved)
                {
                    initialLoadCompleted = true;
                    return;
                }

                SetSplashScreenState("Creating Sku View List...");
                await CreateVendorSkuTypeItemList();

                SetSplashScreenState("Loading Columns");
                SetSplashScreenProgress(1, 10);
                // The panel is built before the columns, and each awaited dispatcher call finishes
                // before the next starts.
                await ExecuteOnDispatcherAsync(() => BuildFuturePricePanelAsync());

                await ExecuteOnDispatcherAsync(() => LoadColumnUsingViewManagerAsync());

                // The database readiness checks run before the selection boxes, which are built
                // from database data.
                await RunDatabaseReadyChecksAsync();

                SetSplashScreenState("Building Selection Panel...");
                await ExecuteOnDispatcherAsync(() => BuildSelectionBoxesAsync());

                SetSplashScreenState("Setting Price Levels...");
                SetMainWindowTitle();
                SetSplashScreenState("Checking for Application Updates");

                // Splash is dismissed BEFORE the blocking modals below so the prompts are
                // reachable instead of being hidden behind a top-most splash window.
                TopLoadingIsBusy = false;
                await EnsureSplashClosedAsync(nameof(ProcessApplicationLicenseAsync));

                // The warning needs all three: a point of sale that requires OLEDB, the
                // show-warning setting (default true), and a failed install check.
                if (applicationSettingsService.PointOfSaleSystem.RequiresOLEDB() &&
                    applicationSettingsService.GetValue(ApplicationSettingKey.ShowOLEDBNotFoundWarning, true) &&
                    !IsOLEDBInstalled())
                {
                    await ShowMessageAsync(
                        "An installation of Microsoft.ACE.OLEDB could not be confirmed.  This is required by your point-of-sale.  If not properly installed, this may cause an error.",
                        "Microsoft.ACE.OLEDB Not Found", MessageButton.OK, MessageIcon.None, MessageResult.None);

                    if (await ShowMessageAsync("Would you like to ignore this message in the future?", string.Empty,
                            MessageButton.YesNo, MessageIcon.Question, MessageResult.No) == MessageResult.Yes)
                    {
                        // The setting is stored as the string "False", which turns the warning off
                        // on later runs.
                        applicationSettingsService.SetValue(ApplicationSettingKey.ShowOLEDBNotFoundWarning, false.ToString());
                    }
                }

                // The install check is synchronous; IsSuccess alone decides whether the uninstall
                // prompt runs at the end.
                OldMMVersionInstalled = IsOldMMInstalledAsync().IsSuccess;
                var versionInfo = await databaseService.GetSqlServerVersionInfoAsync();
                // The compatibility level is raised first and the version info re-read, so the
                // old-version notice below uses current values.
                if (versionInfo?.IsCompatLessThan160 == true)
                {
                    await databaseService.EnsureMaxCompatibilityLevelAsync();
                    versionInfo = await databaseService.GetSqlServerVersionInfoAsync();
                }
                if (versionInfo?.IsVersionLessThan16 == true)
                {
                    ShowNotification(
                        "Old version of SQL Server Detected",
                          "The current version of Microsoft SQL Server is out of date.  Contact support for assistance to avoid conflicts");
                }

                // Enable Query Store diagnostics
                try
                {
                    // Query Store setup has its own try/catch, so a failure is only a warning and
                    // the old-version uninstall below still runs.
                    await queryStoreDiagnosticsService.EnsureQueryStoreEnabledAsync();
                    await queryStoreDiagnosticsService.EnsureManagedIndexTableAsync();
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Failed to enable Query Store diagnostics");
                }

                if (OldMMVersionInstalled)
                {
                    // Uninstall comes last, after every other startup check has been shown.
                    await UninstallOldMMAsync();
                }

            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            finally
            {
                loadSequenceCompleted = true;
                // HideSplashScreen runs through the dispatcher because this finally block can run
                // off the UI thread after the awaits.
                ExecuteOnDispatcher(() => HideSplashScreen());
            }
        }

        /// <summary>
        /// Set from the install check at startup, and cleared after a successful uninstall.
        /// </summary>
        public virtual bool OldMMVersionInstalled { get; set; } = false;

        [Command]
        public async Task UninstallOldMMAsync()
        {
            try
            {
                // The check runs again here, because this command can also be invoked outside the
                // startup sequence.
                var oldMMInstalledResult = IsOldMMInstalledAsync();
                if (oldMMInstalledResult.IsSuccess)
                {
                    var result = await ShowModalSafeAsync("An old version of AlveTro has been detected on this system. The old version is not compatible with the current database and should be removed to avoid conflicts.\n\nWould you like to uninstall it now?",
                        "Old AlveTro Version Detected", MessageButton.YesNo, MessageIcon.Warning);
                    if (result == MessageResult.Yes)
                    {
                        ShowSplashScreen();
                        SetSplashScreenState("Uninstalling Old AlveTro");
                        SetSplashScreenProgress(1, 10);
                        try
                        {
                            // The display name and publisher found by the check are passed
                            // unchanged to the uninstaller.
                            var (displayName, publisher) = oldMMInstalledResult.Value;
                            var uninstallSuccess = await applicationUninstallerService.AttemptUninstallAsync(displayName, publisher);

                            if (uninstallSuccess)
                            {
                                OldMMVersionInstalled = false;
                                // The stored previous-version setting and the property are both
                                // cleared, so the prompt does not repeat after a successful
                                // removal.
                                applicationSettingsService.SetValue(ApplicationSettingKey.PreviousMMVersionInstalled, string.Empty);
                                App.CleanupLegacyShortcuts();
                                await ShowModalSafeAsync("Old AlveTro Version Uninstalled Successfully", "Uninstall Old AlveTro", MessageButton.OK, MessageIcon.Information);
                            }
                            else
                            {
                                await ShowModalSafeAsync("The old AlveTro version could not be uninstalled automatically. Please uninstall it manually from Windows Settings > Apps.", "Uninstall Old AlveTro", MessageButton.OK, MessageIcon.Warning);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Error Uninstalling Old AlveTro Version");
                            // The inner catch reports uninstall failures to the user; the outer
                            // catch only logs check failures.
                            await ShowModalSafeAsync("Error Uninstalling Old AlveTro Version: " + ex.Message, "Uninstall Old AlveTro", MessageButton.OK, MessageIcon.Error);
                        }
                    }
                }
                else
                {
                    await ShowModalSafeAsync("No Old AlveTro Version Found to Uninstall", "Uninstall Old AlveTro", MessageButton.OK, MessageIcon.Information);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error Checking for Old AlveTro Version");
            }
            finally
            {
                // The splash is hidden on every path, even when the user declined and it was never
                // shown.
                HideSplashScreen();
            }
        }

        /// <summary>
        /// Runs the uninstaller service's installed-program check with fixed name, publisher and
        /// product code arguments. On success the result holds the display name and publisher.
        /// </summary>
        private Result<(string displayName, string publisher)> IsOldMMInstalledAsync()
        {
            return applicationUninstallerService.CheckProgramInstalled("AlveTro", "AlveTro", "{EAA58E6A-EE46-4543-8053-EF6B45967784}");
        }

        /// <summary>
        /// Builds the title from the program version, a developer tag when a debugger is attached,
        /// the active database name and a demo-mode tag. For example, version 3.2.1 under a
        /// debugger on database "Prod" in demo mode gives "AlveTro: v3.2.1-DEVELOPER - Prod [DEMO
        /// MODE]".
        /// </summary>
        private void SetMainWindowTitle()
        {
            var versionNumber = AlveTroVersionSettings.ProgramVersionSemVer;

            string developerNote = Debugger.IsAttached ? "DEVELOPER" : string.Empty;

            // A missing demo-mode service leaves the result null, and null is treated as not in
            // demo mode.
            string demoNote = AlveTro.Extensions.DI.Get<AlveTro.Common.Services.IDemoModeService>()?.IsInDemoMode == true
                ? " [DEMO MODE]"
                : string.Empty;

            // The hyphen is added only when the developer note is present, so a normal run reads
            // "v3.2.1 - Prod".
            WindowTitle =
                $"AlveTro: v{versionNumber}{(string.IsNullOrEmpty(developerNote) ? string.Empty : "-" + developerNote)} - {connectionStringProvider.ActiveDatabaseName}{demoNote}";
        }


    }
}
