/*
 * Lets the main view model import new-product SKU spreadsheets, export the items left without a
 * price to Excel, and drive rebuilds, strategy runs and main-table mode switches with no dialogs.
 * The spreadsheet import reads each .xlsx file in the import folder for its SKUs and resolves
 * which store or yard they belong to. It then adds them through AddCatalogItemsToStore, moves the
 * file into the Imported subfolder, and writes one log and one results dialog for the whole run.
 * The parity methods queue post-processing steps with PostUpdateProcessingStep before
 * ProcessStepsAfterPopulateMainDataset runs them. They pass outcomes through shared state such as
 * LastSingleTableRebuildError, suppressRunCompletionUi and lastExecutionSummary. The splash screen
 * is shared throughout, so each flow shows it, updates it and hides it again on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;
using DevExpress.Xpf.LayoutControl;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Ftp;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Propello;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, AlveTro.Services.IWhatsNewUi
    {
        #region Features
        #region Import New Product Spreadsheets
        /// <summary>
        /// Every file the loop reaches is moved into the Imported subfolder whatever its outcome
        /// (empty, unknown yard, no yard, or imported), so a file is read once. It stays in the
        /// import folder only when an exception stops the run before its move. Results from all
        /// files are gathered into one list, one log file and one dialog.
        /// </summary>
        public async Task ImportNewProductSpreadsheets()
        {
            try
            {
                // CreateDirectory does nothing when the folder exists. On a first run it creates
                // the folder, so the operator gets the "No Files Found" message rather than a
                // missing-folder exception.
                Directory.CreateDirectory(NewProductImportPath);

                // The search is not recursive, so files already moved into the Imported subfolder
                // are not picked up again.
                var files = Directory.GetFiles(NewProductImportPath, "*.xlsx");
                if (files.Length == 0)
                {
                    MessageBoxService.ShowMessage(
                        $"No spreadsheet files found in:\n{NewProductImportPath}\n\nPlace one or more .xlsx files in this folder and try again.",
                        "No Files Found", MessageButton.OK, MessageIcon.Information);
                    return;
                }

                var fileList = files.Length == 1 ? "file" : "files";
                var confirm = MessageBoxService.ShowMessage(
                    $"Found {files.Length} spreadsheet {fileList} in:\n{NewProductImportPath}\n\nImport new product SKUs from {(files.Length == 1 ? "this file" : "these files")}?",
                    "Import New Product Spreadsheets",
                    MessageButton.YesNo, MessageIcon.Question);
                // Any answer other than Yes returns before the splash screen appears or the
                // database is touched.
                if (confirm != MessageResult.Yes) return;

                ShowSplashScreen();
                SetSplashScreenState("Importing New Product Spreadsheets");

                var importedPath = Path.Combine(NewProductImportPath, NewProductImportedSubfolder);
                var logPath = Path.Combine(NewProductImportPath, NewProductLogSubfolder);
                Directory.CreateDirectory(importedPath);
                Directory.CreateDirectory(logPath);
                // One timestamp serves the whole run: every file moved in this run and the log
                // file name get the same stamp, so they can be matched up afterwards.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                var log = new System.Text.StringBuilder();
                log.AppendLine("=== New Product Import Log ===");
                log.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                log.AppendLine($"Store: {applicationSettingsService.StoreNumber}");
                log.AppendLine();
                var allResults = new List<CatalogImportSkuResult>();
                var importLabels = new List<string>();
                var totalFilesProcessed = 0;

                // The staging table is emptied once per run, before any file is processed, not
                // once per file.
                await databaseService.ExecuteAsync(
                    MeltaNex.TruncateTableIfExistsSQL("DRAVEZAMailBox_POSLoad"));

                foreach (var filePath in files)
                {
                    var fileName = Path.GetFileName(filePath);
                    SetSplashScreenState($"Processing: {fileName}");
                    // Progress is reported 1-based: with 3 files, the first shows as 1 of 3.
                    SetSplashScreenProgress(totalFilesProcessed + 1, files.Length);
                    log.AppendLine($"--- File: {fileName} ---");

                    // A null yard means the sheet named none. The yard source is only written to
                    // the log when present.
                    var (skus, spreadsheetYard, yardSource) =
                        await newProductSpreadsheetService.ReadSkusFromSpreadsheetAsync(filePath);
                    log.AppendLine($"SKUs found in spreadsheet: {skus.Count}");
                    if (spreadsheetYard != null)
                        log.AppendLine($"Store-specific import: {spreadsheetYard}{(yardSource != null ? " (" + yardSource + ")" : "")}");

                    // An empty file still counts as processed and is moved, but it adds nothing to
                    // the results list.
                    if (skus.Count == 0)
                    {
                        log.AppendLine("No SKUs found in this file.");
                        log.AppendLine();
                        // Still move the file so it isn't scanned again next run.
                        newProductSpreadsheetService.MoveToImported(filePath, importedPath, timestamp);
                        totalFilesProcessed++;
                        continue;
                    }

                    // The spreadsheet's yard is validated only at a multi-yard store.
                    var yards = newProductSpreadsheetService.GetYardNumbersWithMainTables();
                    var isMultiYard = yards.Count > 1;
                    string effectiveStore;
                    if (spreadsheetYard != null)
                    {
                        // The spreadsheet's yard is passed through SafeTrimLeadingZero and
                        // compared without regard to case, both here and in the First call below.
                        if (isMultiYard && !yards.Contains(
                                AlveTro.Helper.StoreNumberHelper.SafeTrimLeadingZero(spreadsheetYard),
                                StringComparer.OrdinalIgnoreCase))
                        {
                            // Hard stop: the yard doesn't exist in this database. Do not guess — move
                            // the file aside and tell the operator exactly what's wrong.
                            log.AppendLine($"Yard '{spreadsheetYard}' does not match any yard in this database. File skipped — nothing added.");
                            log.AppendLine();
                            // Each SKU of a skipped file still gets a result row, so it appears in
                            // the results grid. Its status is neither "Added" nor "Already
                            // Exists", so it does not count towards those totals.
                            foreach (var sku in skus)
                                allResults.Add(new CatalogImportSkuResult { SKU = sku, Status = "Unknown yard '" + spreadsheetYard + "' — skipped" });
                            // The splash is hidden so the modal warning is not covered. It is
                            // shown again because later files may still be processed.
                            HideSplashScreen();
                            MessageBoxService.ShowMessage(
                                $"'{fileName}' specifies yard '{spreadsheetYard}', which does not exist in this database.\n\n" +
                                $"Valid yards: {string.Join(", ", yards)}\n\n" +
                                "Correct the Yard # in the spreadsheet and re-import.",
                                "Unknown Yard", MessageButton.OK, MessageIcon.Warning);
                            ShowSplashScreen();
                            // The file is moved even though nothing was added. To retry, the
                            // operator corrects the yard and places the file back in the import
                            // folder.
                            newProductSpreadsheetService.MoveToImported(filePath, importedPath, timestamp);
                            totalFilesProcessed++;
                            continue;
                        }
                        // At a multi-yard store the matched entry of the yard list is used;
                        // a single-yard store uses the spreadsheet's yard as written.
                        effectiveStore = isMultiYard
                            ? yards.First(y => string.Equals(y,
                                AlveTro.Helper.StoreNumberHelper.SafeTrimLeadingZero(spreadsheetYard),
                                StringComparison.OrdinalIgnoreCase))
                            : spreadsheetYard;
                    }
                    else if (isMultiYard)
                    {
                        // Hard stop: no yard on a multi-yard file. AlveTro must never pick a
                        // yard on the operator's behalf.
                        log.AppendLine("No yard specified at a multi-yard store. File skipped — nothing added.");
                        log.AppendLine();
                        foreach (var sku in skus)
                            allResults.Add(new CatalogImportSkuResult { SKU = sku, Status = "No yard specified — skipped" });
                        HideSplashScreen();
                        MessageBoxService.ShowMessage(
                            $"'{fileName}' does not specify a yard.\n\n" +
                            "This is a multi-yard store, so the import spreadsheet must include a Yard # " +
                            "telling AlveTro which yard to add the items to.\n\n" +
                            $"Valid yards: {string.Join(", ", yards)}\n\n" +
                            "Add the Yard # to the spreadsheet and re-import.",
                            "Yard Required", MessageButton.OK, MessageIcon.Warning);
                        ShowSplashScreen();
                        newProductSpreadsheetService.MoveToImported(filePath, importedPath, timestamp);
                        totalFilesProcessed++;
                        continue;
                    }
                    else
                    {
                        // A single-yard store with no yard on the sheet uses the configured store
                        // number.
                        effectiveStore = applicationSettingsService.StoreNumber;
                    }

                    // The label is built from the effective store and the file name. It is passed
                    // to AddCatalogItemsToStore and later offered as the Import File selection
                    // value.
                    var importLabel = NewProductSpreadsheetService.BuildImportLabel(effectiveStore, fileName);

                    // Add SKUs to store using existing AddCatalogItemToStore infrastructure
                    var skuDetails = skus.Select(s => new CatalogAddItemSkuDetail
                    {
                        SKU = s,
                        Store = effectiveStore
                    }).ToList();

                    var fileResults = new List<CatalogImportSkuResult>();
                    // Per-SKU outcomes are collected in fileResults. The counts below are taken by
                    // matching its Status strings.
                    await AddCatalogItemsToStore(skuDetails, warnIfAlreadyHasItems: true, outResults: fileResults, importLabel: importLabel);
                    allResults.AddRange(fileResults);

                    // "Added" and "Already Exists" must match exactly, while "Not Found" is found
                    // as a case-insensitive substring. A status such as "SKU Not Found in catalog"
                    // therefore counts as not found.
                    var added = fileResults.Count(r => r.Status == "Added");
                    var existed = fileResults.Count(r => r.Status == "Already Exists");
                    var notFound = fileResults.Where(r => r.Status.Contains("Not Found", StringComparison.OrdinalIgnoreCase)).Select(r => r.SKU).ToList();
                    log.AppendLine($"Import File label: {importLabel}");
                    log.AppendLine($"SKUs added: {added}");
                    if (existed > 0)
                    {
                        log.AppendLine($"SKUs already existed: {existed}");
                    }
                    log.AppendLine($"Invalid/not found SKUs: {notFound.Count}");
                    foreach (var nf in notFound) { log.AppendLine($"  - {nf} (not found in DRAVEZA catalog)"); }
                    // Remember this file's tag only when it actually stamped SKUs (its items now appear under
                    // the Import File box). A file whose SKUs matched nothing stamped nothing, so there is no
                    // group to carry forward.
                    if (added + existed > 0) importLabels.Add(importLabel);

                    // Move processed file to Imported subfolder
                    var movedPath = newProductSpreadsheetService.MoveToImported(filePath, importedPath, timestamp);
                    log.AppendLine($"Moved to: {NewProductImportedSubfolder}/{Path.GetFileName(movedPath)}");
                    log.AppendLine();
                    totalFilesProcessed++;
                }

                // Print summary
                var totalAdded = allResults.Count(r => r.Status == "Added");
                var totalExisted = allResults.Count(r => r.Status == "Already Exists");
                var totalNotFound = allResults.Count(r => r.Status.Contains("Not Found"));
                log.AppendLine("--- Summary ---");
                log.AppendLine($"Total files processed: {totalFilesProcessed}");
                log.AppendLine($"Total unique SKUs added: {totalAdded}");
                log.AppendLine($"Total already existed: {totalExisted}");
                log.AppendLine($"Total invalid SKUs: {totalNotFound}");
                if (importLabels.Count > 0)
                    log.AppendLine($"Import File labels: {string.Join(", ", importLabels)}");

                // Save log to the Logs subfolder
                var logFileName = $"Import_{timestamp}.log";
                var logFilePath = Path.Combine(logPath, logFileName);
                await File.WriteAllTextAsync(logFilePath, log.ToString());

                // Refresh the Import File tag so the just-imported items can be selected.
                if (importLabels.Count > 0)
                {
                    // This runs only when some file stamped SKUs. The tag field is made usable
                    // first, then the tag-refresh steps are queued and run by
                    // ProcessStepsAfterPopulateMainDataset.
                    await EnsureTagFieldIsUsableAsync("User2", "Import File");
                    foreach (var step in PosImportPostProcessingPlanner.PlanForTagRefreshOnly())
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(step, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                    await ProcessStepsAfterPopulateMainDataset();
                }

                // The splash is removed at once and the method yields, so the UI settles before
                // the modal results dialog opens.
                HideSplashScreenImmediate();
                await Task.Yield();

                var resultsSummary = $"{totalAdded} SKU(s) added, {totalExisted} already existed, {totalNotFound} not found in catalog  |  {totalFilesProcessed} file(s) processed";
                if (importLabels.Count > 0)
                {
                    // With one label the operator is told to select that exact value; with
                    // several, all labels are listed.
                    resultsSummary += importLabels.Count == 1
                        ? "\nSelect '" + importLabels[0] + "' in the Import File selection box to price just these items."
                        : "\nSelect a sheet in the Import File selection box to price just its items: " + string.Join(", ", importLabels) + ".";
                }

                var resultsVm = new NewProductImportResultsViewModel
                {
                    Results = new ObservableCollection<CatalogImportSkuResult>(allResults),
                    Summary = resultsSummary,
                    LogFilePath = logFilePath
                };

                // Rebuild Data Now is only offered when something was added.
                var okCommand = new UICommand { Caption = "OK", IsDefault = true };
                var rebuildCommand = new UICommand { Caption = "Rebuild Data Now", IsCancel = false };
                BringWindowToFront();
                // "Rebuild Data Now" is only offered when at least one SKU was added. The choice
                // is detected by reference to the rebuildCommand instance, so closing the dialog
                // or choosing OK skips the rebuild.
                var dialogResult = DialogService_NewProductImportResults.ShowDialog(
                    totalAdded > 0 ? new[] { (UICommand)rebuildCommand, okCommand } : new[] { okCommand },
                    "New Product Import Results", resultsVm);
                BringWindowToFront();
                if (ReferenceEquals(dialogResult, rebuildCommand))
                {
                    HideSplashScreenImmediate();
                    await Task.Yield();
                    await RebuildAllData();
                }
            }
            catch (Exception ex)
            {
                // Files already moved before the failure stay in the Imported subfolder. The
                // splash is hidden here so the error message is not covered.
                logger.LogError(ex, "ImportNewProductSpreadsheets failed");
                HideSplashScreen();
                MessageBoxService.ShowMessage($"Import failed: {ex.Message}", "Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                // The splash is hidden on every exit, including the early return when the operator
                // declines.
                HideSplashScreen();
            }
        }
        #endregion

        #region Export Skus Not Priced

        // Exports the items left without a price: reads the persisted un-priced rows of each main table
        // with one query each and writes them to an Excel file. No recalc is run, so the file reflects the
        // state written at the last rebuild.
        public async Task ExportSkusNotPricedAsync()
        {
            // The splash is shown before the try, so the finally block is paired with it on every
            // path.
            ShowSplashScreen();
            try
            {
                SetSplashScreenState("Finding items with no price");

                var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(
                    new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>());

                // NULLIF turns a zero into NULL so COALESCE skips it. With StoreCost 0 and Cost
                // 4.50 the cost is 4.50; with StoreCost 3.20 it is 3.20; with both zero or null it
                // is 0.
                const string cost = "COALESCE(NULLIF(StoreCost,0), NULLIF(Cost,0), 0)";
                var rows = new System.Collections.Generic.List<NotPricedExportRow>();
                var failedTables = new System.Collections.Generic.List<string>();

                foreach (var mainTableName in mainTableNamesToSearch)
                {
                    // Progress is the table's 1-based position in the list: the second of four
                    // tables shows as 2 of 4.
                    SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);

                    // The persisted un-priced rows of one main table, with the reason each was left unpriced
                    // and the table it came from.
                    var sql = $@"
SELECT ISNULL(StoreNumber, '')            AS StoreNumber,
       ISNULL(SKU, '')                    AS SKU,
       ISNULL(Description, '')            AS Description,
       ISNULL(ProductGroup2, '')          AS ProductGroup,
       ISNULL(VendorNumber, '')           AS VendorNumber,
       ISNULL(VendorName, '')             AS VendorName,
       ISNULL(CurrentPrice, 0)            AS CurrentPrice,
       ISNULL(Cost, 0)                    AS Cost,
       ISNULL(StoreCost, 0)               AS StoreCost,
       ISNULL(PSRule, '')                 AS PSRule,
       {RoundingSql.UnpricedReasonSql(cost)} AS Reason,
       '{mainTableName.Replace("'", "''")}' AS SourceTable
FROM [{mainTableName.Replace("]", "]]")}]
WHERE {RoundingSql.UnpricedPredicate(cost)}
ORDER BY StoreNumber, SKU;";

                    try
                    {
                        // Each table gets a 600-second command timeout. A null or empty result
                        // adds nothing.
                        var tableRows = await databaseService.QueryAsync<NotPricedExportRow>(sql, commandTimeout: 600);
                        if (tableRows != null && tableRows.Count > 0)
                        {
                            rows.AddRange(tableRows);
                        }
                    }
                    catch (Exception queryEx)
                    {
                        // A table that fails is recorded and skipped, so the other tables still
                        // export. The failed names are reported to the operator below.
                        failedTables.Add(mainTableName);
                        logger.LogWarning(queryEx, "Could not read not-priced items from {Table} — skipped", mainTableName);
                    }

                    // The count is a running total across the tables read so far.
                    SetSplashScreenState($"Found {rows.Count:N0} items with no price");
                }

                if (rows.Count == 0)
                {
                    HideSplashScreen();
                    // With no rows, any failed table means the empty result may be incomplete, so
                    // an error asking for a rebuild is shown instead of the "nothing to export"
                    // notification.
                    if (failedTables.Count > 0)
                    {
                        MessageBoxService.ShowMessage(
                            "Could not read the not-priced items from: " + string.Join(", ", failedTables) +
                            ".\n\nRebuild your data (Data > Rebuild Data) and try again.",
                            "Export Skus Not Priced", MessageButton.OK, MessageIcon.Error);
                    }
                    else
                    {
                        ShowNotification("Nothing To Export",
                            "Every item was given a price by '" + ActiveStrategy + "' the last time it ran.",
                            "There are no not-priced items to export.");
                    }
                    return;
                }

                SetSplashScreenState($"Writing {rows.Count:N0} items to Excel");

                var exportFolder = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "SkusNotPriced");
                Directory.CreateDirectory(exportFolder);
                // The file name carries the time to the second, for example
                // SkusNotPriced_<yyyyMMddHHmmss>.xlsx.
                var filePath = Path.Combine(exportFolder, $"SkusNotPriced_{DateTime.Now:yyyyMMddHHmmss}.xlsx");

                var saveResult = await ExcelHelper.SaveObjectListToExcelAsync(rows, filePath);
                HideSplashScreen();

                // On failure the first exception's message is shown, or "Unknown error" when there
                // is none.
                if (!saveResult.IsSuccess)
                {
                    MessageBoxService.ShowMessage(
                        "Could not write the export.\n\n" + (saveResult.Exceptions?.FirstOrDefault()?.Message ?? "Unknown error"),
                        "Export Skus Not Priced", MessageButton.OK, MessageIcon.Error);
                    return;
                }

                logger.LogInformation("Exported {Count} not-priced items to {Path}", rows.Count, filePath);

                // When some tables failed, the message says their items are not in the file.
                var openResult = MessageBoxService.ShowMessage(
                    $"Exported {rows.Count:N0} items with no price to:\n\n{filePath}\n\nThe Reason column says why each item was left alone.\n\n" +
                    (failedTables.Count > 0 ? "NOTE: " + string.Join(", ", failedTables) + " could not be read and is not in this file.\n\n" : string.Empty) +
                    "Would you like to open this file in Excel?",
                    "Export Skus Not Priced", MessageButton.YesNo, MessageIcon.Question);

                if (openResult == MessageResult.Yes)
                {
                    var openExcelResult = ExcelHelper.TryOpenExcelFile(filePath);
                    if (!openExcelResult.IsSuccess)
                    {
                        MessageBoxService.ShowMessage(
                            openExcelResult.Exceptions?.FirstOrDefault()?.Message ?? "Unable to open the file in Excel",
                            "Error Opening Excel", MessageButton.OK, MessageIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exporting the not-priced SKU list failed");
                HideSplashScreen();
                MessageBoxService.ShowMessage(ex.Message, "Export Skus Not Priced", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                HideSplashScreen();
            }
        }

        public bool CanExportSkusNotPricedAsync()
        {
            // The export is available under exactly the same condition as
            // CanShowSkusNotInStrategy.
            return CanShowSkusNotInStrategy();
        }
        #endregion
        #endregion
        #region Headless parity hooks

        /// <summary>
        /// Installs the multi-table rebuild recipe on the shared <see cref="DataImport.Services.SingleMainTable.MultiTableRebuildHook"/>,
        /// so the mode service can restore a multi-table shape through this recipe.
        /// </summary>
        internal void InstallMultiTableRebuildHook()
        {
            // The handler is assigned, not added, so each call replaces any handler set before on
            // the hook resolved from DI.
            AlveTro.Extensions.DI.Get<AlveTro.DataImport.Services.SingleMainTable.MultiTableRebuildHook>().Handler =
                RebuildMultiTableShapeForModeSwitchAsync;
        }

        /// <summary>
        /// Installs a no-UI <see cref="IMessageBoxService"/> as a fallback for the VM's message calls when the
        /// view model runs with no window open.
        /// </summary>
        internal void UseHeadlessMessageBox(IMessageBoxService messageBox)
        {
            // Only the field is set here; the message calls that fall back to it read it later.
            headlessMessageBoxService = messageBox;
        }
        #endregion
        #region Headless parity surface

        /// <summary>
        /// The name of the strategy the VM currently resolves as active.
        /// Empty when none is resolved.
        /// </summary>
        internal string ActiveStrategyNameForParity => ActiveStrategy ?? string.Empty;

        /// <summary>
        /// Makes <paramref name="strategyName"/> the active strategy.
        /// </summary>
        internal async Task SetActiveStrategyForParityAsync(string strategyName)
        {
            // The service is initialised before the strategy is set, so the set acts on a loaded
            // service.
            await pricingStrategyService.EnsureInitializedAsync();
            await pricingStrategyService.SetActiveStrategyAsync(strategyName);
        }

        /// <summary>
        /// Rebuilds the derived data directly, without the dialogs and confirmations a reimport raises.
        /// </summary>
        internal async Task RebuildAfterImportForParityAsync()
        {
            // The import path, the point-of-sale table flag and the single-main-table flag are the
            // three inputs the planner uses to choose the steps.
            PosImportPath posImportPath = await ResolveImportPathAsync(null);
            bool isPosSqlStore = applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber);
            // Applicability is asked of the same planner the UI import flow uses.
            IReadOnlyList<PostUpdateProcessingStepType> stepsToRun =
                PosImportPostProcessingPlanner.Plan(posImportPath, isPosSqlStore, databaseService.UseSingleMainTable);

            logger.LogInformation(
                "Parity rebuild: path L1={Pos} L2={Sub} L3={Format}; steps {Steps}",
                posImportPath.PosType, posImportPath.SubTypeLabel, posImportPath.FormatLabel, string.Join(", ", stepsToRun));

            // Steps are only queued here. They run in ProcessStepsAfterPopulateMainDataset below.
            foreach (PostUpdateProcessingStepType step in stepsToRun)
            {
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(step, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
            }

            // Reset the outcome the recipe reports back, so a caller can never mistake a stale failure
            // from a previous rebuild for the result of this one.
            LastSingleTableRebuildError = null;
            await ProcessStepsAfterPopulateMainDataset();

            // A non-null error set during the run becomes an exception, so a headless caller sees
            // a failed rebuild as a throw rather than a quiet return.
            string rebuildError = LastSingleTableRebuildError;
            if (rebuildError != null)
            {
                throw new InvalidOperationException("The single main table rebuild failed: " + rebuildError);
            }
        }

        /// <summary>
        /// Runs the active pricing strategy and returns its execution summary. Builds the Future Price panel
        /// first when it does not exist yet.
        /// </summary>
        internal async Task<StrategyExecutionSummaryData> ExecuteStrategyForParityAsync()
        {
            await pricingStrategyService.EnsureInitializedAsync();

            // The strategy needs the Future Price panel's grid to work with.
            if (FuturePricePanel == null)
            {
                // The item list is built first, then the panel and its columns, each run through
                // ExecuteOnDispatcherAsync in that order.
                await CreateVendorSkuTypeItemList();
                await ExecuteOnDispatcherAsync(() => BuildFuturePricePanelAsync());
                await ExecuteOnDispatcherAsync(() => LoadColumnUsingViewManagerAsync());
            }
            // The second check catches a build that finished without producing a panel. The
            // strategy is not run in that case.
            if (FuturePricePanel == null)
            {
                throw new InvalidOperationException("The Future Price panel could not be built headlessly; see the application log.");
            }

            // Both fields are set before ExecuteStrategy so the run can read them. The method
            // returns whatever lastExecutionSummary holds once the run ends.
            nextStrategyTriggerSource = "Parity";
            suppressRunCompletionUi = true;   // the completion notification and message box are skipped
            await ExecuteStrategy();
            return lastExecutionSummary;
        }

        /// <summary>
        /// Switches the main-table mode without the operator's confirmation and the success notification,
        /// then replays the post-build steps when the switch succeeded.
        /// </summary>
        internal async Task<MainTableModeSwitchResult> SwitchMainTableModeCoreAsync(bool targetSingleTable)
        {
            // The mode service is resolved from DI on each call.
            IMainTableModeService service = AlveTro.Extensions.DI.Get<IMainTableModeService>();
            try
            {
                ShowSplashScreen();
                SetSplashScreenState(targetSingleTable
                    ? "Building the single main table. This can take several minutes..."
                    : "Rebuilding the per-store main tables...");
                // A listener is added only when the service exposes a progress source name.
                string mainTableSourceName = service.ProgressSourceName;
                if (mainTableSourceName != null)
                {
                    busyDebouncer.AddSourceListener(new[] { mainTableSourceName });
                }

                // Status text and progress from the switch are routed into the splash screen
                // through the two callbacks.
                MainTableModeSwitchResult result = await service.SwitchModeAsync(
                    targetSingleTable,
                    statusText => SetSplashScreenState(statusText),
                    (index, total) => SetSplashScreenProgress(index, total));

                // The post-build steps are replayed only after a successful switch. A failed
                // result is returned as is.
                if (result.Success)
                {
                    await ReplayPostBuildStepsAsync();
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Main-table mode switch failed.");
                // An exception is turned into a failed result with an empty list, a zero and the
                // message, so callers receive a result rather than a throw.
                return new MainTableModeSwitchResult(
                    false, Array.Empty<string>(), 0,
                    "Switching the main table processing mode failed, so the mode was NOT changed.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the main table rows for the current store grouping setting in single-table mode, without
        /// dialogs, then replays the post-build steps when that succeeded. Returns null in per-store mode.
        /// </summary>
        internal async Task<MainTableModeSwitchResult> EnsureActiveGrainCoreAsync()
        {
            // In per-store mode the method returns null before showing the splash, so callers must
            // handle a null result.
            if (!databaseService.UseSingleMainTable)
            {
                return null;
            }

            IMainTableModeService service = AlveTro.Extensions.DI.Get<IMainTableModeService>();
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Checking the main table...");
                string mainTableSourceName = service.ProgressSourceName;
                if (mainTableSourceName != null)
                {
                    busyDebouncer.AddSourceListener(new[] { mainTableSourceName });
                }

                MainTableModeSwitchResult result = await service.EnsureActiveGrainPresentAsync(
                    statusText => SetSplashScreenState(statusText),
                    (index, total) => SetSplashScreenProgress(index, total));

                // The result is checked for null before Success is read; the post-build steps are
                // replayed only when it succeeded.
                if (result != null && result.Success)
                {
                    await ReplayPostBuildStepsAsync();
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Building the active main-table grain failed.");
                return new MainTableModeSwitchResult(
                    false, Array.Empty<string>(), 0,
                    "Building the main table rows for the current store grouping setting failed.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// The work that follows a main-table build: zone pricing, the MSU retail update and the selection lists.
        /// </summary>
        private async Task ReplayPostBuildStepsAsync()
        {
            SetSplashScreenState("Applying vendor catalog and zone pricing...");
            // Zone pricing is skipped when UseMySqlImportManager is true. The MSU retail update
            // and the selection lists always run, in that order.
            if (!databaseService.UseMySqlImportManager)
            {
                await UpdateMainTableZonePricing();
            }

            await UpdateDIBMSURetail();

            SetSplashScreenState("Updating selection lists...");
            await BuildSelectionBoxesAsync();
        }
        #endregion
        #region Propello

        /// <summary>
        /// The folder is Import\Propello under the AlveTro folder.
        /// </summary>
        private string PropelloDownloadFolder =>
            Path.Combine(applicationSettingsService.GetAlveTroFolder(), "Import", "Propello");

        private bool IsPropelloDirectAllowed(IPropelloConnectionService propello)
        {
            // The availability value is passed to PropelloDirectIntegrationPolicy.IsAllowed. When
            // it is not allowed, the value is logged and false is returned.
            PropelloDirectAvailability availability = propello.GetAvailability();
            if (PropelloDirectIntegrationPolicy.IsAllowed(availability))
            {
                return true;
            }

            logger.LogInformation("Propello API is not available ({Availability}); using the import folder", availability);
            return false;
        }
        #endregion
    }
}
