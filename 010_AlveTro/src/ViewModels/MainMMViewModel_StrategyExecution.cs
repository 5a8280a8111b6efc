/*
 * Runs the custom-groups stage of a pricing strategy inside MainMMViewModel and turns each step's
 * result into a continue or stop decision. ExecuteCustomGroupsAsync finds the special "Custom
 * Groups" step, loads the group list, and for each group either runs it or records a skipped
 * entry. A group that runs is split into SKU batches of SKU_BATCH_SIZE. For each batch, one filter
 * dictionary per group is narrowed to that batch's SKUs and store filter, and then the group's
 * future price actions are applied. Every group adds a StrategyProcessingStepResult to the
 * caller's list, progress text goes through the shared MessageRotator, and cancellation surfaces
 * as TaskCanceledException.
 */
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Models;
using AlveTro.Data;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.ViewModels;
using AlveTro.Views;
using AlveTro.Models;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Diagnostics;
using System.Windows.Controls;
using Task = System.Threading.Tasks.Task;


namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel
    {
        #region Execute Strategy
        /// <summary>
        /// Returns true to continue the strategy and false to stop it. Any exception on the result
        /// means stop. An exception whose message is exactly "Unable to Load Step", compared
        /// case-insensitively, is treated as the user choosing to stop, so it is logged as
        /// information rather than as an error.
        /// </summary>
        private bool ProcessStepResult(
            StrategyProcessingStepResult result,
            StrategyStepDisplayModel step,
            int stepNumber,
            int stepCount)
        {
            if (result.Exception != null)
            {
                // Check if this is "User chose not to continue" - not a real error
                if (result.Exception.Message.Equals("Unable to Load Step", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the message text separates this case from a real failure, so changing
                    // that wording where the exception is thrown would turn a user choice into a
                    // logged error.
                    logger.LogInformation($"Unsuccessfully Loaded Step {stepNumber}: {step.Name}.");
                    logger.LogInformation("Strategy Execution Terminated by User Choice.");
                    return false;
                }

                logger.LogError(result.Exception,
                    "❌ Step {StepNumber} '{StepName}' FAILED. Strategy execution terminated.",
                    stepNumber, step.Name);

                // Log with more detail
                logger.LogError(
                    "Failure Details:\n" +
                    "   Exception Type: {ExceptionType}\n" +
                    "   Exception Message: {ExceptionMessage}\n" +
                    "   Step attempted but failed to complete successfully.",
                    result.Exception.GetType().Name,
                    result.Exception.Message);

                return false;
            }

            // Success path; the SKU count shown is whatever the step accumulated in SkusAffected.
            logger.LogInformation($"Successfully Executed Step {stepNumber} of {stepCount} affecting {result.SkusAffected} Skus.");
            return true;
        }
        /// <summary>
        /// Returns true on every path shown. A failed group is recorded in the result list and not
        /// returned, while a TaskCanceledException from a group passes straight through to the
        /// caller.
        /// </summary>
        private async Task<bool> ExecuteCustomGroupsAsync(
            int previousStepCount,
            int totalSteps,
            List<StrategyProcessingStepResult> strategyProcessingStepResults,
            MessageRotator messageRotator)
        {
            // The step is found by IsSpecial plus a case-insensitive name match; if several steps
            // match, the first one wins.
            var customGroupsStep = pricingStrategyService.CurrentStrategySteps
                .Where(x => x.IsSpecial && x.Name.Equals("Custom Groups", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            // A missing or inactive step counts as success, and no progress or results are
            // written.
            if (customGroupsStep == null || !customGroupsStep.Active)
            {
                return true;
            }

            // The whole custom-group stage takes a single progress slot: with previousStepCount 7
            // and totalSteps 10, the splash shows 8 of 10.
            messageRotator.SetSplashScreenProgress(previousStepCount + 1, totalSteps);
            messageRotator.Messages = [$"Loading Custom Groups..."];
            messageRotator.ForceUpdate();
            LoadedSavedSelectionName = $"Loading Custom Groups";
            LoadedSavedSelectionNumber = string.Empty;

            // The groups view model is resolved from the container and initialized with null and
            // true before its CustomGroupList is read.
            var savedSelectionsViewModel = DI.Get<ManageCustomGroupsViewModel>();
            await savedSelectionsViewModel.InitializeManageCustomGroupsViewModelAsync(null, true);

            // A null list means there is nothing to run, which still counts as success.
            if (savedSelectionsViewModel.CustomGroupList == null)
            {
                return true;
            }


            // ToList takes a copy, so changes to the view model's collection during the awaits
            // below do not disturb this loop.
            var CustomGroups = savedSelectionsViewModel.CustomGroupList.ToList();
            var stepCount = CustomGroups.Count;
            foreach (var customGroupViewModel in CustomGroups)
            {
                // stepNumber is the 1-based position in the copy; for example, the third group is
                // reported as 3 of stepCount.
                var stepNumber = (CustomGroups.IndexOf(customGroupViewModel)) + 1;

                // A group runs only when it is active and has a price level. Because
                // ExecuteSingleCustomGroupAsync catches every exception other than cancellation,
                // one failing group does not stop the groups after it.
                if (customGroupViewModel.Active && customGroupViewModel.FuturePricePanelViewModel.SelectedFuturePriceLevel != AlveTro.Common.Enums.SetToPriceLevelEnum.NotSet)
                {
                    await ExecuteSingleCustomGroupAsync(customGroupViewModel, stepNumber, stepCount, strategyProcessingStepResults, messageRotator);
                }
                else
                {
                    LogSkippedCustomGroup(customGroupViewModel, stepNumber, stepCount, strategyProcessingStepResults);
                }
            }

            return true;
        }

        private async Task ExecuteSingleCustomGroupAsync(
            CustomGroupViewModel customGroup,
            int stepNumber,
            int stepCount,
            List<StrategyProcessingStepResult> strategyProcessingStepResults,
            MessageRotator messageRotator)
        {
            // The result is added to the shared list before any work, so a group that fails
            // partway still appears with whatever it had filled in.
            var result = new StrategyProcessingStepResult("Custom Group", customGroup.GroupName, stepNumber, stepCount, false);
            strategyProcessingStepResults.Add(result);

            var executionStartTime = DateTime.Now;

            try
            {
                logger.LogInformation("Group Name: " + customGroup.GroupName);
                messageRotator.Messages = [$"Custom Group {stepNumber}/{stepCount}: {customGroup.GroupName}",
                $"Processing {customGroup.SkuCount} SKUs..."];
                messageRotator.ForceUpdate();

                var futurePriceActionList = customGroup.FuturePricePanelViewModel.GetFuturePriceActionList();
                // One filter dictionary is shared by all of this group's batches;
                // ConfigureFiltersForBatch overwrites its entries each time.
                var filters = new Dictionary<string, List<string>>();
                var storeNumberDictionary = GetStoreNumbersSearchDictionary(customGroup.GroupInstructions);

                var totalSkus = customGroup.SkuCount;
                var processedSkus = 0;

                // Two marker actions are appended after the panel's actions for every group, and
                // they also appear in result.FuturePriceAction and in the detail log.
                futurePriceActionList.Add($"ACTIONLOCK~G");
                futurePriceActionList.Add($"ACTIONSTRATEGYSTEP~CustomGroup-{customGroup.GroupName}");
                // These fields are set before batching starts, so a failed group's result still
                // carries its rule and action text.
                result.RuleText = customGroup.GroupInstructions;
                result.FuturePriceAction = string.Join(", ", futurePriceActionList);
                result.RoundingApplied = customGroup.UseRounding;
                result.RoundingSchemeName = customGroup.RoundingSchemeName;

                logger.LogInformation($"Processing Custom Group '{customGroup.GroupName}' with {totalSkus} SKUs in batches of {SKU_BATCH_SIZE}");

                // Log the future price action details
                logger.LogInformation($"   📋 Future Price Actions: {string.Join(", ", futurePriceActionList)}");
                // All store values are flattened into one list for the log, or shown as "ALL" when
                // the group names no store filter.
                logger.LogInformation($"   📋 Store Filter: {(storeNumberDictionary.Count > 0 ? string.Join(", ", storeNumberDictionary.SelectMany(x => x.Value)) : "ALL")}");

                // Log the first few SKUs as sample for debugging
                if (customGroup.Skus?.Count > 0)
                {
                    var sampleSkus = customGroup.Skus.Take(5).Select(s => s.Sku).ToList();
                    logger.LogInformation($"   📋 Sample SKUs (first {sampleSkus.Count}): {string.Join(", ", sampleSkus)}");
                }

                // Each pass advances by the count the batch returns. With 2,500 SKUs and a batch
                // size of 1,000, the offsets are 0, 1,000 and 2,000, with batches of 1,000, 1,000
                // and 500. A missing Set-to SKU returns the whole remainder, which ends the loop
                // at once.
                while (processedSkus < totalSkus)
                {
                    var skusInBatch = await ProcessCustomGroupBatchAsync(
                        customGroup, processedSkus, SKU_BATCH_SIZE, totalSkus,
                        futurePriceActionList, filters, storeNumberDictionary, result,
                        stepNumber, stepCount, messageRotator);

                    processedSkus += skusInBatch;

                    // Check for cancellation between batches
                    if (IsCancellationRequestedSafe)
                    {
                        // Cancellation is checked between batches, so batches that have already
                        // been applied stay applied.
                        throw new TaskCanceledException();
                    }
                }

                // ProcessingEnd is set only when every batch has completed without throwing.
                result.ProcessingEnd = DateTime.Now;

                logger.LogInformation($"✓ Applied Custom Group '{customGroup.GroupName}' to {result.SkusAffected} SKUs (Total in group: {totalSkus})");

                // The key is built from the group name, so two groups sharing a name leave only
                // the later count.
                strategyCounts[$"CustomGroup-{customGroup.GroupName}"] = result.SkusAffected;

                // Log the completed custom group execution
                if (executingStrategy)
                {
                    // Writing the detail log is wrapped on its own, so a logging failure is only a
                    // warning and does not mark the group as failed.
                    try
                    {
                        // This entry is also written for a group skipped because its Set-to SKU is
                        // missing. Its Status comes only from SkusAffected: zero gives "Executed
                        // (No Changes)".
                        var detailLog = new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = ActiveStrategy,
                            StepName = customGroup.GroupName,
                            StepType = "Custom Group",
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = executionStartTime,
                            StepEndTime = DateTime.Now,
                            RuleText = customGroup.GroupInstructions,
                            FuturePriceAction = string.Join(", ", futurePriceActionList),
                            SkusAffected = result.SkusAffected,
                            SqlExecutedSuccessfully = true,
                            LoadedSuccessfully = true,
                            RoundingApplied = customGroup.UseRounding,
                            RoundingSchemeName = customGroup.RoundingSchemeName ?? "",
                            AppliedFilters = storeNumberDictionary.Count > 0 ? storeNumberDictionary.Select(kvp => $"{kvp.Key}: {string.Join(",", kvp.Value)}").ToList() : ["ALL Stores"],
                            Status = result.SkusAffected > 0 ? "Executed Successfully" : "Executed (No Changes)",
                            AdditionalInfo = new Dictionary<string, string>
                            {
                                ["TotalSkusInGroup"] = totalSkus.ToString(),
                                ["BatchSize"] = SKU_BATCH_SIZE.ToString(),
                                ["PriceLevel"] = customGroup.FuturePricePanelViewModel?.SelectedFuturePriceLevel.ToString() ?? "Unknown",
                                ["SampleSkus"] = customGroup.Skus?.Count > 0 ?
                                    string.Join(", ", customGroup.Skus.Take(5).Select(s => s.Sku)) : "None"
                            }
                        };

                        await strategyExecutionLoggerService.LogStepDetailAsync(detailLog);
                        logger.LogDebug("📝 Logged Custom Group execution details for '{GroupName}'", customGroup.GroupName);
                    }
                    catch (Exception loggingEx)
                    {
                        logger.LogWarning(loggingEx, "Failed to log Custom Group execution details for '{GroupName}'", customGroup.GroupName);
                    }
                }

                // Check for cancellation after the custom group completes
                if (IsCancellationRequestedSafe)
                {
                    // A second cancellation check runs after the group's logging, before control
                    // returns to the next group.
                    throw new TaskCanceledException();
                }
            }
            catch (TaskCanceledException)
            {
                // This catch must stay above the general one: TaskCanceledException derives from
                // Exception and would otherwise be swallowed and recorded as a group failure.
                throw; // Re-throw cancellation exception to be handled at strategy level
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"❌ Error processing Custom Group: {customGroup.GroupName}");
                // The error is stored rather than rethrown. The loop moves on to the next group,
                // and ProcessStepResult would read this result as a failure.
                result.Exception = ex;

                // Log the failed custom group execution
                if (executingStrategy)
                {
                    try
                    {
                        // The failure entry has exception details and the SKUs affected before the
                        // error, but no action, filter or rounding fields.
                        var detailLog = new StrategyExecutionDetailLog
                        {
                            Timestamp = DateTime.Now,
                            StrategyName = ActiveStrategy,
                            StepName = customGroup.GroupName,
                            StepType = "Custom Group",
                            StepNumber = stepNumber,
                            TotalSteps = stepCount,
                            StepStartTime = executionStartTime,
                            StepEndTime = DateTime.Now,
                            RuleText = customGroup.GroupInstructions,
                            SkusAffected = result.SkusAffected,
                            HasException = true,
                            ExceptionType = ex.GetType().Name,
                            ExceptionMessage = ex.Message,
                            ExceptionStackTrace = ex.StackTrace ?? "",
                            Status = "Failed"
                        };

                        await strategyExecutionLoggerService.LogStepDetailAsync(detailLog);
                    }
                    catch (Exception loggingEx)
                    {
                        logger.LogWarning(loggingEx, "Failed to log Custom Group error for '{GroupName}'", customGroup.GroupName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns how many SKUs the caller should advance by. Normally that is this batch's size,
        /// even when the batch is skipped for lacking an executable action. When the Set-to SKU is
        /// missing, it is the whole remainder; an empty batch gives 0.
        /// </summary>
        private async Task<int> ProcessCustomGroupBatchAsync(
            CustomGroupViewModel customGroup,
            int processedSkus,
            int batchSize,
            int totalSkus,
            List<string> futurePriceActionList,
            Dictionary<string, List<string>> filters,
            Dictionary<string, List<string>> storeNumberDictionary,
            StrategyProcessingStepResult result,
            int stepNumber,
            int stepCount,
            MessageRotator messageRotator)
        {
            // Get the current batch of SKUs
            var customGroupSkus = customGroup.Skus
                .Skip(processedSkus)
                .Take(batchSize)
                .ToList();

            if (customGroupSkus.Count == 0)
            {
                // An empty window advances nothing.
                logger.LogWarning($"No SKUs in batch starting at offset {processedSkus} for group '{customGroup.GroupName}'");
                return 0;
            }

            // Work on a copy of the future price actions for this batch
            var futureActionList = futurePriceActionList.ToList();

            // With no executable pricing action the batch is counted as processed but nothing is
            // applied. Each later batch of the group repeats this check and logs the same warning.
            if (!FuturePriceActionListHelper.HasExecutablePricingAction(futureActionList))
            {
                logger.LogWarning(
                    "Custom group '{Group}' has no executable pricing action (e.g. Fixed Retail selected with a blank price). Batch at offset {Offset} skipped — this group applies nothing.",
                    customGroup.GroupName, processedSkus);
                UpdateCustomGroupBatchProgress(totalSkus, batchSize, processedSkus + customGroupSkus.Count, customGroup.GroupName, stepNumber, stepCount, messageRotator);
                return customGroupSkus.Count;
            }

            var skuList = customGroupSkus.Select(x => x.Sku).ToList();

            // The range is logged 1-based: the batch at offset 1,000 holding 500 SKUs logs
            // 1001-1500.
            logger.LogDebug($"Processing batch: SKUs {processedSkus + 1}-{processedSkus + skuList.Count} of {totalSkus} for group '{customGroup.GroupName}'");

            // Only process if we have valid SKUs in this batch
            if (skuList.Count > 0)
            {
                // Configure filters for this batch
                ConfigureFiltersForBatch(filters, skuList, storeNumberDictionary);

                // The filters passed here already hold this batch's SKUs and any single store
                // filter.
                var outcome = await ApplyFuturePriceActionsAsync(futureActionList, false, filters);

                if (outcome.Exception == null)
                {
                    // RecordsUpdated is added per batch, so SkusAffected ends up as the total of
                    // updated records across all batches.
                    result.SkusAffected += outcome.RecordsUpdated;

                    if (outcome.RecordWithFPChangeFromCP > 0)
                    {
                        result.RecordWithFPChangeFromCP += outcome.RecordWithFPChangeFromCP;
                    }

                    logger.LogDebug($"Batch applied successfully: {outcome.RecordsUpdated} records updated");
                }
                else if (outcome.TargetSkuNotFound)
                {
                    // The group itself is misconfigured (stale Set-to SKU) — every batch would fail
                    // the same way. Skip the rest of this group's batches and mark the log entry.
                    logger.LogWarning(
                        "Custom group '{Group}' skipped: {Detail} — the Set-to SKU no longer exists.",
                        customGroup.GroupName, outcome.Exception.Message);
                    // The group is flagged as skipped with a reason, but result.Exception stays
                    // null, so ProcessStepResult treats it as a success. Returning total minus
                    // processed, such as 2,500 − 1,000 = 1,500, ends the caller's loop.
                    result.SkippedNotConfigured = true;
                    result.SkippedReason = $"{outcome.Exception.Message} — the group's \"Set to Sku\" item no longer exists; edit the group and pick a new price level";
                    return totalSkus - processedSkus;
                }
                else
                {
                    // A batch failure is logged and rethrown, so the caller records it in
                    // result.Exception and the group is reported as failed.
                    logger.LogError(outcome.Exception, $"Error applying custom group batch at offset {processedSkus} for group '{customGroup.GroupName}'");
                    // ExceptionDispatchInfo rethrows the original exception with its stack trace.
                    // ExecuteSingleCustomGroupAsync's general catch then stores it on the result.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(outcome.Exception).Throw();
                }
            }

            // Update progress for large custom groups
            UpdateCustomGroupBatchProgress(totalSkus, batchSize, processedSkus + customGroupSkus.Count, customGroup.GroupName, stepNumber, stepCount, messageRotator);

            // After a batch is applied, the caller advances by this batch's size.
            return customGroupSkus.Count;
        }

        /// <summary>
        /// Mutates the shared per-group dictionary. A store filter is added only when the group
        /// names exactly one store key; with two or more keys, no store entry is added by this
        /// method.
        /// </summary>
        private void ConfigureFiltersForBatch(
            Dictionary<string, List<string>> filters,
            List<string> skuList,
            Dictionary<string, List<string>> storeNumberDictionary)
        {
            // The indexer replaces the previous batch's SKU list instead of adding to it.
            filters["SKU"] = skuList;

            // Only one store filter can be used per batch
            if (storeNumberDictionary.Count == 1)
            {
                // Add throws on a duplicate key, and the dictionary survives across batches.
                // Removing both store key names first lets later batches re-add a key with either
                // of those names.
                filters.Remove("StoreGroup");
                filters.Remove("StoreNumber");
                filters.Add(storeNumberDictionary.First().Key, storeNumberDictionary.First().Value);
                logger.LogInformation("Store filter applied: {FilterKey} = [{FilterValues}]",
                    storeNumberDictionary.First().Key,
                    string.Join(", ", storeNumberDictionary.First().Value));
            }
            else if (storeNumberDictionary.Count == 0)
            {
                // No store filter specified - apply to all stores
                logger.LogInformation("No store filter in custom group — rule will apply to ALL stores via table selection");
            }
        }

        /// <summary>
        /// Progress text is shown only when the group needs more than one batch. processedSkus here
        /// already includes the current batch: 1,000 of 2,500 gives 0.4, which the P0 format shows
        /// as 40 %.
        /// </summary>
        private void UpdateCustomGroupBatchProgress(
            int totalSkus,
            int batchSize,
            int processedSkus,
            string groupName,
            int stepNumber,
            int stepCount,
            MessageRotator messageRotator)
        {
            // Only update UI for large custom groups (more than one batch)
            if (totalSkus > batchSize)
            {
                var progressPercentage = (double)processedSkus / totalSkus;

                // Update the message rotator with current progress
                messageRotator.Messages = [
                    $"Custom Group {stepNumber}/{stepCount}: {groupName}",
                    $"Processed {processedSkus}/{totalSkus} SKUs ({progressPercentage:P0})"
                ];
                messageRotator.ForceUpdate();
            }
        }

        /// <summary>
        /// Records a group that did not run. The reason follows the same checks the caller uses:
        /// inactive is tested first, then a missing price level. The entry is flagged
        /// SkippedNotConfigured with zero SKUs, so it is listed beside the executed groups.
        /// </summary>
        private void LogSkippedCustomGroup(
            CustomGroupViewModel customGroup,
            int stepNumber,
            int stepCount,
            List<StrategyProcessingStepResult> strategyProcessingStepResults)
        {
            string reason;
            if (!customGroup.Active)
            {
                reason = "group is disabled";
                logger.LogInformation($"⊘ Custom Group '{customGroup.GroupName}' skipped - marked as inactive");
            }
            else if (customGroup.FuturePricePanelViewModel.SelectedFuturePriceLevel == AlveTro.Common.Enums.SetToPriceLevelEnum.NotSet)
            {
                reason = "no future price level set — the group has nothing to price with";
                logger.LogWarning($"⊘ Custom Group '{customGroup.GroupName}' skipped - no future price level set");
            }
            else
            {
                reason = "not runnable as configured";
                logger.LogWarning($"⊘ Custom Group '{customGroup.GroupName}' skipped - not runnable as configured");
            }

            // Create a result entry for skipped groups so it appears in the log
            var result = new StrategyProcessingStepResult("Custom Group", customGroup.GroupName, stepNumber, stepCount, false)
            {
                SkippedNotConfigured = true,
                SkippedReason = reason,
                RuleText = customGroup.GroupInstructions,
                SkusAffected = 0
            };
            strategyProcessingStepResults.Add(result);
        }
        
        #endregion
    }
}
