/*
 * Runs one step of a pricing strategy and returns a StrategyProcessingStepResult describing what
 * happened, rather than throwing. It first loads the step's saved selection by name. If the load
 * succeeds, it reads the Future Price panel's action list and skips marker steps and steps with no
 * executable action. Otherwise it applies the actions for up to two attempts with a backoff
 * between them, computes MinMax statistics when a MinMax strategy was detected, writes a
 * strategy-log entry in strategy mode and stores the count in strategyCounts. If the load fails,
 * it branches on the load result: no matching data, continue, or stop with a review dialog.
 */
using DevExpress.Mvvm;
using AlveTro.Common.Models;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MessageBoxButton = DevExpress.Mvvm.MessageButton;
using MessageBoxImage = DevExpress.Mvvm.MessageIcon;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Executes a strategy step with timeout and retry logic.
        /// </summary>
        /// <param name="step">The step to execute</param>
        /// <param name="stepNumber">Current step number</param>
        /// <param name="stepCount">Total number of steps</param>
        /// <param name="mainTableNamesToSearch">The main tables validated at strategy start; the step prices only those of its own tables</param>
        /// <returns>StrategyProcessingStepResult containing execution details</returns>
        public async Task<StrategyProcessingStepResult> ExecuteStrategyStepAsync(
            StrategyStepDisplayModel step,
            int stepNumber,
            int stepCount,
            List<string>? mainTableNamesToSearch = null)
        {
            // The result is created before any work so that every exit path, early returns
            // included, hands back the same object already carrying the step name and its position
            // among stepCount steps. Later branches fill in only the fields that apply to them.
            var result = new StrategyProcessingStepResult(
                "Strategy Step",
                step.Name,
                stepNumber,
                stepCount);

            // Captured once and reused as StepStartTime in every strategy-log entry written below.
            // It is local time, while the user-decision timestamps logged in the failure branches
            // use UTC.
            DateTime stepStartTime = DateTime.Now;

            // Any exception not handled by an inner block ends in the outer catch. This includes
            // the TaskCanceledException thrown when cancellation is requested before an attempt.
            // The method therefore reports such failures through result.Exception instead of
            // propagating them.
            try
            {
                // ✅ Load the saved selection with the step's rounding scheme
                var loadResult = await LoadSavedSelectionByNameAsync(step.Name);

                // Update progress bar
                progressUpdater.SetSplashScreenState(
                    $"Executing Step {step.Name} [{stepNumber} of {stepCount}]",
                    "");

                // Stored before the panel guard, so even the guard's early-return result carries
                // the outcome of the selection load.
                result.SavedSelectionLoadResult = loadResult;

                // Guard: if FuturePricePanel failed to initialize at startup, we have no way to
                // read the step's pricing actions — fail fast with a clear message rather than
                // letting the step execute silently against an empty action list.
                if (FuturePricePanel == null)
                {
                    // The error is returned in the result, not thrown. No strategy-log entry or
                    // strategyCounts value is written for this case.
                    result.Exception = new InvalidOperationException(
                        "The Future Price panel is not initialized (its startup build failed — see application log). " +
                        "Restart AlveTro; if this recurs, the rounding-scheme/cost-break load is failing at this store.");
                    return result;
                }

                // The success branch prices the step. The else branch handles a failed load
                // through three outcomes taken from loadResult: no matching data, continue the
                // strategy, or stop it.
                if (loadResult.Success)
                {
                    // Read only after LoadSavedSelectionByNameAsync has run for this step, since
                    // the load comes first in this method.
                    var futurePriceActions = FuturePricePanel.GetFuturePriceActionList();
                    // The tagged entry carrying the step name is added before every check below.
                    // It is therefore part of what HasExecutablePricingAction, DetectMinMaxUsage,
                    // CapturePricesBeforeMinMaxAsync, ApplyFuturePriceActionsAsync and the
                    // strategy log's FuturePriceAction text receive.
                    futurePriceActions.Add($"ACTIONSTRATEGYSTEP~{step.Name}");

                    // ✅ Check if this is a Sku Level Exceptions marker step BEFORE attempting to execute
                    // Sku Level Exceptions are handled separately and should not be executed as a regular pricing step
                    if (step.Name.Contains("Sku Level Exceptions", StringComparison.OrdinalIgnoreCase))
                    {
                        // The test is a case-insensitive substring match, so "Imported - SKU LEVEL
                        // EXCEPTIONS" matches as well. It runs only after a successful load; a
                        // marker step whose load fails goes to the failure branch instead. The
                        // returned result has no exception and no SkusAffected value set here.
                        logger.LogInformation(
                            "Step '{StepName}' is a SKU Level Exceptions marker; skipping regular pricing execution (handled separately by ExecuteSkuExceptionsAsync)",
                            step.Name);

                        // Unlike the execution and timeout entries further down, this skip entry
                        // is written whether or not executingStrategy is set.
                        await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = this.ActiveStrategy,
                            StepName = step.Name,
                            StepType = "Strategy Step",
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = stepStartTime,
                            StepEndTime = DateTime.Now,
                            RuleText = step.Instructions,
                            LoadedSuccessfully = true,
                            Status = "Skipped — Legacy SKU Level Exceptions Marker",
                            SkusAffected = 0,
                            AdditionalInfo = new()
                            {
                                { "Reason", $"Step name '{step.Name}' contains 'Sku Level Exceptions' but was not identified as the canonical special step (key mismatch — likely imported with a prefix from a legacy system)." },
                                { "Action", "Step skipped with 0 records updated. SKU Level Exceptions will be applied by ExecuteSkuExceptionsAsync after all regular steps complete." },
                                { "Fix", "Reload the strategy to trigger automatic migration of this step key." }
                            }
                        });

                        // Returning here also leaves strategyCounts untouched for this step, so no
                        // tooltip count is stored for a marker.
                        return result;
                    }

                    // ✅ Check if this is a Custom Groups marker step BEFORE attempting to execute
                    // Custom Groups are handled separately and should not be executed as a regular pricing step
                    if (step.Name.Contains("Custom Groups", StringComparison.OrdinalIgnoreCase))
                    {
                        // Tested after the SKU Level Exceptions check, so a name containing both
                        // phrases is logged only as a SKU Level Exceptions marker. The
                        // case-insensitive substring rule is the same.
                        logger.LogInformation(
                            "Step '{StepName}' is a Custom Groups marker; skipping regular pricing execution (handled separately by ExecuteCustomGroupsAsync)",
                            step.Name);

                        await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = this.ActiveStrategy,
                            StepName = step.Name,
                            StepType = "Strategy Step",
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = stepStartTime,
                            StepEndTime = DateTime.Now,
                            RuleText = step.Instructions,
                            LoadedSuccessfully = true,
                            Status = "Skipped — Legacy Custom Groups Marker",
                            SkusAffected = 0,
                            AdditionalInfo = new()
                            {
                                { "Reason", $"Step name '{step.Name}' contains 'Custom Groups' but was not identified as the canonical special step (key mismatch — likely imported with a prefix from a legacy system)." },
                                { "Action", "Step skipped with 0 records updated. Custom Groups will be applied by ExecuteCustomGroupsAsync after all regular steps complete." },
                                { "Fix", "Reload the strategy to trigger automatic migration of this step key." }
                            }
                        });

                        return result;
                    }

                    // ✅ SKIP step if no future-price action is configured.
                    //   The step is skipped with a clear in-app log and the remaining steps proceed.
                    if (!AlveTro.Helper.FuturePriceActionListHelper.HasExecutablePricingAction(futurePriceActions))
                    {
                        // Reached only by names that passed both marker tests. The step returns
                        // with no exception and no strategyCounts entry, and its skip entry is
                        // written regardless of executingStrategy.
                        logger.LogWarning(
                            "Step '{StepName}' has no future-price action configured (Set To level is 'Not Set'). " +
                            "Step skipped; strategy execution continues. Rule text: {RuleText}",
                            step.Name, step.Instructions);

                        await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = this.ActiveStrategy,
                            StepName = step.Name,
                            StepType = "Strategy Step",
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = stepStartTime,
                            StepEndTime = DateTime.Now,
                            RuleText = step.Instructions,
                            LoadedSuccessfully = true,
                            Status = "Skipped — No Pricing Action Configured",
                            SkusAffected = 0,
                            AdditionalInfo = new()
                            {
                                { "Reason", "The step loaded successfully but its Future Price settings contain no executable pricing action (no 'Set Future Price To' level, MinMax, or specific value)." },
                                { "Action", "Step skipped with 0 records updated. Remaining strategy steps continue normally." },
                                { "Fix", "Edit this step in the strategy, choose a 'Set Future Price To' option in the Future Price panel, and re-save the step." }
                            }
                        });

                        // Mark result as a clean skip: Exception remains null, SkusAffected = 0.
                        // The strategy execution loop will treat this as continue, just like a step whose data dimensions don't match the current SKUs.
                        return result;
                    }


                    // DETECT AND DISPLAY MINMAX USAGE UPFRONT
                    var (isMinMax, minMaxStrategyName, minMaxStrategy) = DetectMinMaxUsage(futurePriceActions);

                    // DetectMinMaxUsage may report MinMax usage while returning a null strategy
                    // object. That is why the log and result fields use null-conditional access
                    // with "Unknown" fallbacks here.
                    if (isMinMax)
                    {
                        logger.LogInformation(
                            "📊 Step '{StepName}' uses MinMax strategy: '{MinMaxName}' ({Type} of Future Price and {CompareLevel})",
                            step.Name, minMaxStrategyName,
                            minMaxStrategy?.MinMaxType.ToString() ?? "Unknown",
                            minMaxStrategy?.SetToPriceLevelEnum.ToString() ?? "Unknown");

                        // These result fields are set as soon as MinMax is detected, before any
                        // attempt runs, and they stay set even if every attempt fails. By
                        // contrast, the strategy log's MinMaxApplied below also requires that no
                        // exception remained.
                        result.MinMaxApplied = true;
                        result.MinMaxStrategyName = minMaxStrategyName;
                        result.MinMaxType = minMaxStrategy?.MinMaxType;
                        result.MinMaxComparisonLevel = minMaxStrategy?.SetToPriceLevelEnum;
                        result.MinMaxStartTime = DateTime.Now;
                    }

                    // Capture pre-MinMax prices for comparison
                    Dictionary<string, decimal> preMinMaxPrices = null;

                    // The price snapshot is taken only when the strategy object is available. A
                    // capture failure is only a warning: preMinMaxPrices stays null, which later
                    // turns off the statistics but never stops the step itself.
                    if (isMinMax && minMaxStrategy is not null)
                    {
                        try
                        {
                            preMinMaxPrices = await CapturePricesBeforeMinMaxAsync(futurePriceActions);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "Failed to capture pre-MinMax prices for comparison, MinMax statistics will be unavailable");
                        }
                    }

                    // These locals carry state across attempts. recordsUpdated and
                    // recordWithFPChangeFromCP change only on a successful attempt, so they remain
                    // 0 when every attempt fails.
                    int retryCount = 0;
                    int recordsUpdated = 0;
                    int recordWithFPChangeFromCP = 0;
                    Exception? lastException = null;
                    bool isSqlTimeout = false;
                    // maxRetries counts total attempts, not extra ones.
                    // ApplyFuturePriceActionsAsync is called at most twice, with at most one
                    // backoff between the calls.
                    const int maxRetries = 2;

                    // ✅ RETRY LOGIC: Attempt update with automatic retry on timeout
                    while (retryCount < maxRetries)
                    {
                        // Checked before every attempt, including the retry. The throw sits
                        // outside the inner try, so the outer catch handles it, logs it as an
                        // unexpected error and records it in result.Exception.
                        if (IsCancellationRequestedSafe)
                        {
                            throw new TaskCanceledException();
                        }

                        // An attempt can fail in two ways: an exception returned inside
                        // ApplyFuturePriceActionsResult, or one thrown out of the calls below.
                        // Both consume an attempt and both set result.Exception.
                        try
                        {
                            // Apply the future price changes to the grid items
                            // The step's own tables (its filters pick them, as ApplyFuturePriceActionsAsync
                            // would), kept to those validated at strategy start.
                            var stepFilters = mainTableNamesToSearch == null ? null : GetFiltersDictionary();
                            // When no validated list is passed, both filters and tables stay null
                            // and ApplyFuturePriceActionsAsync chooses for itself. Otherwise the
                            // database's tables for the current filters are kept only if they also
                            // appear in the validated list, compared case-insensitively. Intersect
                            // keeps the first sequence's spelling: database ["main_b","Main_C"]
                            // against validated ["Main_A","Main_B"] yields ["main_b"]. Both lists
                            // are rebuilt on each attempt.
                            var stepTables = stepFilters == null ? null
                                : (await databaseService.GetMainTablesToSearchAsync(stepFilters)).Intersect(mainTableNamesToSearch, StringComparer.OrdinalIgnoreCase).ToList();
                            ApplyFuturePriceActionsResult results = await ApplyFuturePriceActionsAsync(futurePriceActions, false, stepFilters, stepTables);

                            // ✅ Check for exceptions BEFORE considering this a success
                            // Even if RecordsUpdated > 0, the SQL might have failed
                            if (results.Exception == null)
                            {
                                // SQL executed successfully
                                recordsUpdated = results.RecordsUpdated;
                                // Counts are taken from the successful attempt only, so after a
                                // failed first attempt and a successful retry, they reflect the
                                // retry.
                                recordWithFPChangeFromCP = results.RecordWithFPChangeFromCP;

                                // The zero-records note is written only on the first attempt. A
                                // retry that succeeds with zero records takes the other message,
                                // which includes the attempt number.
                                if (recordsUpdated == 0 && retryCount == 0)
                                {
                                    logger.LogDebug(
                                        "Step '{StepName}' executed successfully but updated 0 records. " +
                                        "This may be expected if no SKUs match the step criteria.",
                                        step.Name);
                                }
                                else
                                {
                                    logger.LogDebug(
                                        "Step '{StepName}' execution attempt {Retry}: {RecordsUpdated} records updated, {RecordsChanged} price changes",
                                        step.Name, retryCount + 1, recordsUpdated, recordWithFPChangeFromCP);
                                }

                                // Clear any exception since we succeeded
                                lastException = null;
                                // This reset matters when a retry succeeds. The failed first
                                // attempt had set result.Exception, and without clearing it the
                                // step would report an error despite its success.
                                result.Exception = null;
                                break; // Exit retry loop
                            }
                            else
                            {
                                // SQL execution failed - capture the exception
                                lastException = results.Exception;
                                // Overwritten on each failed attempt, so after the loop
                                // result.Exception holds the last failure.
                                result.Exception = results.Exception;

                                // Check if it's a timeout exception
                                if (IsSqlTimeoutException(lastException))
                                {
                                    // isSqlTimeout is never reset to false. If attempt 1 times out
                                    // and attempt 2 fails for another reason, the final status
                                    // still reads "Failed - SQL Timeout".
                                    isSqlTimeout = true;
                                    logger.LogWarning(
                                        "⏱️ SQL TIMEOUT on step '{StepName}' attempt {Retry}/{MaxRetries}. " +
                                        "This step is processing a large dataset and needs more time. " +
                                        "The timeout has been automatically extended for future executions.",
                                        step.Name, retryCount + 1, maxRetries);

                                    // The per-attempt timeout entry is written only in strategy
                                    // mode and only for timeouts returned in the results, not for
                                    // thrown ones. A failure to write it is caught and logged so
                                    // that it does not cost an attempt.
                                    if (executingStrategy)
                                    {
                                        // Only update the strategy log when we are executing the strategy. This will be queried
                                        // from the strategy log section.
                                        try
                                        {
                                            await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
                                            {
                                                Timestamp = DateTime.Now,
                                                StrategyName = this.ActiveStrategy,
                                                StepName = step.Name,
                                                StepNumber = stepNumber,
                                                TotalSteps = stepCount,
                                                StepStartTime = stepStartTime,
                                                StepEndTime = DateTime.Now,
                                                HasException = true,
                                                ExceptionType = "SqlTimeoutException",
                                                ExceptionMessage = $"SQL timeout on attempt {retryCount + 1}/{maxRetries}. Timeout extended for retry.",
                                                Status = $"SQL Timeout - Retry {retryCount + 1}/{maxRetries}"
                                            });
                                        }
                                        catch (Exception logEx)
                                        {
                                            logger.LogWarning(logEx, "Failed to log timeout for '{StepName}'", step.Name);
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-timeout SQL exception - log it
                                    logger.LogError(
                                        lastException,
                                        "❌ Step '{StepName}' execution attempt {Retry}/{MaxRetries} failed with exception: {ExceptionType}",
                                        step.Name, retryCount + 1, maxRetries, lastException.GetType().Name);
                                }

                                // The counter is incremented before the limit check. The first
                                // failure gives 1, which is below 2, so the loop waits and
                                // retries; the second failure gives 2 and stops the loop.
                                retryCount++;

                                // ✅ If last retry, stop
                                if (retryCount >= maxRetries)
                                {
                                    // When attempts remain, the wait below is SKU_BATCH_SIZE ×
                                    // retryCount milliseconds. With two attempts, that is a single
                                    // wait of SKU_BATCH_SIZE ms after the first failure.
                                    logger.LogError(
                                        "❌ Step '{StepName}' FAILED after {MaxRetries} attempts. " +
                                        "Last exception: {ExceptionMessage}",
                                        step.Name, maxRetries, lastException?.Message);
                                    break;
                                }

                                // ✅ Backoff before retry
                                await Task.Delay(SKU_BATCH_SIZE * retryCount);
                                // The loop restarts at the cancellation check, so a cancellation
                                // requested during the backoff prevents the retry.
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Thrown failures land here, including those from GetFiltersDictionary
                            // or GetMainTablesToSearchAsync. They are counted and timed out the
                            // same way as returned ones, but no per-attempt strategy-log entry is
                            // written for them.
                            lastException = ex;
                            result.Exception = ex;

                            // Check if it's a timeout exception
                            if (IsSqlTimeoutException(ex))
                            {
                                isSqlTimeout = true;
                                logger.LogWarning(
                                    "⏱️ SQL TIMEOUT on step '{StepName}' attempt {Retry}/{MaxRetries}. " +
                                    "Extended timeout will be used on retry.",
                                    step.Name, retryCount + 1, maxRetries);
                            }
                            else
                            {
                                logger.LogError(
                                    ex,
                                    "❌ Exception during step '{StepName}' execution attempt {Retry}/{MaxRetries}",
                                    step.Name, retryCount + 1, maxRetries);
                            }

                            // Same counting as the returned-exception path: two thrown failures
                            // end the loop, and one leads to a backoff and retry.
                            retryCount++;

                            if (retryCount >= maxRetries)
                            {
                                logger.LogError(
                                    "❌ Step '{StepName}' FAILED after {MaxRetries} attempts with exception",
                                    step.Name, maxRetries);
                                break;
                            }

                            // Backoff before retry
                            await Task.Delay(SKU_BATCH_SIZE * retryCount);
                            // As above, the next pass rechecks cancellation before calling
                            // ApplyFuturePriceActionsAsync again.
                            continue;
                        }
                    }

                    // ✅ Final result determination
                    result.SkusAffected = recordsUpdated;
                    // These are copied even when every attempt failed, in which case both are 0
                    // because only a successful attempt assigns them.
                    result.RecordWithFPChangeFromCP = recordWithFPChangeFromCP;

                    // ✅ MINMAX STATISTICS CALCULATION - Only if execution was successful
                    if (isMinMax && minMaxStrategy is not null && preMinMaxPrices is not null && lastException == null)
                    {
                        // Statistics need a detected strategy object, a captured snapshot and a
                        // final attempt without error. The end time is stamped before the analysis
                        // runs.
                        result.MinMaxEndTime = DateTime.Now;
                        try
                        {
                            // Receives the snapshot taken before the attempt loop together with
                            // the same action list. If it throws, the warning below is logged and
                            // the MinMax count fields of the result stay unset.
                            var comparison = await AnalyzeMinMaxImpactAsync(preMinMaxPrices, minMaxStrategy, futurePriceActions);

                            // These result fields feed both the log message here and the
                            // strategy-log entry built further down.
                            result.SkusAffectedByMinMax = comparison.SkusChanged;
                            result.SkusIncreasedByMinMax = comparison.SkusIncreased;
                            result.SkusDecreasedByMinMax = comparison.SkusDecreased;
                            result.SkusUnchangedByMinMax = comparison.SkusUnchanged;
                            result.MinMaxAverageAdjustment = comparison.AverageAdjustment;

                            logger.LogInformation(
                                "✅ MinMax '{MinMaxName}' completed in {Duration:F2}s: " +
                                "{Changed} SKUs affected (↑{Increased} ↓{Decreased} ={Unchanged}), " +
                                "Avg adjustment: {AvgAdj:C2}",
                                minMaxStrategyName,
                                result.MinMaxProcessingTime.TotalSeconds,
                                comparison.SkusChanged,
                                comparison.SkusIncreased,
                                comparison.SkusDecreased,
                                comparison.SkusUnchanged,
                                comparison.AverageAdjustment);

                            // Log sample SKUs for visibility
                            if (comparison.TopSamples.Count > 0)
                            {
                                // Samples are only logged here; they are attached to the
                                // strategy-log entry by a separate analysis call below.
                                logger.LogInformation(
                                    "   📋 Top {Count} Price Changes:",
                                    comparison.TopSamples.Count);

                                foreach (var sample in comparison.TopSamples)
                                {
                                    // Only a positive difference is shown as an increase, so a
                                    // zero difference is shown with the down arrow.
                                    var direction = sample.Difference > 0 ? "↑" : "↓";
                                    logger.LogInformation(
                                        "      {Direction} SKU {SKU}: {Before:C2} → {After:C2} (Δ {Change:C2}, {Percent:+0.00;-0.00}%)",
                                        direction,
                                        sample.SKU,
                                        sample.PriceBefore,
                                        sample.PriceAfter,
                                        sample.Difference,
                                        sample.PercentChange);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex,
                                "Failed to analyze MinMax impact for '{StepName}', statistics unavailable",
                                step.Name);
                        }
                    }

                    // ✅ LOG EXECUTION COMPLETION TO DATABASE (only in batch mode)
                    if (executingStrategy)
                    {
                        try
                        {
                            // The status is derived from the final outcome. An error with any
                            // earlier timeout gives "Failed - SQL Timeout" and any other error
                            // gives "Execution Failed". With no error, 12 records gives "Executed
                            // Successfully" and 0 gives "Executed (No Changes)".
                            var logEntry = new StrategyExecutionDetailLog
                            {
                                Timestamp = DateTime.Now,
                                StrategyName = this.ActiveStrategy,
                                StepName = step.Name,
                                StepNumber = stepNumber,
                                TotalSteps = stepCount,
                                StepStartTime = stepStartTime,
                                StepEndTime = DateTime.Now,
                                LoadedSuccessfully = true,
                                RuleText = loadResult.RuleText,
                                FuturePriceAction = string.Join(", ", futurePriceActions),
                                SkusAffected = recordsUpdated,
                                RecordsWithFPChange = recordWithFPChangeFromCP,
                                SqlExecutedSuccessfully = lastException == null,
                                HasException = lastException != null,
                                ExceptionType = lastException?.GetType().Name ?? string.Empty,
                                ExceptionMessage = lastException?.Message ?? string.Empty,
                                ExceptionStackTrace = lastException?.StackTrace ?? string.Empty,
                                MinMaxApplied = isMinMax && lastException == null,
                                MinMaxStrategyName = minMaxStrategyName,
                                MinMaxType = minMaxStrategy?.MinMaxType.ToString() ?? string.Empty,
                                MinMaxComparisonLevel = minMaxStrategy?.SetToPriceLevelEnum.ToString() ?? string.Empty,
                                SkusAffectedByMinMax = result.SkusAffectedByMinMax,
                                MinMaxAverageAdjustment = result.MinMaxAverageAdjustment,
                                SkusIncreasedByMinMax = result.SkusIncreasedByMinMax,
                                SkusDecreasedByMinMax = result.SkusDecreasedByMinMax,
                                SkusUnchangedByMinMax = result.SkusUnchangedByMinMax,
                                MinMaxProcessingDuration = isMinMax ? result.MinMaxProcessingTime : null,
                                Status = lastException != null
                                    ? (isSqlTimeout ? "Failed - SQL Timeout" : "Execution Failed")
                                    : (recordsUpdated > 0 ? "Executed Successfully" : "Executed (No Changes)")
                            };

                            // Get top MinMax samples if MinMax was used
                            if (isMinMax && minMaxStrategy is not null && preMinMaxPrices is not null && lastException == null)
                            {
                                // The analysis runs a second time, under the same conditions as
                                // above, only to fill the entry's samples. The empty catch
                                // discards any failure so the entry is still saved without
                                // samples.
                                try
                                {
                                    var comparison = await AnalyzeMinMaxImpactAsync(preMinMaxPrices, minMaxStrategy, futurePriceActions);
                                    // The null-conditional check makes a null sample list behave
                                    // like an empty one, since null > 0 is false.
                                    if (comparison.TopSamples?.Count > 0)
                                    {
                                        logEntry.MinMaxTopSamples = comparison.TopSamples.Select(s => new StrategyExecutionDetailLog.MinMaxSkuSample
                                        {
                                            SKU = s.SKU,
                                            PriceBefore = s.PriceBefore,
                                            PriceAfter = s.PriceAfter,
                                            Difference = s.Difference,
                                            PercentChange = s.PercentChange
                                        }).ToList();
                                    }
                                }
                                catch { }
                            }

                            // Save to database
                            await strategyExecutionLoggerService.LogStepDetailAsync(logEntry);

                            // Any failure while building or saving the entry is caught below as a
                            // warning, so logging cannot change the step's result.
                            logger.LogDebug(
                                "📝 Logged execution completion for step '{StepName}'",
                                step.Name);
                        }
                        catch (Exception ex)
                        {
                            logger.LogWarning(ex, "Failed to log execution completion for '{StepName}'", step.Name);
                        }
                    }

                    // ✅ STORE STRATEGY COUNT for tooltip display
                    if (recordsUpdated >= 0)
                    {
                        // The count is stored for every step that reached execution, including
                        // failed ones, which store 0. The indexer overwrites any earlier value for
                        // the same step name.
                        strategyCounts[step.Name] = recordsUpdated;
                        logger.LogDebug(
                            "Stored strategy count for step '{StepName}': {Count} SKUs",
                            step.Name, recordsUpdated);
                    }

                    // Clear actions for next step
                    futurePriceActions = null;
                    minMaxStrategyName = null;
                    minMaxStrategy = null;
                    preMinMaxPrices = null;
                    lastException = null;
                }
                else
                {
                    /*
                      * Saved Selection did not return any items, because it is possible that no items
                      * are found to match the condition, and is treated as not a loading issue.
                      */
                    if (loadResult.SkippedNoMatchingData == true)
                    {
                        // A load that matched nothing is not treated as an error: result.Exception
                        // stays null and the step reports zero counts with SkippedNoMatchingData
                        // set.
                        result.SkusAffected = 0;
                        result.RecordWithFPChangeFromCP = 0;
                        result.SkippedNoMatchingData = true;
                        result.ProcessingEnd = DateTime.Now;

                        // Written regardless of executingStrategy, like the marker and no-action
                        // skip entries, and carries the load's failure reason.
                        await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = this.ActiveStrategy,
                            StepName = step.Name,
                            StepType = "Strategy Step",
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = stepStartTime,
                            StepEndTime = DateTime.Now,
                            RuleText = step.Instructions,
                            LoadedSuccessfully = true,
                            Status = "Skipped — No Matching Data",
                            LoadFailureReason = loadResult.FailureReason,
                            SkusAffected = 0
                        });

                        // Unlike the continue path below, this path also stores a zero in
                        // strategyCounts.
                        logger.LogInformation(
                            "Step {StepNumber} '{StepName}' skipped — no matching data, 0 SKUs affected.",
                            stepNumber, step.Name);

                        // Store a zero count so the status bar can display it.
                        strategyCounts[step.Name] = 0;
                    }
                    // ✅ IMPROVED: Explicit user choice to continue processing strategy
                    else if (loadResult.ContinueProcessingStrategy)
                    {
                        // On the continue path, no strategy-log entry and no strategyCounts value
                        // are written. The result has no exception, and its flags record the skip.
                        string failureSummary = BuildFailureSummary(loadResult);

                        // The decision time is labelled UTC. When the load result carries no
                        // timestamp, the current UTC time is logged instead.
                        logger.LogWarning(
                            "⚠️ STEP SKIPPED - Step {StepNumber} '{StepName}' failed to load but user chose to " +
                            "CONTINUE strategy execution.\n" +
                            "   Failure Reason: {FailureReason}\n" +
                            "   Load Errors: {LoadErrorCount}\n" +
                            "   User Decision: CONTINUE at {DecisionTime:yyyy-MM-dd HH:mm:ss} UTC\n" +
                            "   {DetailedErrors}",
                            stepNumber,
                            step.Name,
                            loadResult.FailureReason ?? loadResult.Exception?.Message ?? "Step configuration could not be loaded",
                            loadResult.LoadErrors?.Count ?? 0,
                            loadResult.UserChoiceTimestamp ?? DateTime.UtcNow,
                            failureSummary);

                        // Log detailed load error information
                        if (loadResult.LoadErrors != null && loadResult.LoadErrors.Count > 0)
                        {
                            // One load error can produce two lines when both its missing rounding
                            // scheme and its selection box fields are filled.
                            logger.LogWarning("   Step '{StepName}' Load Errors Details:", step.Name);
                            foreach (var error in loadResult.LoadErrors)
                            {
                                if (!string.IsNullOrEmpty(error.RoundingSchemeNotFound))
                                {
                                    logger.LogWarning(
                                        "      • Rounding Scheme Missing: '{RoundingScheme}'",
                                        error.RoundingSchemeNotFound);
                                }

                                if (!string.IsNullOrEmpty(error.SelectionBoxName))
                                {
                                    logger.LogWarning(
                                        "      • Selection Box Error - Name: '{SelectionBoxName}', {ValueType}: '{Value}'",
                                        error.SelectionBoxName,
                                        error.ValueOrValues,
                                        error.SelectionBoxValue);
                                }
                            }
                        }

                        // Set step result to indicate it was skipped WITHOUT processing any records
                        result.SkusAffected = 0;
                        // Both counts are set explicitly to zero so that a skipped step cannot
                        // report records it never processed.
                        result.RecordWithFPChangeFromCP = 0;
                        result.SkippedDueToLoadFailure = true;
                        result.UserChoseToContinue = true;
                        // Copied from the load result as-is, alongside UserChoseToContinue, which
                        // is always true on this path.
                        result.AutoContinued = loadResult.AutoContinued;
                        result.ProcessingEnd = DateTime.Now;

                        // After this message the method falls through to the final return with
                        // result.Exception still null.
                        logger.LogInformation(
                            "✓ Step {StepNumber} '{StepName}' SKIPPED - 0 SKUs affected. " +
                            "Strategy execution continues as per user choice.",
                            stepNumber, step.Name);
                    }
                    else
                    {
                        // User explicitly chose to STOP the strategy
                        string failureSummary = BuildFailureSummary(loadResult);

                        // On the stop path the step ends with a failure result, after the user has
                        // been shown the step's selection for review.
                        logger.LogWarning(
                            "⚠️ STRATEGY TERMINATED - Step {StepNumber} '{StepName}' failed to load and user chose to STOP execution.\n" +
                            "   Failure Reason: {FailureReason}\n" +
                            "   Load Errors: {LoadErrorCount}\n" +
                            "   User Decision: TERMINATE at {DecisionTime:yyyy-MM-dd HH:mm:ss} UTC\n" +
                            "   {DetailedErrors}",
                            stepNumber,
                            step.Name,
                            loadResult.FailureReason ?? loadResult.Exception?.Message ?? "Unknown error",
                            loadResult.LoadErrors?.Count ?? 0,
                            loadResult.UserChoiceTimestamp ?? DateTime.UtcNow,
                            failureSummary);

                        // Log detailed load error information
                        if (loadResult.LoadErrors != null && loadResult.LoadErrors.Count > 0)
                        {
                            // Same per-error logging as the continue path, where each error can
                            // add up to two lines.
                            logger.LogWarning("   Load errors for step '{StepName}':", step.Name);
                            foreach (var error in loadResult.LoadErrors)
                            {
                                if (!string.IsNullOrEmpty(error.RoundingSchemeNotFound))
                                {
                                    logger.LogWarning(
                                        "      • Missing Rounding Scheme: '{RoundingScheme}'",
                                        error.RoundingSchemeNotFound);
                                }

                                if (!string.IsNullOrEmpty(error.SelectionBoxName))
                                {
                                    logger.LogWarning(
                                        "      • Selection Box Error - Name: '{Name}', {Type}: '{Value}'",
                                        error.SelectionBoxName,
                                        error.ValueOrValues,
                                        error.SelectionBoxValue);
                                }
                            }
                        }

                        // The load exception is logged with its stack, but it is not copied into
                        // the result; the generic exception set below takes its place.
                        if (loadResult.Exception != null)
                        {
                            logger.LogWarning(loadResult.Exception, "   Exception details for step '{StepName}' failure", step.Name);
                        }

                        // Hide splash screen before showing error dialog to avoid modal conflicts
                        HideSplashScreen();

                        // Load the Saved Selection to allow user to do whatever they need
                        await LoadSavedSelectionByNameAsync($"{step.Name}");

                        // Before this dialog, the splash screen is hidden and the selection is
                        // loaded a second time, so the modal message appears over the step's
                        // loaded selection. The result of that second load is not used.
                        MessageBoxService.ShowMessage(
                            $"Saved Selection \"{step.Name}\" has been loaded for your review.\n\n" +
                            $"Note: Refresh Data has not been processed — items will not be loaded to the center.",
                            "Selection Loaded for Review",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        // Only a generic message reaches the result. The detailed failure reason
                        // and load errors exist only in the log lines above.
                        result.Exception = new Exception("Unable to Load Step");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by anything thrown outside the inner handlers: the selection load, the
                // marker and no-action strategy-log writes, the MinMax capture setup, cancellation
                // and the failure-branch dialogs.
                logger.LogError(
                    ex,
                    "💥 UNEXPECTED ERROR executing step {StepNumber} '{StepName}'. Exception: {ExceptionType}",
                    stepNumber, step.Name, ex.GetType().Name);

                // Overwrites any exception an earlier step had already set on the result, so the
                // caller sees this one.
                result.Exception = ex;

                // Written only in strategy mode. A failure to write is downgraded to a warning so
                // that the catch block itself does not throw.
                if (executingStrategy)
                {
                    try
                    {
                        await strategyExecutionLoggerService.LogStepDetailAsync(new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = this.ActiveStrategy,
                            StepName = step.Name,
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = stepStartTime,
                            StepEndTime = DateTime.Now,
                            HasException = true,
                            ExceptionType = ex.GetType().Name,
                            ExceptionMessage = ex.Message,
                            ExceptionStackTrace = ex.StackTrace ?? string.Empty,
                            Status = "Unexpected Exception"
                        });
                    }
                    catch (Exception logEx)
                    {
                        logger.LogWarning(logEx, "Failed to log unexpected exception for '{StepName}'", step.Name);
                    }
                }
            }

            // Every path that did not return early ends here, so the caller always receives a
            // result and never an exception from the step body.
            return result;
        }
    }
}
