/*
 * Loads one named step of the active pricing strategy from the GlobalFileConfig table into the
 * selection controls and reports the outcome in a SavedSelectionLoadResult. It runs in two modes,
 * chosen by the shared executingStrategy flag. A manual load drives the splash screen and shows
 * message boxes. A strategy run writes audit rows through strategyExecutionLoggerService and asks,
 * or auto-applies a remembered choice, whether to continue after a failure. A failed load is
 * retried once, and missing filter values are then sorted into steps that may still run, steps to
 * skip and real errors. Along the way it updates LoadedSavedSelectionName,
 * LoadedSavedSelectionNumber, executingStrategy, strategyErrorActionForExecution and the splash
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using Dapper.FastCrud;

using Microsoft.Extensions.Logging;
using AlveTro.Database;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel
{
    /// <summary>
    /// Every outcome comes back on the result rather than as a thrown exception. Callers in a
    /// strategy run should read ContinueProcessingStrategy, SkippedNoMatchingData and AutoContinued
    /// as well as Success, because a skipped step and a continued failure both return without
    /// Success being set to true here.
    /// </summary>
    public async Task<SavedSelectionLoadResult> LoadUIFromSavedSelectionNameAsync(string saveSelectionName, bool refreshData = false)
    {
        // The result captures executingStrategy at construction. The field itself may be switched
        // off and back on further down while a failure dialog is shown.
        var successfulStepLoad = new SavedSelectionLoadResult(saveSelectionName, refreshData, executingStrategy);
        // Start time for the audit rows below. It is taken before the rebuild wait, so that wait
        // counts toward the step's logged duration.
        var stepStartTime = DateTime.Now;

        // The flag is kept so the error path can say the panel was being rebuilt, instead of
        // telling the user a field is missing from the view.
        bool selectionBoxRebuildWasPending = await WaitForSelectionBoxRebuildAsync();    // on startup, rebuild may not have kept up wiith load

        try
        {
            // Splash progress is started only for manual loads. During a strategy run the caller's
            // splash stays up, and only its state text below is changed.
            if (!executingStrategy)
            {
                ShowSplashScreen();
                SetSplashScreenProgress(3, 10);
            }
            SetSplashScreenState($"Loading {saveSelectionName}...");
            // Runs after the rebuild wait and before any rule text is applied, so the load starts
            // from the state this reset leaves.
            ResetAllSelectionControls();

            #region Load Selection into Filter Controls
            // This block loads the saved selection into the UI selection boxes and the text-box below
            // this affects the selection, and updates the Saved Selection name and number
            // This block is what users action as a manual selection
            string activeStrategyName = pricingStrategyService.ActiveStrategyName;

            // With no active strategy, the whole load is skipped and control falls through to the
            // failure return after the try block.
            if (!string.IsNullOrEmpty(activeStrategyName))
            {
                // Get rule value directly from database
                string sql = @"
SELECT ROW_NUMBER() OVER (ORDER BY ID) AS RuleNumber, ID, Section, Name, [Key], Value
FROM GlobalFileConfig
WHERE Section = 'STRATEGIES'
  AND Name = @ActiveStrategyName
  AND [Key] NOT IN ('Custom Groups', 'Sku Level Exceptions', 'PLACEHOLDER')
ORDER BY ID";


                // ROW_NUMBER is computed after the WHERE filter, so the excluded keys take no
                // numbers. Example: IDs 4, 7 ('Custom Groups') and 9 give rule numbers 1 and 2 for
                // IDs 4 and 9.
                var strategySteps = await databaseService.QueryAsync<GlobalFileConfigWithRuleNumber>(sql, new { ActiveStrategyName = activeStrategyName }, 600, false);

                // A null result is treated as an empty list, which leads to the not-found path
                // rather than an exception.
                if (strategySteps == null) { strategySteps = new List<GlobalFileConfigWithRuleNumber>(); }

                // The key match is case-sensitive string equality. If the strategy holds the same
                // name twice, the row with the lowest ID wins because of the query's ORDER BY.
                var step = strategySteps.Where(s => s.Key == saveSelectionName).FirstOrDefault();

                // A missing step, or one with empty rule text, skips everything below and ends in
                // the failure return after the try block. In a strategy run that path writes no
                // audit row and shows no dialog.
                if (step != null && !string.IsNullOrEmpty(step.Value))
                {
                    int ruleNumber = step.RuleNumber;

                    // These are set before the load is attempted, so the shown name and number
                    // reflect this step even if loading it fails.
                    LoadedSavedSelectionName = saveSelectionName;
                    LoadedSavedSelectionNumber = ruleNumber.ToString();
                    successfulStepLoad.RuleText = step.Value;

                    // Load the selection in UI
                    var loadSelectionResult = await LoadUIFromFromSavedSelectionNameStringAsync(saveSelectionName, step.Value);

                    // Only one retry is made. If a rebuild was pending, the wait itself lets the
                    // panel settle. Otherwise a fixed 500 ms delay is given before the second
                    // attempt.
                    if (!loadSelectionResult.IsSuccess)
                    {
                        // Reload once a pending selection-box rebuild has finished, OR after a quick settle wait
                        bool rebuildWasPending = await WaitForSelectionBoxRebuildAsync();

                        if (!rebuildWasPending)
                        {
                            await Task.Delay(500);
                        }
                        else
                        {
                            // Recording the rebuild here makes the messages below blame unreadable
                            // selection boxes on the rebuild rather than on the view.
                            selectionBoxRebuildWasPending = true;
                        }

                        loadSelectionResult = await LoadUIFromFromSavedSelectionNameStringAsync(saveSelectionName, step.Value);
                    }

                    // Checks for Rounding Scheme and Cost Break model
                    bool missingRoundingScheme = loadSelectionResult?.Value?.RoundingSchemeValid == false;

                    bool missingCostBreak = loadSelectionResult?.Value?.CostBreakValid == false;

                    // A null Value counts as failure: it makes the Count comparison null, which is
                    // not equal to 0.
                    var success = (loadSelectionResult?.IsSuccess == true
                      && loadSelectionResult?.Value?.UnableToLoadSelectionBoxNames.Count == 0
                      && !missingRoundingScheme
                      && !missingCostBreak);

                    if (success)
                    {
                        #region Success

                        // Audit the successful load (best-effort)
                        if (executingStrategy)
                        {
                            try
                            {
                                var stepLog = new StrategyExecutionDetailLog
                                {
                                    Timestamp = DateTime.Now,
                                    StrategyName = ActiveStrategy,
                                    StepName = saveSelectionName,
                                    StepNumber = ruleNumber,
                                    StepStartTime = stepStartTime,
                                    StepEndTime = DateTime.Now,
                                    RuleText = step.Value,
                                    LoadedSuccessfully = true,
                                    Status = "Loaded Successfully"
                                };
                                await strategyExecutionLoggerService.LogStepDetailAsync(stepLog);
                                logger.LogInformation("📝 Logged successful step load for '{StepName}' to detail log", saveSelectionName);
                            }
                            catch (Exception logEx)
                            {
                                logger.LogWarning(logEx, "Failed to log successful load for '{StepName}'", saveSelectionName);
                            }
                        }


                        // Filters are applied only after a clean load. Partial loads that are
                        // allowed to run return earlier without reaching this.
                        if (refreshData)
                        {
                            if (!executingStrategy)
                            {
                                SetSplashScreenState("Refreshing Data...");
                            }
                            await ApplyFiltersAsync();
                        }

                        #endregion
                    }
                    else
                    {
                        #region Error

                        // Two texts are built side by side. errorMessage is the long form for the
                        // dialog and the warning log. selectionProblemList is the short form
                        // stored as the failure reason on the result and in the audit rows.
                        StringBuilder errorMessage = new StringBuilder();
                        errorMessage.AppendLine($"There was a problem loading Saved Selection\n\n#{ruleNumber} Name: {saveSelectionName}\n");

                        StringBuilder selectionProblemList = new StringBuilder();
                        var unableToLoadSelectionBoxNames = loadSelectionResult?.Value?.UnableToLoadSelectionBoxNames ?? new Dictionary<string, string>();

                        // The panel counts as settling if a rebuild was seen, the rebuild gate is
                        // still set, or the panel has no controls. This only changes the wording
                        // for boxes that could not be read.
                        bool selectionPanelStillSettling = selectionBoxRebuildWasPending || _selectionBoxRebuildGate is not null || CountSelectionPanelControls() == 0;
                        // Filters whose requested values were all missing from the data, with those values
                        Dictionary<string, List<string>> missingVariables = [];
                        // Continuing past missing values is considered only when every problem is
                        // value-level. At least one box must be reported, each with a non-empty
                        // list of missing values, and neither the rounding scheme nor the cost
                        // break may be invalid. Any unreadable box rules it out.
                        bool excludeContinueAllowed =
                            unableToLoadSelectionBoxNames.Count > 0
                            && !unableToLoadSelectionBoxNames.Any(kvp => string.IsNullOrEmpty(kvp.Value))
                                && !(loadSelectionResult?.Value?.RoundingSchemeValid == false)
                                && !(loadSelectionResult?.Value?.CostBreakValid == false);

                        // Set when at least one filter lost all of its requested values, not just
                        // some of them.
                        bool canContinueExecution = false;


                        // An invalid rounding scheme is written into both messages and also added
                        // as a load error on the result.
                        if (loadSelectionResult?.Value?.RoundingSchemeValid == false)
                        {
                            string roundingError = $"Rounding Scheme '{loadSelectionResult?.Value?.RoundingSchemeName}' does not exist";
                            errorMessage.AppendLine($"{roundingError}\n");
                            selectionProblemList.AppendLine($"{roundingError}");

                            successfulStepLoad.AddLoadError(new SavedSelectionLoadError(loadedSavedSelectionName));
                        }

                        if (loadSelectionResult?.Value?.CostBreakValid == false)
                        {
                            string costBreakError = $"Cost Break model '{loadSelectionResult?.Value?.CostBreakName}' no longer exists in this database. Recreate it under Cost Break, or edit this step to price to something else.";
                            errorMessage.AppendLine($"{costBreakError}\n");
                            selectionProblemList.AppendLine($"{costBreakError}");
                        }

                        if (unableToLoadSelectionBoxNames.Count > 0)
                        {
                            errorMessage.AppendLine("Unable to load all Selections");
                            selectionProblemList.AppendLine("Unable to load all Selections:");

                            // Each entry maps a selection box key to a comma-separated list of
                            // values that were not found, or to an empty value.
                            foreach (var kvp in unableToLoadSelectionBoxNames)
                            {
                                // Show the field's display name (not the internal key) in both the log and the dialog
                                string displayName = fieldSettingsService.NameMapping(kvp.Key)?.DisplayText ?? kvp.Key;
                                // Example: key 'ItemGroup' with display text 'Item Group' gives
                                // 'ItemGroup (Item Group)'. When the two differ only by case, or
                                // no mapping exists, the key is shown alone.
                                string displayKey = displayName.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase) ? kvp.Key : $"{kvp.Key} ({displayName})";

                                // No values means the selection box itself could not be loaded
                                if (string.IsNullOrEmpty(kvp.Value))
                                {
                                    // Two causes share this branch, told apart only by
                                    // selectionPanelStillSettling: a panel rebuild during the
                                    // load, or a field absent from the view that the user must
                                    // add.
                                    string message = selectionPanelStillSettling
                                        ? $"Selection Box '{displayKey}' could not be read because the selection panel was being rebuilt. This step was NOT applied — re-run the strategy once the rebuild finishes."
                                        : $"Selection Box '{displayKey}' is not in the current view. Add it via Field Manager to use this strategy step.";
                                    string reason = selectionPanelStillSettling ? "Selection panel rebuilding" : "Field not in view";
                                    errorMessage.AppendLine($"\nSelection Box Name: {displayKey}");
                                    errorMessage.AppendLine(selectionPanelStillSettling ? "The selection panel was being rebuilt when this step loaded" : "Field is not in the current view");
                                    selectionProblemList.AppendLine($"  {message}");
                                    successfulStepLoad.AddLoadError(new SavedSelectionLoadError(kvp.Key, reason, "Value"));
                                }
                                else
                                {
                                    // A case-insensitive set of the values reported as not found,
                                    // split on commas with blanks dropped and entries trimmed.
                                    var notFoundSet = kvp.Value
                                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                                    // The full set the filter requested, AND just the found ones
                                    var requestedValues = step.Value
                                        .Split('|', StringSplitOptions.RemoveEmptyEntries)
                                        .Where(t => t.StartsWith(kvp.Key + "~", StringComparison.OrdinalIgnoreCase))
                                        .Select(t => t[(kvp.Key.Length + 1)..])
                                        .ToList();

                                    // The requested values come from the stored rule text, whose
                                    // conditions are '|'-separated 'Key~value' tokens. Example:
                                    // rule 'Brand~A|Brand~B|Size~L' with a Brand entry of 'A'
                                    // gives requested [A, B] and found [B], so Brand is partly
                                    // applied. An entry of 'A, B' leaves found empty.
                                    var foundValues = requestedValues
                                        .Where(v => !notFoundSet.Contains(v))
                                        .ToList();

                                    // Only a filter that lost every value goes into
                                    // missingVariables, with its full requested list, to be
                                    // checked against the data below. A partly found filter still
                                    // runs with its found values.
                                    if (foundValues.Count == 0)
                                    {
                                        // No matching data — candidate for continuation
                                        canContinueExecution = true;
                                        missingVariables[kvp.Key] = requestedValues;
                                    }

                                    // The wording follows the count of distinct not-found values,
                                    // so 'A, B' gives 'Values'.
                                    string namesType = (notFoundSet.Count > 1) ? "Values" : "Value";
                                    string shortMessage = $"Selection Box '{displayKey}' - {namesType} not in current data: {kvp.Value}";

                                    errorMessage.AppendLine($"\nSelection Box Name: {displayKey}");

                                    if (foundValues.Count > 0)
                                    {
                                        errorMessage.AppendLine($"Values that will be applied: {string.Join(", ", foundValues)}");
                                    }

                                    errorMessage.AppendLine($"{namesType} not in current data (excluded): {kvp.Value}");
                                    selectionProblemList.AppendLine($"  {shortMessage}");

                                    // Track as partial load (not skip)
                                    successfulStepLoad.AddLoadError(new SavedSelectionLoadError(kvp.Key, kvp.Value, namesType));
                                }
                            }
                        }

                        // There are three outcomes here. If every filter still has some values,
                        // the user is offered CONTINUE or STOP. If a filter lost all its values
                        // and they are absent from the data, the step is skipped or run directly.
                        // Otherwise a warning is added and the normal failure handling follows.
                        if (excludeContinueAllowed)
                        {
                            if (canContinueExecution)
                            {
                                // Names of the filters that act as exclusions. An empty
                                // case-insensitive set is used when the load returned none.
                                var excludeFields = loadSelectionResult?.Value?.ExcludeSelectionBoxNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                // A skipped or directly run step returns inside this block,
                                // without a failure audit row or a strategy dialog.
                                if (await AreAllValuesAbsentFromDataAsync(missingVariables))
                                {
                                    // A non-exclusion filter with no data means the step would update nothing — skip it
                                    if (missingVariables.Keys.Any(k => !excludeFields.Contains(k)))
                                    {
                                        // The result is marked skipped while Success stays unset,
                                        // and FailureReason carries the short problem list for the
                                        // caller.
                                        successfulStepLoad.SkippedNoMatchingData = true;
                                        successfulStepLoad.FailureReason = selectionProblemList.ToString().Trim();
                                        logger.LogInformation("Step '{StepName}' skipped — its filter values exist nowhere in the current data, so it would have updated 0 SKUs. {Detail}",
                                        saveSelectionName, string.Join("; ", missingVariables.Select(f => $"{f.Key}={string.Join(",", f.Value)}")));

                                        if (!executingStrategy)
                                        {
                                            HideSplashScreen();
                                            DevExpress.Mvvm.MessageBoxServiceExtensions.ShowMessage(MessageBoxService, errorMessage.ToString(), "Error Loading Saved Selection", MessageButton.OK, MessageIcon.Warning);
                                        }

                                        return successfulStepLoad;
                                    }

                                    // When every fully-missing filter is an exclusion, dropping it
                                    // excludes nothing. The step is therefore returned as a
                                    // success even though the load reported errors.
                                    logger.LogInformation("Step '{StepName}' executing normally — only exclusion filters were dropped and the excluded values exist nowhere in the current data, so they exclude nothing. {Detail}",
                                    saveSelectionName, string.Join("; ", missingVariables.Select(f => $"-{f.Key}={string.Join(",", f.Value)}")));

                                    if (!executingStrategy)
                                    {
                                        HideSplashScreen();
                                    }

                                    successfulStepLoad.Success = true;
                                    return successfulStepLoad;
                                }

                                // Here some fully-missing values do exist in the data, so running
                                // without that filter would widen the rule. The message says so,
                                // and the step goes on to the failure handling below.
                                errorMessage.AppendLine("\n⚠ This step cannot execute safely — one or more filter conditions have no matching values in the current data and would be completely removed from the WHERE clause. Executing without them would apply this pricing rule to far more items than intended.");
                            }
                            else
                            {
                                errorMessage.AppendLine("\nCONTINUE will execute this step for the valid values listed above.");
                                errorMessage.AppendLine("STOP will halt strategy execution.");
                            }
                        }

                        logger.LogWarning(errorMessage.ToString());

                        // Audit the failed load state (best-effort)
                        if (executingStrategy)
                        {
                            try
                            {
                                var stepLog = new StrategyExecutionDetailLog
                                {
                                    Timestamp = DateTime.Now,
                                    StrategyName = ActiveStrategy,
                                    StepName = saveSelectionName,
                                    StepNumber = ruleNumber,
                                    StepStartTime = stepStartTime,
                                    StepEndTime = DateTime.Now,
                                    RuleText = step.Value,
                                    LoadedSuccessfully = false,
                                    LoadFailureReason = selectionProblemList.ToString().Trim(),
                                    RoundingSchemeName = loadSelectionResult?.Value?.RoundingSchemeName ?? string.Empty,
                                    Status = "Load Failed"
                                };
                                await strategyExecutionLoggerService.LogStepDetailAsync(stepLog);
                                logger.LogInformation("📝 Logged step load failure for '{StepName}' to detail log", saveSelectionName);
                            }
                            catch (Exception logEx)
                            {
                                logger.LogWarning(logEx, "Failed to log load failure for '{StepName}'", saveSelectionName);
                            }
                        }

                        // executingStrategy is turned off while the dialog is up and turned back
                        // on only if the user continues, so after an abort it stays false when
                        // this call returns.
                        if (executingStrategy)
                        {
                            executingStrategy = false;
                            // When the stored action will be applied without asking, the splash is
                            // left visible. Otherwise it is hidden so the dialog can be seen, and
                            // each branch below undoes whichever was done.
                            bool autoApplyFailureAction = WillAutoApplyStrategyLoadError(strategyErrorActionForExecution);

                            if (!autoApplyFailureAction)
                            {
                                HideSplashScreen();
                            }

                            var failureStepTitle = $"#{ruleNumber} Name: {saveSelectionName}";
                            var (loadErrorUserChoice, loadErrorUserChoiceAutoApplied) = ShowStrategyLoadErrorDialog(failureStepTitle, errorMessage.ToString(), strategyErrorActionForExecution);
                            // The choice is stored so the next failure in the same run starts from
                            // it when WillAutoApplyStrategyLoadError is checked again.
                            strategyErrorActionForExecution = loadErrorUserChoice;
                            successfulStepLoad.AutoContinued = loadErrorUserChoiceAutoApplied;

                            try
                            {
                                var choiceText = loadErrorUserChoice switch
                                {
                                    StrategyLoadErrorAction.IgnoreAndContinue => "CONTINUE (Ignore Error)",
                                    StrategyLoadErrorAction.Wait => "CONTINUE (Wait for User Input)",
                                    StrategyLoadErrorAction.Abort => "TERMINATE (Abort Execution)",
                                    _ => "UNKNOWN"
                                };

                                // A separate audit row, written after the failure row, records
                                // whether the run continues.
                                var userChoiceLog = new StrategyExecutionDetailLog
                                {
                                    Timestamp = DateTime.Now,
                                    StrategyName = ActiveStrategy,
                                    StepName = saveSelectionName,
                                    StepNumber = ruleNumber,
                                    UserChoseToContinue = loadErrorUserChoice != StrategyLoadErrorAction.Abort,
                                    LoadFailureReason = $"Action: {choiceText}",
                                    Status = loadErrorUserChoice == StrategyLoadErrorAction.Abort ? "User Terminated" : "User Continued"
                                };
                                await strategyExecutionLoggerService.LogStepDetailAsync(userChoiceLog);
                            }
                            catch (Exception logEx)
                            {
                                logger.LogWarning(logEx, "Failed to log user choice for '{StepName}'", saveSelectionName);
                            }

                            // Abort returns with Success false, an exception naming the cancel,
                            // and ContinueProcessingStrategy false so the caller can stop the
                            // strategy.
                            if (loadErrorUserChoice == StrategyLoadErrorAction.Abort)
                            {
                                if (autoApplyFailureAction)
                                    HideSplashScreen();

                                successfulStepLoad.Exception = new Exception("User option to Cancel Execution of Strategy");
                                successfulStepLoad.Success = false;
                                successfulStepLoad.ContinueProcessingStrategy = false;
                                return successfulStepLoad;
                            }
                            else
                            {
                                // Both continue choices return here with Success left as it is on
                                // the result, while the run goes on.
                                executingStrategy = true;                       // continue processing strategy if continue option chosen
                                if (!autoApplyFailureAction)
                                    ShowSplashScreen();

                                return successfulStepLoad;
                            }
                        }
                        else // not executing a strategy, just the user pressed button, so don't even show continue flags
                        {
                            // A manual load shows the full message, then falls through to the
                            // success return below, so it reports Success true even though parts
                            // of the selection were not applied.
                            HideSplashScreen();
                            DevExpress.Mvvm.MessageBoxServiceExtensions.ShowMessage(MessageBoxService, errorMessage.ToString(), "Error Loading Saved Selection", MessageButton.OK, MessageIcon.Warning);
                        }

                        #endregion
                    }

                    // Reached after a clean load and after the manual-load error message.
                    if (!executingStrategy)
                    {
                        HideSplashScreen();
                    }

                    successfulStepLoad.Success = true;
                    return successfulStepLoad;
                }
            }

            #endregion
        }
        catch (Exception ex)
        {
            // Any exception in the try block ends up here and is kept on the result, including
            // those from the database query and the UI load.
            successfulStepLoad.Exception = ex;
            logger.LogError(ex, "Unable to load saved selection");

            // The strategy-run flow mirrors the load-failure dialog above, but uses the exception
            // message as the detail. The title carries no rule number because the step row may not
            // have been read.
            if (executingStrategy)
            {
                // Audit the exception (best-effort) before suppressing the splash
                try
                {
                    var stepLog = new StrategyExecutionDetailLog
                    {
                        Timestamp = DateTime.Now,
                        StrategyName = ActiveStrategy,
                        StepName = saveSelectionName,
                        StepStartTime = stepStartTime,
                        StepEndTime = DateTime.Now,
                        HasException = true,
                        ExceptionType = ex.GetType().Name,
                        ExceptionMessage = ex.Message,
                        ExceptionStackTrace = ex.StackTrace ?? string.Empty,
                        Status = "Exception"
                    };
                    await strategyExecutionLoggerService.LogStepDetailAsync(stepLog);
                }
                catch (Exception logEx)
                {
                    logger.LogWarning(logEx, "Failed to log exception for '{StepName}'", saveSelectionName);
                }

                executingStrategy = false;
                bool autoApplyFailureAction = WillAutoApplyStrategyLoadError(strategyErrorActionForExecution);

                if (!autoApplyFailureAction)
                    HideSplashScreen();

                var stepTitle = $"Step: {saveSelectionName}";
                var detailMessage = $"An exception occurred while loading this step:\n\n{ex.Message}";
                var (loadErrorUserChoice, loadErrorUserChoiceAutoApplied) = ShowStrategyLoadErrorDialog(stepTitle, detailMessage, strategyErrorActionForExecution);
                strategyErrorActionForExecution = loadErrorUserChoice;
                successfulStepLoad.AutoContinued = loadErrorUserChoiceAutoApplied;

                if (loadErrorUserChoice == StrategyLoadErrorAction.Abort)
                {
                    if (autoApplyFailureAction)
                        HideSplashScreen();

                    successfulStepLoad.ContinueProcessingStrategy = false;
                }
                else
                {
                    executingStrategy = true;                       // continue processing strategy if continue option chosen
                    if (!autoApplyFailureAction)
                        ShowSplashScreen();
                }

                // Both choices return Success false here. Only ContinueProcessingStrategy tells
                // the caller whether to go on.
                successfulStepLoad.Success = false;
                return successfulStepLoad;
            }
        }

        // Reached when there is no active strategy, when the step is missing or empty, or after an
        // exception during a manual load. In a strategy run nothing is shown and the splash is
        // left as it was.
        if (!executingStrategy) // not executing a strategy, just the user pressed button in UI, so don't even show continue flags
        {
            HideSplashScreen();
            ShowNotification("Load Error", "Unable to load saved selection", saveSelectionName);
        }

        successfulStepLoad.Success = false;
        return successfulStepLoad;

    }
}
