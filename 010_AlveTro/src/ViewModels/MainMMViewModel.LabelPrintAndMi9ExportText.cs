/*
 * Drives several modal workflows of the main window: uploading chosen files to a support blob
 * container, picking stores, custom groups or a saved-selection name, printing bin or price
 * labels, exporting the store change summary to Excel, and choosing which rows an Mi9 export
 * covers. Each dialog flow builds a child view model through DI, adds Cancel and OK commands whose
 * OK button is enabled only while the child is valid, and shows it through a dedicated dialog
 * service. After the dialog closes, the window is brought back to the front. Long steps show the
 * shared splash screen, and it is hidden before any modal dialog or message box appears.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using LorraBexLabelPrinter = LorraBex.DalrevoLabelPrinter.LabelPrinter;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        #region Async Import Helpers

        private async Task UploadFileToSupportAsync()
        {
            // Nothing happens unless the authorization check passes; a denied check returns
            // without showing any dialog.
            if (GetAuthorization(""))
            {
                OpenFileDialogService.Multiselect = true;
                OpenFileDialogService.Title = "Upload File(s) to Support";
                OpenFileDialogService.Filter = "All Files (*.*)|*.*";
                OpenFileDialogService.FilterIndex = 0;
                DevExpress.Mvvm.UI.FileDialogServiceBase dialogServiceBase = ((DevExpress.Mvvm.UI.FileDialogServiceBase)OpenFileDialogService);
                // The dialog opens in the last remembered export folder, or in the default export
                // path when none has been stored yet.
                string exportPath = await applicationSettingsService.GetValueAsync<string>(ApplicationSettingKey.LastExportPath, applicationSettingsService.GetDefaultExportPath());
                dialogServiceBase.InitialDirectory = exportPath;

                // Show the dialog.
                if (OpenFileDialogService.ShowDialog() && OpenFileDialogService.Files.Any())
                {
                    IEnumerable<DevExpress.Mvvm.IFileInfo> filesSelected = OpenFileDialogService.Files;
                    // Only the folder of the first selected file is remembered for next time, even
                    // when files come from a search across folders.
                    await applicationSettingsService.SetValueAsync<string>(ApplicationSettingKey.LastExportPath, filesSelected.First().DirectoryName);
                    if (MessageBoxService.ShowMessage($"Upload {filesSelected.Count()} {(filesSelected.Count() == 1 ? "File" : "Files")} to Support?", "Confirm Upload", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
                    {
                        BlobStorageService blobStorageService;
                        try
                        {
                            // The container client is requested before the splash screen appears,
                            // so a failure here can return early with only a warning and nothing
                            // left to hide.
                            var containerUri = await DI.Get<IBlobAccessService>().GetContainerClientAsync(AzureStorageAccountType.Default, "mmsupportdata", "w", TimeSpan.FromMinutes(30));
                            blobStorageService = new BlobStorageService(containerUri);
                        }
                        catch (Exception exception)
                        {
                            logger.LogError(exception, "Could not get an upload token for the support container", Array.Empty<object>());
                            MessageBoxService.ShowMessage("The upload could not start. Check the internet connection and try again.", "Upload to Support", MessageButton.OK, MessageIcon.Warning);
                            return;
                        }
                        ShowSplashScreen();
                        // Progress reports are handled by an async lambda, so its exceptions are
                        // caught and logged inside it; otherwise they would escape with no
                        // awaiting caller. Unknown action types fall into the default branch and
                        // are shown as ordinary progress.
                        var progressHandler = new Progress<ProgressReport>(async report =>
                        {
                            try
                            {
                                switch (report.BlobTransferActionType)
                                {
                                    case BlobTransferActionType.Progress:
                                    default:
                                        SetSplashScreenProgress(report.BytesTransferred, report.TotalBytes);
                                        SetSplashScreenState(report.StatusMessage);
                                        break;
                                    case BlobTransferActionType.Done:
                                        SetSplashScreenProgress(report.TotalBytes, report.TotalBytes);
                                        SetSplashScreenState(report.StatusMessage);
                                        // Holds the final status on the splash screen for 2.5
                                        // seconds so the user can read it before the next file or
                                        // the hide call replaces it.
                                        await Task.Delay(2500);
                                        break;
                                    case BlobTransferActionType.Failed:
                                        SetSplashScreenProgress(report.TotalBytes, report.TotalBytes);
                                        SetSplashScreenState(report.Exception!.Message);
                                        await Task.Delay(2500);
                                        break;
                                }
                            }
                            catch (Exception exception)
                            {
                                logger.LogError(exception, "{ErrorMessage}", exception.Message);
                            }
                        });

                        int failedUploads = 0;
                        foreach (DevExpress.Mvvm.IFileInfo file in filesSelected)
                        {
                            string fileName = file.GetFullName();
                            // The blob path groups uploads by vendor short name and store number,
                            // for example vendor "ABC", store 12 and file C:\logs\app.txt give
                            // "ABC/12/app.txt". A missing vendor or store turns its segment into
                            // an empty string.
                            string destinationBlobName = $"{applicationSettingsService?.PrimaryVendor?.NameShort}/{applicationSettingsService?.PrimaryStore?.StoreNumber}/{Path.GetFileName(fileName)}";
                            // Uploads run one after another. A failed upload is logged and the
                            // remaining files are still attempted.
                            try
                            {
                                // Files are awaited one at a time, so progress reports from
                                // different files do not interleave on the splash screen.
                                await blobStorageService.UploadFileAsync(destinationBlobName, fileName, progressHandler);
                            }
                            catch (Exception exception)
                            {
                                failedUploads++;
                                logger.LogError(exception, "{ErrorMessage}", exception.Message);
                            }
                        }
                        HideSplashScreen();
                        if (failedUploads > 0)
                        {
                            // Shown only when at least one upload failed; for example 2 failures
                            // out of 5 files give "2 of 5 Files could not be uploaded".
                            MessageBoxService.ShowMessage($"{failedUploads} of {filesSelected.Count()} {(filesSelected.Count() == 1 ? "File" : "Files")} could not be uploaded. Check the internet connection and try again.", "Upload to Support", MessageButton.OK, MessageIcon.Warning);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Shows the store import picker for the given eligible stores and returns the ones the
        /// user ticked. It returns an empty list on cancel, on an error or when nothing is
        /// selected, so callers only need to check the count.
        /// </summary>
        private List<StoreManagerInfo> SelectStoresToImport(List<StoreManagerInfo> eligibleStores)
        {
            try
            {
                // The splash screen is hidden first because the selector is modal and would
                // otherwise sit behind it.
                HideSplashScreen();
                StoreImportSelectorViewModel vm = AlveTro.Extensions.DI.Get<StoreImportSelectorViewModel>();
                // The two column captions come from the point-of-sale system type name and the
                // primary vendor short name, each followed by " #".
                vm.Initialize(eligibleStores, applicationSettingsService.PointOfSaleSystemTypeName + " #", applicationSettingsService.PrimaryVendorNameShort + " Store #");

                UICommand cancelCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
                UICommand okCommand = new UICommand
                {
                    Caption = "Import",
                    IsCancel = false,
                    IsDefault = true,
                    Command = new DelegateCommand<CancelEventArgs>(x => { return; }, x => vm.SelectedRows.Count > 0)
                };
                UICommand result = DialogService_StoreImportSelectorView.ShowDialog(dialogCommands: new[] { cancelCommand, okCommand }, "Select Stores to Import", viewModel: vm);
                BringWindowToFront();
                if (result == okCommand && vm.SelectedRows.Count > 0)
                {
                    // The count is checked again after the dialog closes, because the result alone
                    // does not prove that rows are still selected.
                    return [.. vm.SelectedRows.Select(r => r.StoreManagerInfo)];
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception,"{ErrorMessage}",exception.Message);
            }
            return [];
        }
        /// <summary>
        /// Builds the Store Manager view model through the injected factory while the splash screen
        /// shows progress, then shows it as a modal dialog with the dialog's own buttons.
        /// </summary>
        private async Task OpenStoreManagerDialogAsync()
        {
            try
            {
                ShowSplashScreen();
                SetSplashScreenState("Loading Store Manager");
                StoreManagerViewModel? vm = await storeManagerViewModelFactory();
                HideSplashScreen();
                BringWindowToFront();
                DialogService_StoreManagerView.ShowDialog(dialogCommands: null, title: "Store Manager", viewModel: vm);
                BringWindowToFront();
            }
            catch (Exception exception)
            {
                logger.LogError(exception,"{ErrorMessage}",exception.Message);
                // The splash screen may still be visible if the factory threw, so it is hidden
                // here before the error message is shown.
                HideSplashScreen();
                MessageBoxService?.ShowMessage("Error loading Store Manager: " + exception.Message, "Store Manager Error", MessageButton.OK, MessageIcon.Error);
            }
        }
        /// <summary>
        /// Returns a custom group name for the current strategy: the newly typed name when
        /// getNewGroupName is true, otherwise the selected existing name. An empty string means
        /// there are no groups or an error occurred, and the literal
        /// "CustomGroupNameSelectedCancelled" marks a cancel, so callers can tell the two cases
        /// apart.
        /// </summary>
        private string GetCustomGroupName(bool getNewGroupName, bool showCreateNew)
        {
            try
            {
                CustomGroupSelectViewModel vm = AlveTro.Extensions.DI.Get<CustomGroupSelectViewModel>();
                vm.Initialize(getNewGroupName,showCreateNew);
                // When no custom groups exist, the user is told to create them first and no dialog
                // is shown.
                if (vm.CustomGroupNameList.Count == 0)
                {
                    MessageBoxService?.ShowMessage("No Custom Groups exist for the current strategy.\nCreate Custom Groups first using Manage Custom Groups.", "No Custom Groups", MessageButton.OK, MessageIcon.Information);
                    return String.Empty;
                }
                UICommand okCommand = new UICommand
                {
                    Caption = getNewGroupName ? "Create Custom Group" : "Select Custom Group",
                    IsCancel = false,
                    IsDefault = true,
                    Command = new DelegateCommand<CancelEventArgs>(x => { return; }, x => vm.IsValid)
                };
                UICommand cancelCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
                vm.SetParentViewModel(this);
                UICommand result = DialogService_CustomGroupSelectView.ShowDialog(dialogCommands: new[] { cancelCommand, okCommand }, title: getNewGroupName ? "Custom Group Name" : "Select Custom Group", viewModel: vm);
                BringWindowToFront();
                // Any result other than the Cancel command is treated as confirmation.
                if (result != cancelCommand)
                {
                    if (getNewGroupName)
                    {
                        return vm.GroupName;
                    }
                    else
                    {
                        // A null selection is turned into an empty string, so this path never
                        // returns null.
                        return vm.CustomGroupNameSelected ?? String.Empty;
                    }
                }
                else
                {
                    return "CustomGroupNameSelectedCancelled";
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Error in GetCustomGroupName", Array.Empty<object>());
                MessageBoxService?.ShowMessage("Error loading Custom Group selection: " + exception.Message, "Custom Group Error", MessageButton.OK, MessageIcon.Error);
            }
            return string.Empty;
        }        
        /// <summary>
        /// Asks for a name under which to save the current selection, pre-filled with the currently
        /// loaded saved selection name. It returns the dialog's view model on OK, and null on
        /// cancel or error.
        /// </summary>
        private SaveSelectionNameViewModel? GetSaveSelectionNameViewModel()
        {
            try
            {
                SaveSelectionNameViewModel vm = AlveTro.Extensions.DI.Get<SaveSelectionNameViewModel>();
                vm.Initialize(LoadedSavedSelectionName);
                UICommand okCommand = new UICommand
                {
                    Caption = vm.SaveUpdateButtonText,
                    IsCancel = false,
                    IsDefault = true,
                    Command = new DelegateCommand<CancelEventArgs>(x => { return; }, x => vm.SelectionNameIsValid)
                };
                UICommand cancelCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
                vm.SetParentViewModel(this);
                UICommand result = DialogService_SaveSelection.ShowDialog(dialogCommands: new[] { cancelCommand, okCommand }, title: "Save Selection", viewModel: vm);
                BringWindowToFront();
                if (result == okCommand)
                {
                    // Determine if Update
                    vm.UpdateExisting = vm.SaveUpdateButtonText.Contains("update", StringComparison.OrdinalIgnoreCase);
                    return vm;
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception,"{ErrorMessage}",exception.Message);
            }
            return null;
        }
        /// <summary>
        /// Filters the main table rows by the print options, lets the user choose labels in the
        /// Label Master dialog and then sends them to the label printer as bin labels or price
        /// labels. It can also stamp the loaded mailbox export batch as printed.
        /// </summary>
        private async Task LabelMasterPrintAsync(PrintViewModel printViewModel)
        {
            #region Create Label Printer Data Table
            ShowSplashScreen();
            SetSplashScreenState("Loading Label Master Items");
            List<mainTable> mainTables = [.. (MainTableList ?? []).Select(x => x.AsmainTable)];
            // Option 0 keeps only rows that have a non-zero future price. Option 1 keeps every row
            // and copies the current price into any zero future price, so a row at 3.99 with no
            // future price prints at 3.99. Any other option leaves the prices as they are.
            if (printViewModel.FuturePriceOptionSelectedIndex == 0)
            {
                mainTables = [.. mainTables.Where(x => x.FuturePrice != 0)];
            }
            else if (printViewModel.FuturePriceOptionSelectedIndex == 1)
            {
                foreach (mainTable mt in mainTables.Where(x => x.FuturePrice == 0))
                {
                    mt.FuturePrice = mt.CurrentPrice;
                }
            }

            // Skip and take apply only when a change subset is chosen. For example, skip 10 and
            // print 5 give rows 11 to 15 of the filtered list.
            if (printViewModel.ChangesToPrintSelectedIndex > 0)
            {
                if (printViewModel.SkipRecords > 0)
                {
                    mainTables = [.. mainTables.Skip(Convert.ToInt32(printViewModel.SkipRecords))];
                }
                if (printViewModel.PrintXRecords > 0)
                {
                    mainTables = [.. mainTables.Take(Convert.ToInt32(printViewModel.PrintXRecords))];
                }
            }

            // The count is checked after all filters, so a list emptied by option 0 or by a large
            // skip ends here with a message and no dialog.
            if (mainTables.Count == 0)
            {
                HideSplashScreen();
                MessageBoxService?.ShowMessage("Nothing to Print!\n\nMake sure Items have a Future Price.", "Nothing to Print", MessageButton.OK, MessageIcon.Information);
                return;
            }

            #endregion
            using (LabelMasterViewModel labelMasterViewModel = AlveTro.Extensions.DI.Get<LabelMasterViewModel>())
            {
                // The splash callbacks are passed in so the Label Master can report its own
                // loading progress before the dialog is shown.
                await labelMasterViewModel.InitializeAsync(mainTables, SplashScreenEvent_OnSetSplashScreenState, SplashScreenEvent_OnSetSplashScreenProgress);
                labelMasterViewModel.SetParentViewModel(this);
                UICommand okCommand = new UICommand
                {
                    Caption = "Print",
                    IsCancel = false,
                    IsDefault = true,
                    Command = new DelegateCommand<CancelEventArgs>(x => { return; }, x => labelMasterViewModel.SelectedCount > 0)
                };
                UICommand cancelCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
                HideSplashScreen();
                BringWindowToFront();
                UICommand result = DialogService_LabelMasterView.ShowDialog(dialogCommands: new[] { cancelCommand, okCommand }, title: "Print", viewModel: labelMasterViewModel);
                BringWindowToFront();

                if (result == okCommand)
                {
                    LorraBexLabelPrinter labelPrinter = new LorraBexLabelPrinter();
                    labelPrinter.OnException += LabelPrinter_OnException;
                    // Format 0 prints bin labels on a sheet laid out five per row. Any other
                    // format prints price labels, which start by row only.
                    if (labelMasterViewModel.LabelMasterPrintFormat == 0)
                    {
                        // Converts the one-based row and column into a one-based sheet position,
                        // for example row 3, column 2 gives (3 - 1) * 5 + 2 = 12.
                        int startPosition = ((labelMasterViewModel.StartRow - 1) * 5) + labelMasterViewModel.StartColumn;

                        // The include-prices flag is true when the selection index is 0, which
                        // makes index 0 the option that prints prices.
                        labelPrinter.PrintBinLabels(labelMasterViewModel.LabelMasterIncludePrices == 0, LabelMasterViewModel.ItemsAsReportOCDataTable(labelMasterViewModel.Items ?? []), startPosition);
                    }
                    else
                    {
                        int startPosition = labelMasterViewModel.StartRow;
                        labelPrinter.PrintPriceLabels(labelMasterViewModel.LabelMasterIncludePrices == 0, LabelMasterViewModel.ItemsAsReportOCDataTable(labelMasterViewModel.Items ?? []), startPosition);
                    }
                    // When a mailbox export batch is loaded, its print date is stamped and its
                    // status is raised to at least 1. A status already above 1 is not lowered.
                    if (DRAVEZAMailboxBatchIdLoaded > 0)
                    {
                        await databaseService.ExecuteAsync("UPDATE DRAVEZAMailBox_ExportBatch SET PrintDate = @PrintDate WHERE ID = @ID", new { PrintDate = DateTime.Now, ID = DRAVEZAMailboxBatchIdLoaded }, null, 300, null);
                        await databaseService.ExecuteAsync("UPDATE DRAVEZAMailBox_ExportBatch SET BatchStatus = 1 WHERE ID = @ID AND BatchStatus < 1", new { ID = DRAVEZAMailboxBatchIdLoaded }, null, 300, null);
                        // The batch id is cleared so a later print of other rows does not stamp
                        // the same batch again.
                        DRAVEZAMailboxBatchIdLoaded = 0;
                    }
                    // The handler is detached so this short-lived printer does not keep a
                    // reference to the view model.
                    labelPrinter.OnException -= LabelPrinter_OnException;
                }
                BringWindowToFront();
                HideSplashScreen();
            }
        }

        /// <summary>
        /// Logs errors that the label printer reports through its event rather than by throwing.
        /// </summary>
        private void LabelPrinter_OnException(object? sender, Exception e)
        {
            logger.LogError(e,"LabelPrinter Exception");
        }

        #endregion
        #region Summary/Export to Excel
        /// <summary>
        /// Enables the summary export only when there is at least one summary row; a null
        /// collection disables it.
        /// </summary>
        public bool CanExportSummaryToExcel()
        {
            return StoreChangeSummaries?.Count > 0;
        }
        /// <summary>
        /// Writes the store change summaries to a new timestamped .xlsx file under a SummaryExports
        /// folder in the default export path, then offers to open the file in Excel.
        /// </summary>
        public async Task ExportSummaryToExcel()
        {
            ShowSplashScreen();
            SetSplashScreenState("Exporting Summary To Excel");
            List<StoreChangeSummary> summaryData = [.. StoreChangeSummaries ?? []];
            string rootPath = applicationSettingsService.GetDefaultExportPath();
            string filePath = Path.Combine(rootPath, "SummaryExports");
            // CreateDirectory does nothing if the folder already exists, so repeated exports reuse
            // it.
            Directory.CreateDirectory(filePath);
            string fileName = $"SummaryData_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
            filePath = Path.Combine(filePath, fileName);
            Result<bool> result = await ExcelHelper.SaveObjectListToExcelAsync<StoreChangeSummary>(summaryData, filePath);
            if (result.IsSuccess)
            {
                string msg = $"Exported Summary Data to Excel File: {filePath}.\n\nWould you like to open this file in Excel?";
                // The splash screen is hidden before the question box, because the box is modal
                // and the user must see it.
                HideSplashScreen();
                if (MessageBoxService.ShowMessage(msg, "Open Excel File", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
                {
                    Result<bool> excelResult = ExcelHelper.TryOpenExcelFile(filePath);
                    if (!excelResult.IsSuccess)
                    {
                        // Shows the first error from the open attempt, or a generic text when the
                        // result carries none.
                        MessageBoxService.ShowMessage(excelResult.Exceptions?.FirstOrDefault()?.Message ?? "Unable to Open File in Excel", "Error Opening Excel", MessageButton.OK, MessageIcon.Information);
                    }
                }
            }
            else
            {
                string msg = "Failed to Export Summary Data to Excel: " + (result.Exceptions?.FirstOrDefault()?.Message ?? "Unknown Error");
                // On failure the error is shown on the splash screen for 2.5 seconds instead of in
                // a dialog, and then the splash screen is hidden.
                SetSplashScreenState(msg);
                await Task.Delay(2500);
                HideSplashScreen();
            }
        }
        #endregion

        #region Print Helper Methods
        private PrintToDestinationService _printToDestinationService
        {
            get
            {
                // The print service is resolved from DI on first access and cached in its backing
                // field, so later accesses reuse the same instance.
                return printToDestinationService ??= AlveTro.Extensions.DI.Get<PrintToDestinationService>();
            }
        }

        private int? PrintExportRecordCount(PrintViewModel printViewModel)
        {
            // Returns null for the two LorraBex types, meaning no count is shown. Mi9
            // interface files count their own export rows; all other systems count the print view
            // model's records.
            return applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType switch
            {
                PointOfSaleSystemTypeEnum.LorraBexUsMi9CA_Solrilix => null,
                PointOfSaleSystemTypeEnum.LorraBexIsosScLtoDeactivations => null,
                PointOfSaleSystemTypeEnum.InterfaceFile_Mi9 => Mi9RecordsToExport(printViewModel).Count,
                _ => printViewModel.RecordsToPrint.Count,
            };
        }

        /// <summary>
        /// Chooses the rows for an Mi9 export. Index 0 takes the rows currently shown in the grid,
        /// and any other index takes the full main table list with the skip and take options
        /// applied.
        /// </summary>
        private List<MainTableViewModel> Mi9RecordsToExport(PrintViewModel printViewModel)
        {
            if (printViewModel.ChangesToPrintSelectedIndex == 0)
            {
                // Use the actual item list that the visible rows reflect in the grid
                return [.. (VisibleData?.Cast<MainTableViewModel>() ?? Array.Empty<MainTableViewModel>())];
            }
            IEnumerable<MainTableViewModel> query = (MainTableList ?? []).AsEnumerable();
            if (printViewModel.SkipRecords > 0)
            {
                // The casts to int are applied only to positive counts. Skip runs before take, so
                // a skip of 20 with a take of 10 yields list items 21 to 30.
                query = query.Skip((int)printViewModel.SkipRecords);
            }
            if (printViewModel.PrintXRecords > 0)
            {
                query = query.Take((int)printViewModel.PrintXRecords);
            }
            return [.. query];
        }
        private async Task Mi9ExportTextAsync(List<MainTableViewModel> recordsToPrint)
        {
            await Task.Delay(0);
            MessageBoxService.ShowMessage("Mi9 Export Text File is not implemented yet.", "Not Implemented", MessageButton.OK, MessageIcon.Information);
        }
        #endregion
    }
}
