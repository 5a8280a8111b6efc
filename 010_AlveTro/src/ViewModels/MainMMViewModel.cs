using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Grid;
using DevExpress.XtraReports;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services.Background;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.Ai;
using AlveTro.Services.Ai.Strategy;
using AlveTro.Services.Background;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using static AlveTro.ViewModels.MainTableViewModel;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>Adds the read-only "CPP Reason" column to the main grid once.</summary>
        private void AddCppReasonColumn()
        {
            // Column collections belong to the UI thread, and this method can be called from
            // elsewhere.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Checked by field name on the UI thread, so calling this again never adds a
                // second column.
                if (MainTableColumns.Any(c => c.FieldName == "CompMemo"))
                    return;

                MainTableColumns.Add(new GridColumn
                {
                    Name = "CompMemo",
                    FieldName = "CompMemo",
                    Header = "CPP Reason",
                    HeaderToolTip = "Critical Price Protection Reason",
                    Visible = true,
                    AllowEditing = DevExpress.Utils.DefaultBoolean.False,
                    Width = 150
                });
            });
        }

        /// <summary>Stores the margin results of the last strategy price pass and hands them
        /// to the execution-summary window if one is open.</summary>
        private void ApplyProfitMetricsToSummary(SittingMarginResult totals)
        {
            // Kept even with no dialog open, so the next summary opened this session can show
            // them.
            lastProfitMetrics = totals;
            // Runs on the dispatcher because the summary view model is bound to UI.
            ExecuteOnDispatcher(() => activeExecutionSummaryVm?.SetProfitMetrics(totals), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Shows the summary of the last strategy run. Returns true when the user chose an
        /// action that changed the main grid's contents.
        /// </summary>
        private async Task<bool> ShowStrategyExecutionSummary(bool userRequested = false)
        {
            // Headless runs never show dialogs, but the splash must still be dismissed.
            if (IsHeadless)
            {
                HideSplashScreen();
                return false;
            }

            // With no run this session there is nothing to summarize. The splash is still hidden
            // so it doesn't stay stuck on screen.
            if (lastExecutionSummary == null)
            {
                HideSplashScreen();
                return false;
            }

            bool alwaysShow = applicationSettingsService?.GetValue<bool>(ApplicationSettingKey.AlwaysShowStrategyExecutionSummary, true) ?? true;
            // Skipped without the dialog when the call is automatic, the "always show" setting is
            // off and no step reported a problem. A user request always shows it. Settings that
            // can't be read count as "always show".
            if (!userRequested && !alwaysShow && !StrategyExecutionSummaryViewModel.HasStepProblems(lastExecutionSummary))
            {
                HideSplashScreen();
                return false;
            }

            bool reviewRequested = false;
            bool showNotInStrategy = false;
            bool exportNotPriced = false;
            string? showAffectedForStepName = null;
            Window? owner = Application.Current?.MainWindow;
            try
            {
                // The AI setting defaults to off when the settings service is missing.
                bool aiEnabled = applicationSettingsService?.GetValue<bool>(ApplicationSettingKey.AiServicesEnabled, false) ?? false;
                var vm = DI.Get<StrategyExecutionSummaryViewModel>();
                vm.Initialize(lastExecutionSummary, aiEnabled);
                // Metrics from a price pass that finished before the dialog opened are replayed
                // here. Later ones arrive through activeExecutionSummaryVm.
                if (lastProfitMetrics != null)
                {
                    vm.SetProfitMetrics(lastProfitMetrics);
                }
                activeExecutionSummaryVm = vm;

                if (owner != null)
                {
                    // The main window is disabled both before and after the splash is hidden, so
                    // it takes no clicks while the splash closes. It is re-enabled only once the
                    // yield has let that finish.
                    owner.IsEnabled = false;
                }
                HideSplashScreenImmediate();
                if (owner != null)
                {
                    owner.IsEnabled = false;
                }
                // Yielding lets the dispatcher handle queued work, such as tearing down the splash
                // screen, before the modal summary dialog blocks this method inside ShowDialog.
                await Task.Yield();
                if (owner != null)
                {
                    owner.IsEnabled = true;
                }
                BringWindowToFront();

                DialogService_StrategyExecutionSummaryView.ShowDialog(null, "Strategy Execution Summary", "Dialog", vm);

                reviewRequested = vm.ReviewRequested;
                showAffectedForStepName = vm.ShowAffectedForStepName;
                showNotInStrategy = vm.ShowNotInStrategyRequested;
                exportNotPriced = vm.ExportNotPricedRequested;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Showing strategy execution summary failed (non-fatal)");
            }
            finally
            {
                // Cleared first so a later ApplyProfitMetricsToSummary call does not reach a
                // dialog that has already closed. The finally block re-enables the owner even when
                // the dialog threw.
                activeExecutionSummaryVm = null;
                if (owner != null)
                {
                    owner.IsEnabled = true;
                }
                BringWindowToFront();
            }

            // Only one follow-up runs, in this order of precedence: export, not-in-strategy
            // filter, step SKUs, then AI review. Only the two that reload the grid return true;
            // export and review leave it as it was.
            if (exportNotPriced)
            {
                await ExportSkusNotPricedAsync();
                return false;
            }

            if (showNotInStrategy)
            {
                await SetNoPricingRuleFilterAsync(true);
                return true;
            }

            if (!string.IsNullOrWhiteSpace(showAffectedForStepName))
            {
                await ShowSkusForStrategyStepAsync(showAffectedForStepName);
                return true;
            }

            if (reviewRequested)
            {
                await RunStrategyReviewAsync(lastExecutionSummary.StrategyName);
            }

            return false;
        }

        /// <summary>Reopens the summary of the last strategy run of this session.</summary>
        public async Task ShowLastStrategyExecutionSummary()
        {
            if (!CanShowLastStrategyExecutionSummary())
                return;

            if (lastExecutionSummary == null)
            {
                ShowNotification("Strategy Has Not Been Executed",
                    "There is no execution summary to show yet. Run the strategy from Strategy > Execute Strategy and this screen appears as soon as it finishes.",
                    "The summary covers the run made since AlveTro was started — it is cleared when the program is closed.");
                return;
            }

            await ShowStrategyExecutionSummary(true);
        }

        public bool CanShowLastStrategyExecutionSummary()
        {
            return DoButtonsWork && !strategyRunInProgress;
        }

        /// <summary>Reviews the active strategy with the AI assistant, offering to run the
        /// strategy first when no snapshot of its latest rules exists.</summary>
        public async Task ReviewStrategyWithAi()
        {
            try
            {
                // An unreadable settings service counts as AI being disabled.
                if (!(applicationSettingsService?.GetValue<bool>(ApplicationSettingKey.AiServicesEnabled, false) ?? false))
                {
                    MessageBoxService.Show("AI services are not enabled for this store.", "AI Strategy Review", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string strategy = globalFileConfigService.ActiveStrategyName;
                if (string.IsNullOrWhiteSpace(strategy))
                {
                    MessageBoxService.Show("Select or create a strategy before reviewing it.", "AI Strategy Review", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var reviewService = DI.Get<StrategyReviewService>();
                StrategyReviewService.StrategyReviewSnapshot? snapshot = null;
                if (reviewService != null)
                {
                    snapshot = await reviewService.LoadLatestSnapshotAsync(strategy);
                }

                // A missing snapshot, or a missing review service, means the review would have no
                // volume data. Yes runs the strategy instead and the review is left to the
                // summary's button. No carries on without the snapshot.
                if (snapshot == null)
                {
                    MessageBoxResult answer = MessageBoxService.Show(
                        "'" + strategy + "' hasn't been run since its rules last changed, so the review would be volume-blind.\n\nRun the strategy now? (After it runs, use the AI Review button on the summary.)\n\nYes = run now   •   No = review anyway   •   Cancel = stop",
                        "AI Strategy Review", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel)
                        return;

                    if (answer == MessageBoxResult.Yes)
                    {
                        // Tags the run so it is recorded as started from this prompt.
                        nextStrategyTriggerSource = "AiReviewPrompt";
                        await ExecuteStrategy();
                        return;
                    }
                }

                await RunStrategyReviewAsync(strategy);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ReviewStrategyWithAi failed");
            }
            finally
            {
                BringWindowToFront();
            }
        }

        private async Task RunStrategyReviewAsync(string strategy)
        {
            var aiService = DI.Get<IAiAssistantService>();
            // Without an assistant service the review does nothing and shows no message.
            if (aiService == null)
                return;

            ShowSplashScreen();
            SetSplashScreenState("Reviewing strategy with AI…");
            var progress = new Progress<string>(message => SetSplashScreenState("Reviewing strategy — " + message));

            AiRunResult? result = null;
            try
            {
                result = await aiService.RunAsync("AnalyzeStrategy",
                    "Review the pricing strategy \"" + strategy + "\" for this store. Call score_strategy (and the other strategy tools) and report per your instructions — lead with the scorecard.",
                    progress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "AI strategy review failed for {Strategy}", strategy);
                // A failure becomes a readable result, so the dialog below still opens.
                result = AiRunResult.Fail("The review could not be completed. Please try again.");
            }

            // The splash is hidden before the result dialog on both the success and failure paths.
            HideSplashScreen();

            var resultVm = DI.Get<AiResultViewModel>();
            resultVm.Title = "AI Strategy Review — " + strategy;
            resultVm.ResultText = result?.Text ?? "No result was returned.";
            BringWindowToFront();
            DialogService_StrategyAiResultView.ShowDialog(null, resultVm.Title, "Dialog", resultVm);
        }

        /// <summary>The custom group currently shown in the main grid, or null while a strategy
        /// runs or the grid shows something else.</summary>
        private LoadedCustomGroupState? LoadedCustomGroupForApply
        {
            get
            {
                // Apply is offered only while the grid shows custom groups and no strategy is
                // running. In any other state the stored group may not match what is on screen.
                if (executingStrategy || MainTableListType != MainTableListTypeEnum.CustomGroups)
                    return null;

                return _loadedCustomGroup;
            }
        }

        private async Task<List<mainTable>> QueryCustomGroupRowsAsync(string ruleText, List<string> skus)
        {
            var rows = new List<mainTable>();
            Dictionary<string, List<string>> storeNumbers = GetStoreNumbersSearchDictionary(ruleText);
            List<string> mainTablesToSearch = await databaseService.GetMainTablesToSearchAsync(storeNumbers);
            // When the store filter in the rule matches no table, the search falls back to the
            // tables returned for an empty filter rather than returning nothing.
            if (mainTablesToSearch.Count == 0)
            {
                mainTablesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
            }

            // Every SKU batch is queried against every table, so the result is the union over all
            // tables. The timeout is 600 seconds per query.
            for (int i = 0; i < skus.Count; i += SKU_BATCH_SIZE)
            {
                List<string> batch = skus.Skip(i).Take(SKU_BATCH_SIZE).ToList();
                foreach (string table in mainTablesToSearch)
                {
                    IEnumerable<mainTable> found = await databaseService.QueryAsync<mainTable>(
                        $"SELECT * FROM [{table}] WHERE SKU IN @Skus", new { Skus = batch }, 600, false) ?? new List<mainTable>();
                    rows.AddRange(found);
                }
            }

            return rows;
        }

        /// <summary>Applies the Future Price actions to every SKU of the loaded custom group in
        /// batches, then reloads the group into the main grid.</summary>
        private async Task ApplyLoadedCustomGroupAsync(LoadedCustomGroupState group, List<string> futurePriceActionList)
        {
            // Every application gets a G lock plus a strategy-step tag naming the group, appended
            // after the user's actions. The incoming list is copied, not changed.
            List<string> actions = [.. futurePriceActionList, "ACTIONLOCK~G", "ACTIONSTRATEGYSTEP~CustomGroup-" + group.GroupName];

            // Checked on the combined list. The appended lock/tag entries alone must not count as
            // something to apply.
            if (!FuturePriceActionListHelper.HasExecutablePricingAction(actions))
            {
                ShowNotification("Nothing to Apply",
                    "Custom Group '" + group.GroupName + "' has no price setting to apply. Choose a price level on the Future Price panel and try again.",
                    string.Empty);
                return;
            }

            Dictionary<string, List<string>> storeNumberDictionary = GetStoreNumbersSearchDictionary(group.RuleText);
            logger.LogInformation("Apply (loaded custom group): '{Group}', {SkuCount} SKUs, stores [{Stores}], actions [{Actions}]",
                group.GroupName,
                group.Skus.Count,
                storeNumberDictionary.Count > 0 ? string.Join(", ", storeNumberDictionary.SelectMany(x => x.Value)) : "ALL",
                string.Join(", ", actions));

            int skusUpdated = 0;
            // SKUs go out in batches of SKU_BATCH_SIZE. For example, 2,500 SKUs with a batch size
            // of 1,000 give offsets 0, 1,000 and 2,000, and the last batch holds 500.
            for (int offset = 0; offset < group.Skus.Count; offset += SKU_BATCH_SIZE)
            {
                // A fresh case-insensitive filter set for each batch, so SKUs from one batch never
                // carry into the next.
                var filters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                ConfigureFiltersForBatch(filters, group.Skus.Skip(offset).Take(SKU_BATCH_SIZE).ToList(), storeNumberDictionary);

                // Each batch gets its own copy of the action list.
                ApplyFuturePriceActionsResult result = await ApplyFuturePriceActionsAsync(actions.ToList(), false, filters, null);
                // Stops at the first failing batch. Batches already applied stay applied, and the
                // group is still reloaded below so the grid shows the actual state.
                if (result.Exception != null)
                {
                    logger.LogError(result.Exception, "Apply (loaded custom group) failed for '{Group}' at SKU offset {Offset}", group.GroupName, offset);
                    MessageBoxService?.ShowMessage("Applying Custom Group '" + group.GroupName + "' stopped with an error: " + result.Exception.Message,
                        "Apply Custom Group", MessageButton.OK, MessageIcon.Error);
                    break;
                }

                // A negative RecordsUpdated is counted as zero, so the logged total never goes
                // down.
                skusUpdated += Math.Max(result.RecordsUpdated, 0);
            }

            logger.LogInformation("Apply (loaded custom group): '{Group}' updated {Count} rows", group.GroupName, skusUpdated);

            // The group is reread from the database rather than patched in memory, so the grid
            // shows the prices as they were written.
            ShowSplashScreen();
            SetSplashScreenState("Loading Custom Group: " + group.GroupName + "...");
            try
            {
                List<mainTable> rows = await QueryCustomGroupRowsAsync(group.RuleText, group.Skus);
                // The list type is set before the rows so LoadedCustomGroupForApply sees
                // CustomGroups again.
                MainTableListType = MainTableListTypeEnum.CustomGroups;
                MainTableList = GenerateMainTableViewModelsFrommainTableList(rows);
            }
            finally
            {
                HideSplashScreen();
            }

            RaisePropertyChanged(nameof(RecordCountText));
        }

        internal BackgroundJobType CurrentPipelineJobType { get; set; }

        internal bool SuppressPostProcessingDrain { get; set; }

        internal bool posIngestBuiltMainTables { get; set; }

        /// <summary>Names of the post-processing steps still queued, in step order.</summary>
        internal IReadOnlyList<string> QueuedPostProcessingStepNames()
        {
            if (PostUpdateProcessingSteps != null)
            {
                // Sorted by the enum's underlying value, which is what defines step order here.
                return [.. PostUpdateProcessingSteps.OrderBy(x => x).Select(x => x.ToString())];
            }

            return [];
        }

        /// <summary>Queues the named post-processing steps again; names unknown to this build
        /// are skipped with a warning.</summary>
        internal void RestoreQueuedPostProcessingSteps(IEnumerable<string> stepNames)
        {
            foreach (string stepName in stepNames)
            {
                // Parsing ignores case. Enum.TryParse also accepts a numeric string, even one that
                // matches no defined step.
                if (Enum.TryParse<PostUpdateProcessingStepType>(stepName, true, out var step))
                {
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(step, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                }
                else
                {
                    // An unknown name is dropped rather than failing the whole restore, so the
                    // other steps still get queued.
                    logger?.LogWarning("Parked post-processing step '{Step}' is not known to this build; skipping it.", stepName);
                }
            }
        }

        internal Task DrainPostProcessingAsync()
        {
            return ProcessStepsAfterPopulateMainDataset();
        }

        /// <summary>The Background Job Monitor setting; treated as off when settings can't be read.</summary>
        private bool BackgroundFeatureEnabled
        {
            get
            {
                try
                {
                    // Any failure reading settings counts as "off", so background features never
                    // start on an unreadable configuration.
                    return applicationSettingsService.GetValue<bool>(ApplicationSettingKey.BackgroundJobMonitorEnabled, false);
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "BackgroundFeatureEnabled: settings unavailable, treating as disabled");
                    return false;
                }
            }
        }

        /// <summary>
        /// Resolved on every access, not cached.
        /// </summary>
        private IBackgroundJobStatusService BackgroundJobStatusService => serviceProvider.GetRequiredService<IBackgroundJobStatusService>();

        private IBackgroundJobLockService BackgroundJobLockService => serviceProvider.GetRequiredService<IBackgroundJobLockService>();

        private IBackgroundJobRunHistoryService BackgroundJobRunHistoryService => serviceProvider.GetRequiredService<IBackgroundJobRunHistoryService>();

        // ------------- BACKGROUND JOB MONITOR: public surface for the banner -------------

        public virtual bool BackgroundJobBannerVisible { get; set; }
        public virtual bool BackgroundJobBannerIsSuccess { get; set; }
        public virtual bool BackgroundJobBannerIsError { get; set; }

        /// <summary>
        /// True when the most recent background cycle ended in a state the user has to act on.
        /// </summary>
        public virtual bool BackgroundJobBannerIsActionRequired { get; set; }

        /// <summary>True while a pipeline leg is running on this PC.</summary>
        public virtual bool IsPipelineBusy { get; set; }

        /// <summary>Counts from the most recent background cycle; null until a cycle has
        /// reported them.</summary>
        public int? LastRunRecordsRead { get; set; }
        public int? LastRunRecordsAdded { get; set; }
        public int? LastRunRecordsUpdated { get; set; }
        public int? LastRunRecordsDeleted { get; set; }

        /// <summary>
        /// Blank the last-run counts so a later run doesn't show the totals of a previous one.
        /// </summary>
        public void ResetLastRunCounts()
        {
            // Null means "not reported", not zero, so the banner can tell an empty run from a
            // missing one.
            LastRunRecordsRead = null;
            LastRunRecordsAdded = null;
            LastRunRecordsUpdated = null;
            LastRunRecordsDeleted = null;
        }

        /// <summary>
        /// Persists this executable's full path and the installed version into
        /// ApplicationSetting so the background service can find the GUI exe. Best-effort:
        /// any exception is swallowed with a debug log.
        /// </summary>
        public void PersistExePathForBackgroundService()
        {
            try
            {
                // ProcessPath can be null or empty; in that case no path is written, but the
                // version still is.
                string? exePath = System.Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    // Not awaited. Only exceptions thrown synchronously reach the catch below.
                    _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.AlveTroExePath, exePath);
                }

                _ = applicationSettingsService.SetValueAsync(
                        ApplicationSettingKey.AlveTroInstalledVersion,
                        AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer);
            }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Could not persist AlveTroExePath / installed version");
            }
        }

        /// <summary>
        /// Self-heal for the background service's stop/start privilege grant. If the service is
        /// installed but the grant is missing, repair it (one elevation prompt, at most once a
        /// day) and record whether the grant is now present. Skipped once the grant was verified.
        /// </summary>
        public void EnsureBackgroundServiceStartStopGrant()
        {
            if (IsHeadless || !BackgroundFeatureEnabled)
                return;

            // Fast path: a previous successful check marked the grant healthy.
            bool alreadyVerified = applicationSettingsService.GetValue<bool>(
                ApplicationSettingKey.BackgroundServiceGrantVerified, false);
            // Once verified the check never runs again. Both "not installed" and "couldn't verify"
            // leave the flag unset, so those cases are retried on a later launch.
            if (alreadyVerified)
                return;

            // Runs off the UI thread because the service queries and the elevated repair can
            // block.
            Task.Run(() =>
            {
                try
                {
                    var ctrl = serviceProvider.GetService<BackgroundWindowsServiceController>();
                    // Not installed → there is nothing to grant. Leave the flag unset so we re-check later.
                    if (ctrl is null || ctrl.GetStatus() == BackgroundServiceStatus.NotInstalled)
                        return;

                    bool? present = ctrl.IsAuServiceGrantPresent();
                    // A grant that is already present is only recorded; no prompt is shown.
                    if (present == true)
                    {
                        applicationSettingsService.SetValue(
                            ApplicationSettingKey.BackgroundServiceGrantVerified, true);
                        return;
                    }
                    // null = couldn't verify; leave the flag unset so we re-check on a later startup.
                    if (present is null)
                        return;

                    // Throttle: a user who declines the elevation prompt is asked at most once per 24 h.
                    DateTime lastAttemptUtc = applicationSettingsService.GetValue<DateTime>(
                        ApplicationSettingKey.BackgroundServiceGrantLastAttemptUtc, DateTime.MinValue);
                    // A missing timestamp defaults to DateTime.MinValue, so the first attempt
                    // always passes. After an attempt at 09:00 UTC, the next one can come no
                    // earlier than 09:00 UTC the following day.
                    if (DateTime.UtcNow - lastAttemptUtc < TimeSpan.FromDays(1))
                        return;
                    // Stamped before elevating, so a declined or failed prompt still counts as
                    // this day's attempt. The relocation check below uses the same timestamp, so
                    // an attempt by either one holds off the other for a day.
                    applicationSettingsService.SetValue(
                        ApplicationSettingKey.BackgroundServiceGrantLastAttemptUtc, DateTime.UtcNow);

                    logger?.LogInformation("Background service is missing the silent-update/uninstall grant; repairing (one-time elevation).");

                    ctrl.ApplyAuServiceGrant();

                    // Re-check so the flag reflects what actually got applied; an unverifiable
                    // result counts as not proven.
                    bool? nowPresent = ctrl.IsAuServiceGrantPresent();
                    // Anything but a confirmed true stores false, so the next launch tries again
                    // once the day has passed.
                    applicationSettingsService.SetValue(
                        ApplicationSettingKey.BackgroundServiceGrantVerified, nowPresent == true);
                }
                catch (Exception ex)
                {
                    logger?.LogDebug(ex, "Background service start/stop grant self-heal failed");
                }
            });
        }

        /// <summary>
        /// Moves a background service that still runs from the program folder (where it blocks
        /// updates) out of it via an elevated reinstall, at most once a day. A service already
        /// outside the folder only gets its binaries synced.
        /// </summary>
        public void EnsureBackgroundServiceRelocated()
        {
            if (IsHeadless)
                return;

            Task.Run(() =>
            {
                try
                {
                    var ctrl = serviceProvider.GetService<BackgroundWindowsServiceController>();
                    // No service / not decidable from this session → nothing to migrate.
                    if (ctrl is null || ctrl.GetStatus() == BackgroundServiceStatus.NotInstalled)
                        return;

                    // Null means the location could not be determined; nothing is changed and the
                    // check repeats on a later launch.
                    bool? inFolder = ctrl.IsServiceRunningFromInstallFolder();
                    if (inFolder is null)
                        return;

                    // A service already outside the folder only needs its binaries brought up to
                    // date. The flag is then set true, and no elevation is needed.
                    if (inFolder == false)
                    {
                        ctrl.SyncServiceBinaries(isGuiUpdate: false);
                        applicationSettingsService.SetValue(
                            ApplicationSettingKey.BackgroundServiceInstallRelocated, true);
                        return;
                    }

                    // The service runs from the folder, so a stale "relocated" flag is cleared.
                    bool verified = applicationSettingsService.GetValue<bool>(
                        ApplicationSettingKey.BackgroundServiceInstallRelocated, false);
                    // The service runs from the folder, so a stale "relocated" flag is cleared.
                    if (verified)
                    {
                        applicationSettingsService.SetValue(
                            ApplicationSettingKey.BackgroundServiceInstallRelocated, false);
                    }

                    // Throttle so a user who declines the elevation prompt isn't asked on every launch.
                    DateTime lastAttemptUtc = applicationSettingsService.GetValue<DateTime>(
                        ApplicationSettingKey.BackgroundServiceGrantLastAttemptUtc, DateTime.MinValue);
                    if (DateTime.UtcNow - lastAttemptUtc < TimeSpan.FromDays(1))
                        return;
                    applicationSettingsService.SetValue(
                        ApplicationSettingKey.BackgroundServiceGrantLastAttemptUtc, DateTime.UtcNow);

                    logger?.LogInformation("Background service still runs from the program folder, where it blocks updates; moving it out (one-time elevation).");

                    // The result is stored as reported, so a failed move leaves the flag false for
                    // a retry after the throttle period.
                    bool relocated = ctrl.RelocateInstalledService();
                    applicationSettingsService.SetValue(
                        ApplicationSettingKey.BackgroundServiceInstallRelocated, relocated);
                }
                catch (Exception ex)
                {
                    logger?.LogDebug(ex, "Background service relocation check failed");
                }
            });
        }

        /// <summary>
        /// Begin the watcher if it is not running yet.
        /// </summary>
        public void StartBackgroundJobMonitor()
        {
            EnsureBackgroundMonitorRunning();
        }

        /// <summary>
        /// Starts polling the background job status, unless headless, already running, or the
        /// background feature is off.
        /// </summary>
        public void EnsureBackgroundMonitorRunning()
        {
            // A non-null timer means the monitor is already running; this keeps repeated calls
            // from adding a second timer.
            if (IsHeadless || backgroundJobTimer != null)
                return;

            // When the Background Job Monitor setting is off, the watcher never starts.
            if (!BackgroundFeatureEnabled)
                return;

            // Marks when this watcher started.
            monitorStartedUtc = DateTime.UtcNow;
            backgroundJobTimer = new DispatcherTimer { Interval = FastPoll };
            // Each tick awaits its own poll. Ticks are not serialized, so a slow poll can overlap
            // the next one.
            backgroundJobTimer.Tick += async (_, _) => await PollBackgroundJobStatusAsync();
            // After starting the timer, the method polls once right away and does not await it, so
            // a run already in progress shows up before the first tick.
            backgroundJobTimer.Start();

            // Poll once right away so a run already in flight is picked up without waiting a tick.
            PollBackgroundJobStatusAsync();
        }
    }
}
