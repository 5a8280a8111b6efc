using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI.Interactivity;
using AlveTro.Extensions;
using DevExpress.Xpo;
using System.Security.Cryptography;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Printing;
using DevExpress.Xpo.DB;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Common.Models.DapperModels;
using AlveTro.DataImport.Services;
using AlveTro.Common.Constants;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Database.Extensions;
using AlveTro.Models;
using System.Windows.Documents;
using AlveTro.Services.ConfigurationServices;


namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        private async Task<bool> ShowImportFiles()
        {
            var refreshDataOnClose = false;
            await Task.Delay(0);  //Force the compiler to recognize this method as async
            try
            {
                if (!DoButtonsWork)
                {
                    HideSplashScreen();
                    return false;
                }

                var defaultImportPath = applicationSettingsService.GetDefaultImportPath();
                if (!Directory.Exists(defaultImportPath))
                {
                    MessageBoxService.ShowMessage($"Import File path does not exist! \n{defaultImportPath}\n\nPlease update in Tools/Options.", "Import Path Error", MessageButton.OK, MessageIcon.Warning);
                    BringWindowToFront();
                    return false;
                }

                // Check if vendor data is stale — the pricing calculations depend on it.
                var lastSyncDate = applicationSettingsService.GetValue(ApplicationSettingKey.LastVendorDataSyncDate, DateTime.MinValue);
                bool isStale;
                // DateTime.MinValue is the default passed to GetValue, so it marks "never synced"
                // and always counts as stale.
                if (lastSyncDate == DateTime.MinValue)
                {
                    isStale = true;
                }
                else if (!applicationSettingsService.UsesDravezaCatalog())
                {
                    // Without the DRAVEZA catalog, any sync before today's date is stale, weekends
                    // included.
                    isStale = lastSyncDate.Date < DateTime.Today;
                }
                else
                {
                    // Weekends do not count: the data is current if it is from the most recent weekday.
                    var mostRecentWeekday = DateTime.Today;
                    while (mostRecentWeekday.DayOfWeek == DayOfWeek.Saturday || mostRecentWeekday.DayOfWeek == DayOfWeek.Sunday)
                    {
                        mostRecentWeekday = mostRecentWeekday.AddDays(-1);
                    }

                    // With the DRAVEZA catalog, a sync from Friday still counts as current on Saturday
                    // and Sunday, because the loop walks today back to Friday; on Monday only a
                    // Monday sync passes.
                    isStale = lastSyncDate.Date < mostRecentWeekday;
                }

                if (isStale)
                {
                    // The day count truncates, so a sync 1.9 days ago reads as 1 day; the
                    // never-synced case is handled apart so MinValue is not subtracted from Now.
                    var daysAgo = lastSyncDate != DateTime.MinValue ? $"Vendor data was last synced {(int)(DateTime.Now - lastSyncDate).TotalDays} day(s) ago ({lastSyncDate:MM/dd/yyyy h:mm tt})." : "Vendor data has never been synced.";
                    var staleMessage = $"{daysAgo}\n\nFor the most accurate pricing analysis, sync vendor data before importing store files.\n\nWould you like to sync vendor data now?";

                    // Headless import has no modal to show — log the gap and proceed.
                    if (IsHeadless)
                    {
                        logger.LogWarning("Headless import proceeding with stale vendor data: {Summary}", daysAgo);
                    }
                    else
                    {
                        var staleResult = MessageBoxService.ShowMessage(staleMessage, "Vendor Data Freshness", MessageButton.YesNoCancel, MessageIcon.Warning);
                        // Cancel abandons the import; No goes on with stale data, and Yes syncs
                        // first and then continues.
                        if (staleResult == MessageResult.Cancel)
                        {
                            return false;
                        }
                        if (staleResult == MessageResult.Yes)
                        {
                            // Sync vendor data first, then continue with the import
                            await SyncVendorData();
                        }
                    }
                }

                HideSplashScreen();

                // Yields before building the import view model so the splash screen can close
                // before the dialog or headless import starts.
                await Task.Yield();

                var importFilesViewModel = DI.Get<ImportFilesViewModel>();
                importFilesViewModel.Initialize(true);

                // Headless mode has no window on screen, so the import runs directly without the dialog.
                if (IsHeadless)
                {
                    logger.LogInformation("Headless import: running the file import without the Import Files dialog.");
                    await importFilesViewModel.RunHeadlessImportAsync();
                }
                else
                {
                    // BrowseAndProcessImportFile runs on the dispatcher thread because it opens a
                    // dialog.
                    DispatcherService.Invoke(() => importFilesViewModel.BrowseAndProcessImportFile());
                }
                BringWindowToFront();

                // A SqlException recorded on the view model takes priority over the general
                // Exception when classifying the failure.
                var exception = importFilesViewModel.SqlException ?? importFilesViewModel.Exception;
                // Any classified SQL resource failure goes to the import failure notice and ends
                // the import without updating dates or queuing cleanup steps.
                if (SqlResourceFailureClassifier.Classify(exception) != SqlResourceFailureKind.None)
                {
                    await NotifyImportFailureAsync(
                        new PosImportFailure(exception!, 0L, 0L, "Importing POS files", false),
                        "Import POS Data");
                    HideSplashScreen();
                    return false;
                }

                // Other SQL errors are handled but do not stop the code below, so a run that was
                // not cancelled still updates the STORE date.
                if (importFilesViewModel.SqlException is not null)
                {
                    HandleSqlException(importFilesViewModel.SqlException);
                }
                else if (importFilesViewModel.Exception is not null)
                {
                    // A non-SQL general exception is logged, shown and ends the import.
                    if (importFilesViewModel.Exception is SqlException sqlException)
                    {
                        HandleSqlException(sqlException);
                    }
                    else
                    {
                        logger.LogError(importFilesViewModel.Exception, "Import failed: {Message}", importFilesViewModel.Exception.Message);
                        if (!IsHeadless)
                        {
                            MessageBoxService.ShowMessage($"Import failed:\n\n{importFilesViewModel.Exception.Message}", "Import POS Data", MessageButton.OK, MessageIcon.Error);
                        }
                        HideSplashScreen();
                        return false;
                    }
                }

                if (!importFilesViewModel.Cancelled)
                {
                    // Update the data update date in the database
                    await databaseService.UpdateDataUpdateDateAsync("STORE");

                    // Remember whether the ingest already built the per-store main tables.
                    posIngestBuiltMainTables = importFilesViewModel.BuiltMainTablesDuringIngest;
                    if (posIngestBuiltMainTables)
                    {
                        logger.LogInformation("POS ingest built the per-store main tables; the rebuild will not rebuild them.");
                    }

                    // only show splash if a file was actually imported
                    if (importFilesViewModel.ImportedFile && importFilesViewModel.AutoContinue)
                    {
                        ShowSplashScreen();
                        SetSplashScreenState("Rebuilding Internal Database...");
                        SetSplashScreenProgress(1, 3);
                    }

                    // Cleanup steps are only queued when the main table will be rebuilt, and the
                    // true return value asks the caller to refresh data on close.
                    if (importFilesViewModel.RebuildMainTable)
                    {
                        refreshDataOnClose = true;
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RemoveDuplicateOverridesInSavedSelections, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.BreakAssocationsForPricingMethodsNotAvailable, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.AddOrRemoveMissingDepartments, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.RemoveDuplicateRuleNumbersInMarginRules, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.DetectIneffectiveRulesInGlobalOverrides, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.AddOrRemoveMissingVendors, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    }

                    importFilesViewModel.ImportFileProcessingDetail?.Finished();
                }
            }
            catch (Exception globalException)
            {
                logger.LogError(globalException, globalException.Message);
            }
            // Hides the splash screen on every path that reaches here, including the one shown for
            // the rebuild.
            HideSplashScreen();
            return refreshDataOnClose;
        }

#if ALVETRO_FOREIGN_API
        // Left out of the build: uncalled; built on StrategyMethodRepositoryDapper,
        // FileImportProcessingRepositoryXpo, LoadSelection, IUserSettingsService/UserSettingKey,
        // SaveSelectionLoadException(s), SavedSelectionLoadResult.Builder,
        // WindowOptions/ItemsEventArgs and StatusInfo, none of which exist in the tree.
        /// <summary>
        /// Loads a saved selection and turns a failed load into a stored prompt and a resubmit
        /// decision; exceptions never escape.
        /// </summary>
        private async Task<SavedSelectionLoadResult> WrapException(string saveSelectionName, bool refreshData)
        {
            List<GlobalFileConfigWithRuleNumber> globalSelectionConfigs = null;
            try
            {
                // A failure here is only logged, and LoadSelection is then called with null
                // configs.
                globalSelectionConfigs = await StrategyMethodRepositoryDapper.GetGlobalFileConfigsWithRuleNumbers();
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error loading global selection configs: {Message}", exception.Message);
            }
            Result<LoadSelectionFromStringResult> result = null;
            var errorMessages = new StringBuilder();
            var failedFilesData = new StringBuilder();
            var processingStepResults = new Dictionary<string, List<string>>();
            var resubmitAll = true;
            var actionTaken = StrategyLoadErrorAction.Cancel;
            try
            {
                result = await LoadSelection(saveSelectionName, globalSelectionConfigs, refreshData);

                DispatcherService.Invoke(() =>
                {
                    // StrategiesLoaded is set on the dispatcher thread because it is bound to the
                    // UI.
                    StrategiesLoaded = result?.Data?.StrategyDate != null;
                });

                if (result != null && result.Data != null && result.Data.HasResults)
                {
                    var userSettingsService = this.GetService<IUserSettingsService>();

                    processingStepResults = result.Data.ToProcessingStepDictionary();

                    // A full success returns at once with no prompt stored.
                    if (result.Success)
                    {
                        return new SavedSelectionLoadResult.Builder(true)
                        .WithProcessingStepResults(processingStepResults)
                        .Build();
                    }
                    else
                    {
                        // Mark each failed file and collect their info for the message and resubmit
                        List<string> failedFiles = [];
                        // Only failed steps that carry a FileImportStatusDateTime are marked as
                        // failed or listed; failed steps without one contribute only through the
                        // error messages.
                        foreach (var failedStep in result.Data.StepResults.Where(x => !x.Success))
                        {
                            var fileImportStatusDateTime = failedStep.FileImportStatusDateTime;
                            if (fileImportStatusDateTime != null)
                            {
                                var fileImportStatus = FileImportProcessingRepositoryXpo.GetFileImportProcessingStatus(fileImportStatusDateTime);

                                if (fileImportStatus != null)
                                {
                                    await FileImportProcessingRepositoryXpo.MarkFileAsFailedToLoad(returnDate: DateTime.Now, fileImportProcessingStatus: fileImportStatus, userName: GetCurrentUserName());
                                }

                                // A step with a date but no file name is still marked as failed in
                                // the database but is not listed to the user.
                                if (!string.IsNullOrEmpty(failedStep.FileName))
                                {
                                    var fileNameInfo = failedStep.FileName;
                                    if (fileImportStatusDateTime != null)
                                    {
                                        fileNameInfo += $" (Vendor Data Date: {fileImportStatusDateTime})";
                                    }
                                    failedFiles.Add(fileNameInfo);
                                }
                            }
                        }

                        if (failedFiles.Count > 0)
                        {
                            failedFilesData.AppendJoin("\n", failedFiles);
                        }


                        if (result.Data.ErrorMessages != null)
                        {
                            foreach (var groupedError in result.Data.ErrorMessages)
                            {
                                // Error groups with a blank key or no messages are left out of the
                                // prompt.
                                if (!string.IsNullOrWhiteSpace(groupedError.Key) && groupedError.Value.Any())
                                {
                                    errorMessages.AppendLine(groupedError.Key).AppendLine(string.Join("\n", groupedError.Value)).AppendLine();
                                }
                            }
                        }

                        // With no listed files, resubmitAll becomes false, so the result asks for
                        // no full margin update.
                        if (failedFilesData.Length == 0)
                        {
                            resubmitAll = false;
                        }

                        var strategyNameMessage = !result.Data.Strategies.IsNullOrEmpty() ? $"Strategies: {string.Join(", ", result.Data.Strategies?.Select(x => x.Name))}\n\n" : null;
                        var fileNameMessage = !failedFilesData.IsNullOrEmpty() ? $"Failed/Blank Files:\n{failedFilesData}\n\n" : null;
                        var isReloaded = result.Data.IsReloaded;
                        var resubmitMessage = isReloaded ? "The database has been reloaded to the end of yesterday with the latest file data." : "The existing database was preserved; no attempt was made to reload the database.";
                        if (failedFilesData.Length > 0)
                        {
                            resubmitMessage += $"\n\nPlease correct the listed files prior to importing.";
                        }
                        var newPrompt = new SaveSelectionLoadException.Prompt
                        {
                            Message = $"Failed to load saved selection '{saveSelectionName}':\n\n{resubmitMessage}\n\n{strategyNameMessage}{fileNameMessage}\n\n{errorMessages}\n\nWhat would you like to do?",
                            Errors = errorMessages.ToString(),
                            FailedFiles = failedFiles
                        };
                        // The prompt is stored in user settings so the failure details outlive
                        // this call.
                        await userSettingsService.SetAsync(UserSettingKey.SaveSelectionLoadException, newPrompt);

                        if (!string.IsNullOrEmpty(failedFilesData.ToString()))
                        {
                            // The message is only shown when there are failed files, and in that
                            // case resubmitAll is still true, so it names the entire selection.
                            MessageBoxService.ShowMessage($"Resubmitting and reimporting the files in {(resubmitAll ? "the entire selection" : "these files")}:\n{failedFilesData}", $"Import Status: {saveSelectionName}", icon: MessageIcon.Information);
                        }

                        // Failed files are marked for resubmission even when none were listed.
                        actionTaken = StrategyLoadErrorAction.ResubmitFailedFiles;
                    }
                }
                else if (result is not null && !result.Success && result.Message == SaveSelectionLoadExceptions.CannotLoadSelectionFromManualMarginEngine)
                {
                    // A selection saved from the manual margin engine opens the manual selection
                    // window modally; the method then falls through to the default result with the
                    // Cancel action.
                    var windowService = this.GetService<IWindowService>();
                    DispatcherService.Invoke(() =>
                    {
                        windowService.ShowWindow(WindowOptions.ManualMarginSelectionWindow, (ItemsEventArgs e) =>
                        {
                            e.UpdatedSelectionInMemory = false;
                        }, proceedWithManualMarginSelectionWindow, isModal: true, hidable: false);
                    });
                }
                else
                {
                    // When the result has no step results but no special failure, its data is
                    // returned as is; a null result here throws, and the catch below turns that
                    // into a Cancel result.
                    return result.Data;
                }
            }
            catch (Exception exception)
            {
                var errorMessage = $"Exception: Failed to load saved selection '{saveSelectionName}':\n\n{exception.Message}";
                // The catch stores the full exception text in the prompt, while the status bar
                // shows only its message.
                StatusInfo.Message = errorMessage;

                var newPrompt = new SaveSelectionLoadException.Prompt
                {
                    Message = errorMessage,
                    Errors = exception.ToString()
                };

                await this.GetService<IUserSettingsService>().SetAsync(UserSettingKey.SaveSelectionLoadException, newPrompt);

                actionTaken = StrategyLoadErrorAction.Cancel;
            }

            // Reached after a load failure, a manual margin selection or an exception; actionTaken
            // stays Cancel unless failed steps were processed.
            return new SavedSelectionLoadResult.Builder(
                resubmitMarginUpdate: resubmitAll,
                strategyLoadErrorActionTaken: actionTaken)
            .WithProcessingStepResults(processingStepResults)
            .Build();
        }
#endif
    }
}
