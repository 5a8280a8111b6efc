/*
 * Drives the Sybefen Critical Pricing workflow: an options dialog whose returned command chooses
 * between saving the selected rules as strategies, or applying each rule's future-price actions
 * and then loading the matching items into the main grid. Applying runs rule steps one by one: it
 * loads each step's saved selection into the UI, collects the Future Price panel's actions and
 * applies them, then summarizes the results. The load queries every main table with one predicate,
 * fills in a CPP reason per item, and records that predicate and the options. Follow-up actions
 * read the stored predicate back only while the grid still shows this list type and no strategy is
 * executing. Also holds the zone readiness check, store-number padding and the zone/store matchup
 * dialog.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core.Native;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Helper;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Views;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel
    {
        // Frozen predicate for the currently displayed Sybefen Critical Pricing list, so follow-up
        // actions (Set Future Price, Save as Strategies) operate on exactly what the grid shows.
        private string _sybefenCriticalPricingWhere;
        /// <summary>
        /// Options view model behind the currently shown list; set together with the predicate when
        /// a load succeeds.
        /// </summary>
        private SybefenCriticalPricingOptionsViewModel _sybefenCriticalPricingOptions;

        /// <summary>
        /// Resolves whether zone processing may go ahead; only the last path clears future prices
        /// before reporting ready.
        /// </summary>
        private async Task<ZoneProcessingStatus> SybefenZonesAreReadyToSync(List<int> zoneList)
        {
            // A null or empty zone list never counts as ready.
            if (zoneList == null || zoneList.Count == 0)
            {
                return ZoneProcessingStatus.ZonesNotProcessed;
            }

            // These two configurations report ready straight away, without the store-number check
            // or the future-price reset.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.RetailStoreSqlserver)
            {
                return ZoneProcessingStatus.ProcessingZonesReady;
            }

            if (databaseService.UseMySqlImportManager && databaseService.UseStoreGrouping)
            {
                return ZoneProcessingStatus.ProcessingZonesReady;
            }

            // Check for missing MM store numbers
            var zones = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();
            // Any single zone with a null or empty MM store number blocks processing.
            if (zones.Where(x => string.IsNullOrEmpty(x.MMStoreNumber)).Count() > 0)
            {
                return ZoneProcessingStatus.MissingMMStoreNumbers;
            }

            // Zero out future price before reprocessing zones.
            using var cts = new CancellationTokenSource();
            // Uses a fresh token that nothing cancels, so the reset is not interrupted from here.
            await ResetFuturePriceToZeroAsync(false, cts.Token);

            // Zones are ready to process.
            return ZoneProcessingStatus.ProcessingZonesReady;
        }

        /// <summary>
        /// Left-pads short values with zeros to five characters, e.g. "42" becomes "00042"; values
        /// of five or more characters come back unchanged.
        /// </summary>
        public static string SybefenNumberIt(string inStr)
        {
            try
            {
                return inStr.Length < 5 ? inStr.PadLeft(5, '0') : inStr;
            }
            catch (Exception ex)
            {
                var method = System.Reflection.MethodBase.GetCurrentMethod();
                string methodName = method?.Name ?? string.Empty;
                string className = method?.ReflectedType?.Name ?? string.Empty;

                _ = ($"{className}.{methodName}");
                return ex.ToString();
            }
        }

        /// <summary>
        /// Fetches the store/department zones and shows the matchup dialog modally, centred on the
        /// main window.
        /// </summary>
        public async Task SybefenZoneStoreMatchUp()
        {
            var zones = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();
            var dlg = new frmSybefenZonePriceStoreMatchup(zones) { Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Gates ShowSybefenCriticalPricing, which does nothing for any other primary vendor type.
        /// </summary>
        public virtual bool VendorIsVelleRex => applicationSettingsService.PrimaryVendorType == VendorTypeEnum.VelleRex;

        public virtual bool UseMySqlBigLittleReplacement => applicationSettingsService.GetValue(ApplicationSettingKey.UseMySqlBigLittleReplacement, false);

        public async Task ShowSybefenCriticalPricing()
        {
            if (!VendorIsVelleRex)
            {
                return;
            }

            var optionsVm = AlveTro.Extensions.DI.Get<SybefenCriticalPricingOptionsViewModel>();
            var dxImageConverter = new DXImageConverter();

            // Neither command's delegate does any work; the dialog only returns which command was
            // chosen, and the code after ShowDialog acts on that.
            var runCommand = new UICommand
            {
                Caption = "Just Run",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(_ =>
                {
                    // Dismiss the dialog; no further action needed.
                }, _ => true),
                Glyph = dxImageConverter.BitmapImageFromSvgPath("State_Validation_Valid_48x48.png")
            };

            // Caption starts from the current options and is kept current by the PropertyChanged
            // handler below.
            var saveAsStrategiesCommand = new UICommand
            {
                Caption = AlveTro.Helper.SybefenCriticalPricingHelper.GetSaveStrategyCaption(optionsVm),
                IsCancel = false,
                IsDefault = false,
                Command = new DelegateCommand<CancelEventArgs>(_ =>
                {
                    // Dismiss the dialog; the follow-up save runs from ShowSybefenCriticalPricing().
                }, _ => true),
                Glyph = new BitmapImage(new Uri("/Images/Camera32.png", UriKind.Relative))
            };

            // Re-label the save button as the selection state changes (one included
            // check saves a single strategy, several save one strategy each), and as the zone or
            // vendors change.
            ((INotifyPropertyChanged)optionsVm).PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SybefenCriticalPricingOptionsViewModel.HasSelection)
                    || e.PropertyName == nameof(SybefenCriticalPricingOptionsViewModel.Zone)
                    || e.PropertyName == nameof(SybefenCriticalPricingOptionsViewModel.ManufacturerList)
                    || e.PropertyName == nameof(SybefenCriticalPricingOptionsViewModel.OtherVendors)
                    || e.PropertyName == nameof(SybefenCriticalPricingOptionsViewModel.IncludeCost)
                    || e.PropertyName == nameof(SybefenCriticalPricingOptionsViewModel.IncludeMap)
                    || e.PropertyName == nameof(SybefenCriticalPricingOptionsViewModel.IncludeImap))
                {
                    saveAsStrategiesCommand.Caption = AlveTro.Helper.SybefenCriticalPricingHelper.GetSaveStrategyCaption(optionsVm);
                }
            };

            // Id set to MessageBoxResult.Cancel and IsCancel true, so Escape or the Cancel button
            // return this command.
            var mainTableCancel = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false,
                Glyph = dxImageConverter.BitmapImageFromSvgPath("Cancel_16x16.png")
            };

            BringWindowToFront();
            // The result is compared by reference with the command objects created above, so those
            // instances must be the ones passed in here.
            var result = DialogService_SybefenCriticalPricingOptionsView.ShowDialog(
                dialogCommands: new List<UICommand> { mainTableCancel, saveAsStrategiesCommand, runCommand },
                title: "Sybefen Critical Pricing",
                viewModel: optionsVm);
            BringWindowToFront();

            // A null result (dialog closed without a button) or no selected check ends the flow,
            // whichever button was pressed.
            if (result == mainTableCancel || result == null || !optionsVm.HasSelection)
            {
                return;
            }

            if (result == saveAsStrategiesCommand)
            {
                await SaveCriticalPricingAsStrategiesAsync(optionsVm);
                return;
            }

            // The predicate comes from the options view model, not the UI, so it is built before
            // the steps rewrite the UI selection.
            var criticalPricingPredicate = AlveTro.Helper.SybefenCriticalPricingHelper.BuildCriticalPricingPredicate(optionsVm);
            ResetAllSelectionControls();
            var appliedSummary = await ApplyCriticalPricingStepsAsync(optionsVm);
            // Clears the selection left by the last applied step so it does not carry into the
            // list load.
            ResetAllSelectionControls();
            // The summary from applying the steps is appended to the count message; when no steps
            // exist it is empty and nothing is added.
            await LoadSybefenCriticalPricingListAsync(optionsVm, criticalPricingPredicate, showCountMessage: true, appliedSummary: appliedSummary);
        }

        // Runs the selected rules step by step (load each step key's selection string, then apply its future-price
        // actions) and returns a per-step summary to show after the load. Empty string means nothing was selected.
        private async Task<string> ApplyCriticalPricingStepsAsync(SybefenCriticalPricingOptionsViewModel optionsVm)
        {
            // Each step pairs a key with a selection string; the same steps feed
            // SaveCriticalPricingAsStrategiesAsync.
            var steps = optionsVm.BuildStrategySteps();
            if (steps.Count == 0)
            {
                return string.Empty;
            }

            if (FuturePricePanel == null)
            {
                // This text is returned as the summary, so the user still sees the list with this
                // explanation.
                return "Future prices NOT set: the Future Price panel is not initialized (restart AlveTro).";
            }

            var lines = new List<string>();

            ShowSplashScreen();
            try
            {
                var stepNumber = 0;
                // Steps run in order, and a skipped or failed step never stops later ones.
                foreach (var (key, sqlSelectString) in steps)
                {
                    stepNumber++;
                    SetSplashScreenState($"Setting future prices: {key} [{stepNumber} of {steps.Count}]");

                    var stepLoad = await LoadUIFromFromSavedSelectionNameStringAsync(key, sqlSelectString);
                    // A missing result or name dictionary counts as one unloaded box, so the step
                    // is skipped rather than priced on a partial selection.
                    if (!stepLoad.IsSuccess || (stepLoad.Value?.UnableToLoadSelectionBoxNames?.Count ?? 1) != 0)
                    {
                        var missing = string.Join(", ", (stepLoad.Value?.UnableToLoadSelectionBoxNames ?? new Dictionary<string, string>()));
                        logger.LogWarning("Critical pricing step '{Step}' selection did not fully load ({Unable}) — step skipped.", key, missing);
                        lines.Add($"{key}: skipped — selection could not be loaded");
                        continue;
                    }

                    var stepActions = FuturePricePanel.GetFuturePriceActionList();
                    // Adds a marker carrying the step key to this step's action list before the
                    // check for an executable action.
                    stepActions.Add("ACTIONSTRATEGYSTEP~" + key);
                    if (!FuturePriceActionListHelper.HasExecutablePricingAction(stepActions))
                    {
                        lines.Add($"{key}: skipped — no pricing action");
                        continue;
                    }

                    // On failure the step records the exception message in the summary instead of
                    // throwing, so HideSplashScreen still runs and other steps continue.
                    var stepResult = await ApplyFuturePriceActionsAsync(stepActions, false, null, null);
                    if (stepResult.Exception == null)
                    {
                        logger.LogInformation("Critical pricing step '{Step}' applied: {Records:n0} items priced.", key, stepResult.RecordsUpdated);
                        lines.Add($"{key}: {stepResult.RecordsUpdated:n0} items priced");
                    }
                    else
                    {
                        logger.LogError(stepResult.Exception, "Critical pricing step '{Step}' failed.", key);
                        lines.Add($"{key}: FAILED — {stepResult.Exception.Message}");
                    }
                }
            }
            finally
            {
                HideSplashScreen();
            }

            // One line per step, e.g. "Rule A: 1,234 items priced" followed by "Rule B: skipped —
            // no pricing action".
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Gives the stored predicate to follow-up actions only while this list type is displayed,
        /// no strategy is executing and a predicate exists; otherwise null.
        /// </summary>
        private string SybefenCriticalPricingApplyWhere
        {
            get
            {
                if (executingStrategy || MainTableListType != MainTableListTypeEnum.SybefenCriticalPricing || string.IsNullOrEmpty(_sybefenCriticalPricingWhere))
                {
                    return null;
                }

                return _sybefenCriticalPricingWhere;
            }
        }

        // Loads the items matching the critical-pricing predicate from every main table, fills in
        // each item's CPP reason and shows them in the grid, optionally followed by a result count.
        private async Task LoadSybefenCriticalPricingListAsync(SybefenCriticalPricingOptionsViewModel optionsVm, string criticalPricingPredicate, bool showCountMessage, string appliedSummary = null)
        {
            ShowSplashScreen();
            SetSplashScreenState("Loading Sybefen Critical Pricing Items...");

            var loadedCount = 0;
            var loadSucceeded = false;
            try
            {
                var newList = new List<mainTable>();

                var filtersDictionary = GetFiltersDictionary();
                var tablesToSearch = await databaseService.GetMainTablesToSearchAsync(filtersDictionary);

                // Starts from the grid's visible columns and then adds the fields that must always
                // be selected.
                var columnFieldNames = MainTableColumns.Select(x => x.FieldName).ToList();
                if (!columnFieldNames.Contains(nameof(mainTable.StoreNumber)))
                {
                    columnFieldNames.Add(nameof(mainTable.StoreNumber));
                }
                // These fields are added even when the grid hides them, so reason population and
                // the summary have values to read.
                foreach (var required in new[] { nameof(mainTable.CompMemo), nameof(mainTable.Cost), nameof(mainTable.Sybefen_MapPriceAmt),
                    nameof(mainTable.Sybefen_ImapPriceAmt), nameof(mainTable.CurrentPrice), nameof(mainTable.FuturePrice) })
                {
                    if (!columnFieldNames.Contains(required))
                    {
                        columnFieldNames.Add(required);
                    }
                }

                for (var i = 0; i < tablesToSearch.Count; i++)
                {
                    var tableName = tablesToSearch[i];
                    SetSplashScreenState($"Checking critical pricing for {tableName} [{i + 1} of {tablesToSearch.Count}]");
                    SetSplashScreenProgress(i + 1, tablesToSearch.Count);

                    // Each table gets the same predicate appended as its WHERE clause.
                    var sqlSelectString = await databaseService.GetTableNameSelectStarSqlAsync(tableName, "main", columnFieldNames) +
                        " WHERE " + criticalPricingPredicate;

                    try
                    {
                        // A null query result is treated as an empty list.
                        var tableResults = (await databaseService.QueryAsync<mainTable>(sqlSelectString, null, 600, false)
                            ?? new List<mainTable>()).ToList();
                        if (tableResults.Count > 0)
                        {
                            newList.AddRange(tableResults);
                        }
                    }
                    catch (OutOfMemoryException ex)
                    {
                        logger.LogError(ex, ex.Message);
                        ShowNotification("Memory Full", $"Unable to load additional records. {newList.Count} loaded.", "Loading Cancelled!");
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, ex.Message);
                    }
                }

                // Reasons are filled in before the rows are wrapped in grid view models.
                AlveTro.Helper.SybefenCriticalPricingHelper.PopulateCriticalPricingReasons(newList, optionsVm);

                AddCppReasonColumn();
                // List type, predicate and options are set together, so
                // SybefenCriticalPricingApplyWhere starts returning this predicate only after a
                // load gets this far.
                MainTableListType = MainTableListTypeEnum.SybefenCriticalPricing;
                _sybefenCriticalPricingWhere = criticalPricingPredicate;
                _sybefenCriticalPricingOptions = optionsVm;
                MainTableList = GenerateMainTableViewModelsFrommainTableList(newList);
                SetSortSequence();
                RaisePropertyChanged(nameof(RecordCountText));
                await BuildSummaryAsync(true, criticalPricingPredicate);
                loadedCount = newList.Count;
                // Set only when every step above completes; an exception here leaves the previous
                // list state and suppresses the count message.
                loadSucceeded = true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading Sybefen Critical Pricing items");
            }
            finally
            {
                HideSplashScreen();
            }

            // Shows the message only after a completed load; zero items still gives the not-found
            // message.
            if (showCountMessage && loadSucceeded)
            {
                HideSplashScreenImmediate();
                // Yields once after hiding the splash screen, before the modal message box opens.
                await Task.Yield();
                var resultMessage = loadedCount == 0
                    ? "No critical pricing items found matching the selected criteria (Sybefen SKUs only)."
                    : $"Found {loadedCount:n0} critical pricing items (Sybefen SKUs only). The CPP Reason column shows which check each item failed.";
                if (!string.IsNullOrEmpty(appliedSummary))
                {
                    resultMessage += $"{Environment.NewLine}{Environment.NewLine}Future prices set:{Environment.NewLine}{appliedSummary}";
                }
                MessageBoxService.ShowMessage(resultMessage, "Sybefen Critical Pricing", MessageButton.OK, MessageIcon.Information);
            }
        }

        // Saves each selected rule as its own strategy step, named after the rule's step key, so
        // every step stays individually visible in the Strategy Manager.
        private async Task SaveCriticalPricingAsStrategiesAsync(SybefenCriticalPricingOptionsViewModel options)
        {
            // Empty steps return silently, without any message.
            var steps = options.BuildStrategySteps();
            if (steps.Count == 0)
            {
                return;
            }

            var savedCount = 0;
            var errors = new List<string>();
            // Saves sequentially; a failed save is recorded and the loop carries on with the
            // remaining steps.
            foreach (var (key, sqlSelectString) in steps)
            {
                var saveResult = await pricingStrategyService.SaveOrUpdateStrategyToActiveStrategyAsync(
                    key, sqlSelectString);
                if (saveResult.IsSuccess)
                {
                    savedCount++;
                }
                else
                {
                    errors.Add($"{key}: {saveResult.ErrorMessage}");
                }
            }

            if (errors.Count > 0)
            {
                // E.g. three steps with one failure reports "Saved 2 of 3 strategy steps."
                // followed by that step's key and error.
                MessageBoxService.ShowMessage(
                    $"Saved {savedCount} of {steps.Count} strategy steps.\n\nErrors:\n{string.Join("\n", errors)}",
                    "Sybefen Critical Pricing",
                    MessageButton.OK, MessageIcon.Warning);
            }
            else
            {
                // All steps succeeded here, so the names listed are every step key in order.
                var stepWord = savedCount == 1 ? "step" : "steps";
                var names = string.Join(", ", steps.Select(s => s.Item1));
                MessageBoxService.ShowMessage(
                    $"Saved {savedCount} strategy {stepWord} to '{pricingStrategyService.ActiveStrategyName}':\n{names}",
                    "Sybefen Critical Pricing",
                    MessageButton.OK, MessageIcon.Information);
            }
        }
    }
}
