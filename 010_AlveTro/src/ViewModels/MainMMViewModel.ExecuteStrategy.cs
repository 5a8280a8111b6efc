using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using AlveTro.Services.Ai.Strategy;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using LoggerExtensions = Microsoft.Extensions.Logging.LoggerExtensions;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase
    {
        public async Task ExecuteStrategy()
        {
            // Resolve the trigger first — the entry log and the re-run checks
            // below key off it.
            var resolvedTriggerSource =
                nextStrategyTriggerSource != "Unattributed"
                    ? nextStrategyTriggerSource
                    : (IsHeadless ? "Headless" : nextStrategyTriggerSource);
            // Clamped at zero so a system clock set backwards between runs never yields a negative
            // gap, which would otherwise pass the under-300 and under-120 checks as a very recent
            // run. Example: previous run ended at 10:00:00 and now reads 09:59:50, giving -10,
            // clamped to 0.
            int? secondsSinceLast = lastStrategyRunEndedAt.HasValue
                ? (int?)Math.Max(0, (DateTime.Now - lastStrategyRunEndedAt.Value).TotalSeconds)
                : null;
            logger.LogInformation(
                "ExecuteStrategy entry: trigger={Trigger} secondsSinceLastRun={Seconds} strategy='{Strategy}' runInProgress={InProgress}",
                resolvedTriggerSource, secondsSinceLast, globalFileConfigService.ActiveStrategyName, strategyRunInProgress);
            // Any run within five minutes of the previous one logs the call stack, whether or not
            // it is blocked below, so an unexpected second trigger can be traced to its caller.
            if (secondsSinceLast.HasValue && secondsSinceLast.Value < 300)
            {
                logger.LogWarning(
                    "Strategy re-run {Seconds}s after the previous one (trigger={Trigger}). Call site:{NewLine}{StackTrace}",
                    secondsSinceLast.Value, resolvedTriggerSource, Environment.NewLine, Environment.StackTrace);
            }

            // Early return BEFORE any state mutation if the buttons are disabled
            // or another strategy execution is already in flight.
            if (!DoButtonsWork) return;
            // This check and its flag set further down both run on the calling thread with no
            // await between them, so a second invocation arriving while the first is still running
            // returns here instead of starting a second pipeline.
            if (strategyRunInProgress) return;

            // An unattributed re-run shortly after the previous run discards the
            // results still on screen, so the operator is asked first. Done before
            // the state mutation below, so a decline leaves nothing to unwind.
            if (resolvedTriggerSource == "Unattributed"
                && secondsSinceLast.HasValue && secondsSinceLast.Value < 120)
            {
                var choice = MessageBoxService.Show(
                    $"'{globalFileConfigService.ActiveStrategyName}' finished {secondsSinceLast} seconds ago" +
                    " and its results are still on screen.\n\n" +
                    "Running it again discards those results and starts over.\n\n" +
                    "Run it again?",
                    "Run Strategy Again?",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                logger.LogInformation(
                    "Strategy re-run confirmation after {Seconds}s answered {Choice}",
                    secondsSinceLast, choice);
                if (choice != System.Windows.MessageBoxResult.Yes) return;
            }

            // Stored only after every early return, so a declined or blocked invocation never
            // overwrites the source recorded for a run already in flight.
            currentStrategyTriggerSource = resolvedTriggerSource;

            secondsSinceLastStrategyRun = secondsSinceLast;
            // Set before the try so the finally always clears it, even when a check inside the try
            // returns early or something throws.
            strategyRunInProgress = true;
            RaiseExecuteStrategyCanExecuteChanged();
            // True only once a pipeline actually ran to the end. Any throw or
            // bail must NOT stamp "finished".
            var strategyActuallyRan = false;
            // Tracks whether THIS invocation currently owns heavyPipelineGate,
            // so the finally only releases a gate that was actually acquired.
            bool pipelineGateAcquired = false;
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Preparing Strategy...");

                // This is only a status message; the actual wait is the gate acquisition below,
                // which blocks until the drain releases it.
                if (_isProcessingSteps)
                {
                    LoggerExtensions.LogInformation(logger, "ExecuteStrategy waiting for the post-processing drain to finish");
                    SetSplashScreenState("Waiting for background processing to finish…");
                }

                // Serialize against other heavy pipeline operations.
                await heavyPipelineGate.WaitAsync();
                // Set on the line right after the await succeeds, so if the wait throws the
                // finally does not release a gate this call never held, which would push the
                // semaphore count above its limit.
                pipelineGateAcquired = true;

                await pricingStrategyService.EnsureInitializedAsync();
                if (string.IsNullOrEmpty(globalFileConfigService.ActiveStrategyName))
                {
                    HideSplashScreen();
                    MessageBoxService.Show("You must create/select a strategy before you can execute!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SetSplashScreenState("Checking Main Tables...");

                // An empty filter dictionary is passed, so the lookup is not narrowed by any
                // selection.
                List<string> mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
                // Selections are cleared before the table check, so even a bail-out for missing
                // tables leaves the selection controls reset.
                ResetAllSelectionControls();
                if (!MainTablesAreValid(mainTableNamesToSearch))
                {
                    HideSplashScreen();
                    MessageBoxService.Show("Main Tables do NOT exist.  Typically this indicates that data must be rebuilt or re-imported!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Warn if no vendor catalog data exists — running a strategy
                // without source data may produce incomplete results.
                if (!await HasVendorDataAsync())
                {
                    HideSplashScreen();
                    var vendorName = applicationSettingsService?.PrimaryVendorName ?? "Vendor";
                    var userChoice = MessageBoxService.Show(
                        $"No {vendorName} catalog data was found in the database.\n\n" +
                        $"Running a strategy without vendor data may produce incomplete or incorrect results.\n\n" +
                        $"Do you want to continue anyway?",
                        "No Vendor Data",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    // Any answer other than Yes, including closing the dialog, cancels the run;
                    // the splash is already hidden, so nothing else needs undoing.
                    if (userChoice != MessageBoxResult.Yes)
                        return;
                    // User confirmed — restore splash so the run can proceed.
                    ShowSplashScreen();
                }

                SetSplashScreenState("Validating Strategy...");
                if (!await ValidateStrategySelectionBoxesAsync())
                {
                    HideSplashScreen();
                    return;
                }

                SetSplashScreenState("Loading Pricing Strategy");
                await ExecuteStrategyList(mainTableNamesToSearch);

                // Set only after ExecuteStrategyList returns without throwing, and that method
                // returns normally even when a step stops processing or the operator cancels, so
                // such runs are still stamped as finished in the finally block.
                strategyActuallyRan = true;
                strategyResultsAvailable = true;
                ShowSplashScreenImmediate("Finalizing strategy…");

                await RebuildSelectionBoxAsync(MainTableFieldTypeEnum.Pricing);
                SetSplashScreenState("Preparing summary…");

                // The review snapshot is taken for headless and interactive runs alike; only the
                // comparison snapshot and the dialogs depend on suppressRunCompletionUi.
                await CaptureStrategyReviewSnapshotAsync();

                // Headless callers skip the comparison snapshot and the popups so
                // automated runs terminate without anyone clicking through dialogs.
                if (!suppressRunCompletionUi)
                {
                    await CaptureStrategyComparisonSnapshotIfEnabledAsync();

                    var userDismissedSummary = await ShowStrategyExecutionSummary(false);
                    // The changed-items view opens only when the summary reports that the operator
                    // did not dismiss it.
                    if (!userDismissedSummary)
                    {
                        ShowSplashScreenImmediate("Loading changed items…");
                        await ShowGreaterThanZeroAsync();
                    }
                }

                return;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                // Shows the full exception text, including the stack trace, rather than only the
                // message that was logged.
                MessageBoxService.Show(ex.ToString());
                return;
            }
            finally
            {
                // Cleared before the gate is released, so a caller that gets the gate next never
                // finds the in-progress flag still set from this run.
                strategyRunInProgress = false;
                if (pipelineGateAcquired)
                {
                    heavyPipelineGate.Release();
                }
                // Only a run that actually finished is stamped as the last run.
                if (strategyActuallyRan)
                {
                    lastStrategyRunEndedAt = DateTime.Now;
                }
                // The trigger source and the headless suppression flag are reset after every
                // invocation that gets this far, so each must be set again before the next call;
                // otherwise that call is treated as Unattributed with its UI shown.
                nextStrategyTriggerSource = "Unattributed";
                suppressRunCompletionUi = false;
                // Raised again after the flags are reset so the bound buttons re-enable as soon as
                // the run ends, including runs that ended early.
                RaiseExecuteStrategyCanExecuteChanged();
                HideSplashScreen();
            }
        }

        /// <summary>
        /// Re-raises CanExecute for the strategy-related commands so the buttons
        /// enable/disable together.
        /// </summary>
        private void RaiseExecuteStrategyCanExecuteChanged()
        {
            this.RaiseCanExecuteChanged(x => x.ExecuteStrategy());
            this.RaiseCanExecuteChanged(x => x.ExecuteStrategyFromMenu());
            this.RaiseCanExecuteChanged(x => x.ShowSkusNotInStrategy());
            this.RaiseCanExecuteChanged(x => x.ExportSkusNotPricedAsync());
            this.RaiseCanExecuteChanged(x => x.ShowLastStrategyExecutionSummary());
        }

        #region Strategy Execution Summary (PM-PR-06)

        /// <summary>
        /// Capture a per-strategy review snapshot at run finish.
        /// Best-effort; a failure here must never bubble out of the run.
        /// </summary>
        private async Task CaptureStrategyReviewSnapshotAsync()
        {
            try
            {
                // The service is resolved only when needed and may be absent; a null result skips
                // the snapshot rather than failing the run.
                var service = AlveTro.Extensions.DI.Get<StrategyReviewService>();
                if (service == null) return;
                await service.ReviewAndPersistAsync(
                    globalFileConfigService.ActiveStrategyName,
                    DateTime.Now);
            }
            catch (Exception ex)
            {
                LoggerExtensions.LogWarning(logger, ex,
                    "Strategy-review snapshot capture failed (non-fatal)");
            }
        }

        /// <summary>
        /// Gated wrapper around <see cref="CaptureStrategyComparisonSnapshotAsync"/>
        /// so an application setting can disable the comparison snapshot.
        /// Default ON — every run captures the snapshot.
        /// </summary>
        private async Task CaptureStrategyComparisonSnapshotIfEnabledAsync()
        {
            // A missing settings service and an unset key both count as enabled.
            var enabled = applicationSettingsService?
                              .GetValue<bool>(ApplicationSettingKey.EnableStrategyComparisonSnapshot, true)
                          ?? true;
            if (!enabled)
            {
                return;
            }
            var strategyName = globalFileConfigService.ActiveStrategyName;
            if (string.IsNullOrEmpty(strategyName)) return;
            // Uses the summary that the finalize block in ExecuteStrategyList stored for this run;
            // if building it failed, this may be the previous run's summary or null.
            await CaptureStrategyComparisonSnapshotAsync(strategyName, lastExecutionSummary);
        }

        /// <summary>
        /// Count the SKUs left unpriced in each main table, split by missing cost
        /// and untouched by any rule. Returns an empty report on query error.
        /// </summary>
        private async Task<AlveTro.Common.Models.UnpricedSkuReport> BuildUnpricedSkuReportAsync(
            List<string> mainTableNamesToSearch)
        {
            var report = new AlveTro.Common.Models.UnpricedSkuReport();
            try
            {
                // The effective cost takes StoreCost first, then Cost, treating zero and NULL
                // alike. Example: StoreCost 0 and Cost 4.50 give 4.50, while StoreCost NULL and
                // Cost 0 give 0, which is counted as NoCost.
                const string effectiveCost = "COALESCE(NULLIF(StoreCost,0), NULLIF(Cost,0), 0)";
                foreach (var mainTableName in mainTableNamesToSearch)
                {
                    // Doubling any closing bracket keeps the name inside the bracketed identifier
                    // below, so a table name containing "]" cannot end the identifier early.
                    var safeTableName = mainTableName.Replace("]", "]]");
                    var sql = $@"
SELECT COUNT(*) AS Unpriced,
       ISNULL(SUM(CASE WHEN {effectiveCost} = 0 THEN 1 ELSE 0 END), 0) AS NoCost,
       ISNULL(SUM(CASE WHEN {RoundingSql.NoRuleTouchedPredicate()} THEN 1 ELSE 0 END), 0) AS NoRule
FROM [{safeTableName}]
WHERE {RoundingSql.UnpricedPredicate(effectiveCost)};";
                    // A 600-second command timeout, because these counts scan whole main tables.
                    var counts = await databaseService.QueryFirstOrDefaultAsync<UnpricedCountRow>(sql, null, 600);
                    // Tables with nothing unpriced are left out, so an empty report means either
                    // everything was priced or the first query failed.
                    if (counts != null && counts.Unpriced > 0)
                    {
                        report.Tables.Add(new AlveTro.Common.Models.UnpricedSkuTableCount(
                            mainTableName, counts.Unpriced, counts.NoCost, counts.NoRule));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, but the tables counted before it are still in the
                // report that is returned.
                LoggerExtensions.LogWarning(logger, ex, "Unable to build unpriced-SKU report");
            }
            return report;
        }

        /// <summary>
        /// List other strategies (excluding the active one + excluding the special
        /// SKUCOUNTS metadata row + Custom Groups / Sku Level Exceptions rows) that have
        /// at least one Rule row. Used by the empty-run notice to tell the operator
        /// "your strategy didn't change anything; did you mean one of these instead?".
        ///
        /// <para>Returns empty on query error — the operator still sees the
        /// zero-affected notice without an alternative.</para>
        /// </summary>
        private async Task<List<string>> GetOtherStrategiesWithRulesAsync(string activeStrategy)
        {
            try
            {
                // Strategy names come from the distinct Name values of STRATEGIES rows, leaving
                // out the placeholder, Custom Groups and Sku Level Exceptions keys, so a strategy
                // counts only when it has at least one ordinary rule row.
                var result = await databaseService.QueryAsync<string>(@"SELECT DISTINCT [Name] FROM GlobalFileConfig
                  WHERE Section = 'STRATEGIES'
                    AND LEN(ISNULL([Name], '')) > 0
                    AND [Name] <> 'SKUCOUNTS'
                    AND [Name] <> @ActiveStrategy
                    AND [Key] NOT IN ('PLACEHOLDER', 'Custom Groups', 'Sku Level Exceptions')
                  ORDER BY [Name]",
                    new { ActiveStrategy = activeStrategy ?? string.Empty });

                return result ?? new List<string>();
            }
            catch (Exception ex)
            {
                LoggerExtensions.LogWarning(logger, ex, "Could not list other strategies with rules for the empty-run notice");
                return new List<string>();
            }
        }

        private async Task ExecuteStrategyList(List<string> mainTableNamesToSearch)
        {
            var strategyStartTime = DateTime.Now;
            // -1 means no net-priced count was produced; the value is passed unchanged into the
            // log and the summary when no later step sets it.
            _netPricedSkuCount = -1;
            bool continueProcessing = true;
            List<StrategyProcessingStepResult> strategyProcessingStepResults = new();
            await InitializeAuditFuturePriceStepsTableAsync();

            // Filter out special strategies (they are auto-injected as final steps)
            var steplist = pricingStrategyService.CurrentStrategySteps
                .Where(x => x.IsSpecial == false)
                .ToList();

            // Pre-compute total steps including special strategies
            int totalSteps = steplist.Count + 2; // +2 for Custom Pricing Groups and Sku Level Exceptions

            // Initialize strategy execution logging
            try
            {
                await strategyExecutionLoggerService.StartStrategyExecutionAsync(ActiveStrategy, totalSteps);
                logger.LogInformation(
                    "🚀 Strategy execution started: {StrategyName} with {RuleSteps} rule step(s) (+2 special phases = {TotalSteps})",
                    ActiveStrategy, steplist.Count, totalSteps);
                // An empty strategy prices nothing — name the non-run so the log shows it.
                if (steplist.Count == 0)
                {
                    logger.LogWarning("Strategy '{StrategyName}' has no pricing rule steps — execution will not price any SKUs. The strategy is empty or its rules are missing.", ActiveStrategy);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to initialize strategy execution logging, continuing without detail logs");
                // Continue execution even if logging fails
            }

            try
            {
                await InitializeStrategyExecutionAsync();

                // Initialize progress with total steps
                SetSplashScreenProgress(0, totalSteps);

                // Use MessageRotator for consistent message management and threading
                using var messageRotator = CreateMessageRotator(totalSteps);
                
                // Start the message rotator for timeout messages
                messageRotator.Start();

                try
                {
                    // Execute regular strategy steps
                    var regularStepsResult = await ExecuteRegularStrategyStepsAsync(
                        steplist, totalSteps, strategyProcessingStepResults, messageRotator, mainTableNamesToSearch);
                    
                    continueProcessing = regularStepsResult;
                    // Returning here skips the remaining phases and
                    // FinalizeStrategyExecutionAsync, but the finally below still builds the
                    // report and summary, with continueProcessing false.
                    if (!continueProcessing) return;

                    // Execute Custom Pricing Groups (special step)
                    var customGroupsResult = await ExecuteCustomGroupsAsync(
                        steplist.Count, totalSteps, strategyProcessingStepResults, messageRotator);
                    
                    continueProcessing = customGroupsResult;
                    if (!continueProcessing) return;

                    // Execute Sku Level Exceptions (special step)
                    await ExecuteSkuExceptionsAsync(
                        steplist.Count + 1, totalSteps, strategyProcessingStepResults, messageRotator);

                    // Finalize strategy execution
                    await FinalizeStrategyExecutionAsync(strategyProcessingStepResults, mainTableNamesToSearch, continueProcessing);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation was requested by the operator.
                    continueProcessing = false;
                    HandleStrategyExecutionCancellation();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "❌ Strategy execution failed with exception: {Message}", ex.Message);
                    continueProcessing = false;
                    // The error dialog has its own try, so a failure to show it cannot replace the
                    // original exception or skip the finally block.
                    try
                    {
                        HideSplashScreen();
                        MessageBoxService.ShowMessage(
                            "Strategy execution encountered an error:\n\n" + ex.Message +
                            "\n\nThe strategy has been stopped. Check the log file for details.",
                            "Strategy Execution Error",
                            MessageButton.OK,
                            MessageIcon.Error);
                    }
                    catch (Exception dlgEx)
                    {
                        logger.LogWarning(dlgEx, "Failed to show strategy error dialog to user");
                    }
                }
            }
            finally
            {
                // Calculate total execution time
                var totalDuration = DateTime.Now - strategyStartTime;

                // Determine termination reason if not successful
                string terminationReason = null;
                // A termination reason is built when a phase asked to stop, threw or was
                // cancelled, all of which leave continueProcessing false.
                if (!continueProcessing)
                {
                    var lastFailedStep = strategyProcessingStepResults.LastOrDefault(r => r.Exception != null);
                    // This exact message marks a step the operator chose to stop after it failed
                    // to load; this check depends on matching that text exactly.
                    if (lastFailedStep?.Exception?.Message == "Unable to Load Step")
                    {
                        terminationReason = $"User chose to terminate after step '{lastFailedStep.Name}' failed to load";
                    }
                    else if (lastFailedStep != null)
                    {
                        terminationReason = $"Step '{lastFailedStep.Name}' failed: {lastFailedStep.Exception?.Message}";
                    }
                    else
                    {
                        terminationReason = "Execution terminated - reason unknown";
                    }
                }

                // Complete strategy execution logging
                try
                {
                    // Build the unpriced report before completing the log so the summary
                    // includes it even if a step threw.
                    var unpricedSkuReport = await BuildUnpricedSkuReportAsync(mainTableNamesToSearch);

                    var totalSkusAffected = strategyProcessingStepResults.Sum(r => r.SkusAffected);

                    // Alternatives notice: only when the active strategy produced zero changes.
                    var otherStrategiesWithRules = totalSkusAffected == 0
                        ? await GetOtherStrategiesWithRulesAsync(ActiveStrategy)
                        : new List<string>();

                    await strategyExecutionLoggerService.CompleteStrategyExecutionAsync(
                        strategyProcessingStepResults,
                        totalDuration,
                        continueProcessing,
                        terminationReason,
                        unpricedSkuReport,
                        _skuExceptionConflictsNotApplied,
                        steplist.Count,
                        otherStrategiesWithRules,
                        _netPricedSkuCount);

                    lastExecutionSummary = new StrategyExecutionSummaryData(
                        ActiveStrategy ?? string.Empty,
                        strategyStartTime + totalDuration,
                        totalDuration,
                        continueProcessing,
                        terminationReason,
                        strategyProcessingStepResults.ToList(),
                        unpricedSkuReport,
                        steplist.Count,
                        otherStrategiesWithRules,
                        _netPricedSkuCount);
                    // Profit metrics are cleared so they are computed again from the new summary.
                    lastProfitMetrics = null;
                    // Sent through the dispatcher because this code may be running after an await,
                    // off the UI thread.
                    ExecuteOnDispatcher(
                        () => this.RaiseCanExecuteChanged(x => x.ShowLastStrategyExecutionSummary()),
                        DispatcherPriority.Normal);

                    // Log strategy execution completion
                    if (continueProcessing)
                    {
                        logger.LogInformation(
                            "✅ Strategy '{StrategyName}' completed in {Duration}. SKUs affected: {SkusAffected:N0}. Detail log: {DetailLog}",
                            ActiveStrategy,
                            FormatDuration(totalDuration),
                            totalSkusAffected,
                            strategyExecutionLoggerService.GetCurrentDetailLogPath());
                    }
                    else
                    {
                        logger.LogWarning(
                            "⚠️ Strategy '{StrategyName}' terminated after {Duration}. Reason: {Reason}. Detail log: {DetailLog}",
                            ActiveStrategy,
                            FormatDuration(totalDuration),
                            terminationReason ?? "Unknown",
                            strategyExecutionLoggerService.GetCurrentDetailLogPath());
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to complete strategy execution logging");
                    // Continue execution even if logging fails
                }

                // Post-strategy tracking runs fire-and-forget on a thread-pool
                // thread so it cannot extend the run or block the UI thread.
                // `strategyEndTime` is recorded before the dispatch so the reported
                // elapsed time reflects actual strategy work.
                var strategyEndTime = DateTime.Now;
                // The task is deliberately not awaited, and it captures the same results list that
                // the summary was copied from.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await PostStrategyExecutionTrackingAsync(
                            strategyStartTime, strategyEndTime,
                            strategyProcessingStepResults, continueProcessing, terminationReason);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Failed to post strategy execution to cloud");
                    }
                });

                // Analyze query performance with Query Store
                try
                {
                    var analysis = await queryStoreDiagnosticsService.AnalyzeStrategyPerformanceAsync(
                        strategyStartTime);
                    if (analysis != null)
                    {
                        // Log performance findings to execution detail
                        await strategyExecutionLoggerService.LogPerformanceAnalysisAsync(analysis);

                        if (analysis.HasSignificantFindings)
                        {
                            logger.LogWarning(
                                "Performance optimization opportunities found: {SlowQueries} slow queries, {MissingIndexes} missing index recommendations",
                                analysis.SlowQueries.Count, analysis.MissingIndexes.Count);
                        }

                        // Auto-create high-impact indexes (disabled in single-main table mode).
                        if (analysis.MissingIndexes.Count > 0 && !databaseService.UseSingleMainTable)
                        {
                            var indexesCreated = await queryStoreDiagnosticsService.AutoCreateHighImpactIndexesAsync();
                            if (indexesCreated > 0)
                            {
                                logger.LogInformation(
                                    "Auto-created {Count} missing index(es) after strategy execution",
                                    indexesCreated);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to analyze query performance");
                    // Continue execution even if performance analysis fails
                }

                // Runs on every path through this method, including early returns, cancellation
                // and errors, after all logging and summary work.
                CleanupStrategyExecution(continueProcessing, strategyProcessingStepResults);
            }
        }

        #region Strategy Execution Helper Methods

        private async Task InitializeStrategyExecutionAsync()
        {
            logger.LogInformation("Begin Execute Strategy");

            // Old margin rule text is upgraded before the steps are read for execution.
            await UpdateOldMarginRuleTextAsync();

            // Reset UI/state
            MainTableList = new ObservableCollection<MainTableViewModel>();
            ShowSplashScreenImmediate("Loading Strategy");
            EnableSplashScreenCancel("strategy execution", true);

            executingStrategy = true;
            strategyErrorActionForExecution = null;
            executionVendorSkusAffectedFlag = StrategyExecutionVendorSkusAffectedFlag.None;
            strategyCounts.Clear();

            // Refresh rounding schemes cache before strategy execution.
            logger.LogInformation("Refreshing rounding schemes cache...");
            try
            {
                await roundingSchemeService.RefreshSchemeCacheAsync();
                logger.LogInformation("✓ Rounding schemes cache refreshed - {Count} schemes loaded", roundingSchemeService.RoundingSchemes?.Count ?? 0);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "⚠️ Failed to refresh rounding schemes cache, using existing cache");
                // Continue with existing cache rather than failing the strategy
            }

            SetSplashScreenState("Clearing Strategy History");

            logger.LogInformation("Begin Reset FuturePrice To $0.00");
            // Every future price is reset to zero before the steps run, so a SKU that no active
            // step touches is left at zero and can then be counted as unpriced.
            await ResetFuturePriceToZeroAsync(true, CancellationTokenSource.Token);
            await ClearStrategyHistory();

            SetSplashScreenState("Executing Strategy Steps");
            // The PSRule working table is dropped before the first step so no rows are left over
            // from an earlier run.
            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL("PSRule"));
        }

        private MessageRotator CreateMessageRotator(int stepCount)
        {
            return new MessageRotator(
                new[] { "Executing Strategy", $"Processing {stepCount} steps..." },
                intervalMilliseconds: 1500,
                onMessageChanged: SetSplashScreenState,
                onProgressChanged: SetSplashScreenProgress);
        }

        private async Task<bool> ExecuteRegularStrategyStepsAsync(
            List<StrategyStepDisplayModel> steplist,
            int totalSteps,
            List<StrategyProcessingStepResult> strategyProcessingStepResults,
            MessageRotator messageRotator,
            List<string> mainTableNamesToSearch)
        {
            int stepCount = steplist.Count;

            foreach (var step in steplist)
            {
                // IndexOf gives the first match, so a step object listed twice would get the first
                // occurrence's number. Each lookup also scans the list, making the loop quadratic
                // in step count.
                int stepNumber = steplist.IndexOf(step) + 1;
                
                // Validate step configuration consistency
                await ValidateStepConfigurationAsync(step, stepNumber);

                // Inactive steps are still validated and recorded as successful with no SKUs, so
                // the summary lists every step in order.
                if (step.Active == true)
                {
                    // Update progress tracking
                    UpdateProgressForStep(step, stepNumber, stepCount, totalSteps, messageRotator);

                    // Configure rounding settings for this step
                    await ConfigureRoundingForStepAsync(step);

                    // Execute the strategy step
                    var strategyResult = await ExecuteStrategyStepAsync(step, stepNumber, stepCount, mainTableNamesToSearch);
                    CaptureStepConfigSnapshot(strategyResult, step);
                    strategyProcessingStepResults.Add(strategyResult);
                    // The affected count is written back to the step so it shows against that step
                    // in the display.
                    step.SkuCount = strategyResult.SkusAffected;

                    // Process step result
                    if (!ProcessStepResult(strategyResult, step, stepNumber, stepCount))
                    {
                        // A failed step stops the regular steps here; its result has already been
                        // recorded.
                        return false; // Continue = false
                    }
                }
                else
                {
                    // Mark step as skipped (Active = false)
                    var skippedResult = new StrategyProcessingStepResult(
                        "Strategy Step", 
                        step.Name, 
                        stepNumber, 
                        stepCount, 
                        stepInactive: true);
                    CaptureStepConfigSnapshot(skippedResult, step);
                    strategyProcessingStepResults.Add(skippedResult);
                }

                // Cancellation is only checked between steps, so a step that has started always
                // runs to completion.
                if (IsCancellationRequestedSafe)
                {
                    throw new TaskCanceledException();
                }
            }

            return true; // Continue processing
        }

        /// <summary>
        /// Stamp the step's configuration — rule text, future-price action, rounding flag,
        /// rounding-scheme name and no-decreases flag — into the step result.
        /// </summary>
        private static void CaptureStepConfigSnapshot(StrategyProcessingStepResult result, StrategyStepDisplayModel step)
        {
            result.RuleText              = step.Instructions;
            result.FuturePriceAction     = step.FuturePriceAction;
            result.RoundingApplied       = step.UseRounding;
            result.RoundingSchemeName    = step.RoundingSchemeName;
            result.NoDecreasesEnabled    = step.NoDecreases;
        }

        /// <summary>
        /// Validate that step configuration is consistent and haven't changed during execution
        /// Logs warning if inconsistency detected but continues execution
        /// </summary>
        private async Task ValidateStepConfigurationAsync(StrategyStepDisplayModel step, int stepNumber)
        {
            // Compare the in-memory rule text with the persisted value; on drift,
            // warn and continue.
            var currentRuleText = step.Model.OriginalRuleText;
            var persistedStep = await globalFileConfigService.GetGlobalFileConfigAsync("STRATEGIES", ActiveStrategy, step.Name);

            // A missing persisted row is not treated as a mismatch. Either kind of drift only logs
            // a warning, and the in-memory instructions are still the ones executed.
            if (persistedStep != null && 
                (currentRuleText != persistedStep.Value || step.Instructions != currentRuleText))
            {
                logger.LogWarning(
                    "Step {StepNumber} '{StepName}' configuration mismatch detected but continuing execution",
                    stepNumber, step.Name);
                // Note: We continue execution rather than reload to avoid inconsistent behavior
            }
        }

        /// <summary>
        /// Update progress tracking for current step
        /// </summary>
        private void UpdateProgressForStep(
            StrategyStepDisplayModel step, 
            int stepNumber, 
            int stepCount, 
            int totalSteps, 
            MessageRotator messageRotator)
        {
            messageRotator.Messages = new[]
            {
                $"Step {stepNumber}/{stepCount}: {step.Name}",
                $"Processing {step.Name}..."
            };
            messageRotator.SetSplashScreenProgress(stepNumber, totalSteps);
            messageRotator.ForceUpdate(); // Immediate feedback
            // messageRotator continues in background for timeout messages
        }

        /// <summary>
        /// Configure rounding scheme settings for current step
        /// </summary>
        private async Task ConfigureRoundingForStepAsync(StrategyStepDisplayModel step)
        {
            // Set rounding flag
            if (roundingSchemeService.ApplyRoundingScheme != step.UseRounding)
            {
                // Rounding settings are set for every active step, so a later step that does not
                // use rounding turns off the previous step's setting.
                roundingSchemeService.ApplyRoundingScheme = step.UseRounding;
            }

            // Set active scheme name
            if (roundingSchemeService.ActiveSchemeName != step.RoundingSchemeName)
            {
                await roundingSchemeService.SetActiveSchemeNameAsync(step.RoundingSchemeName);
            }
        }

        #endregion

        #endregion
    }
}
