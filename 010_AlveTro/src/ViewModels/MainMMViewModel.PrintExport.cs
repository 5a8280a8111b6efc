/*
 * Runs the price export or print job that matches the current point-of-sale system type and the
 * destination picked in the print dialog. PrintExport first runs a license check when a record
 * count is known. It then sets the in-progress flag, takes exactly one export branch and may
 * create a mailbox batch. Its finally block clears the flag, raises the window and hides the
 * splash screen. The splash screen is shown once up front, each branch hides it before any message
 * box, and it is shown again only for a later long step.
 */
using System;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Data;
using DevExpress.Data.VirtualData;
using DevExpress.Docs;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Spreadsheet;
using DevExpress.Utils;
using DevExpress.Xpf.Grid;
using DevExpress.XtraReports.UI;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.Licensing;
using AlveTro.Common.Services;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using AlveTro.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel
{
    /// <summary>
    /// When the license check fails, the method returns before the try block, so nothing is reset
    /// because nothing was set. Every later exit, including the early returns inside the branches,
    /// passes through the finally block.
    /// </summary>
    public virtual async Task PrintExport(PrintViewModel printViewModel)
    {
        // A null count skips the license check entirely. Only a known count is passed to it, along
        // with the BeforePrice trigger.
        var selectedCount = PrintExportRecordCount(printViewModel);
        if (selectedCount.HasValue)
        {
            // A false result ends the call before the in-progress flag is set or the splash screen
            // is shown.
            var licenseCheckPassed = await EnsureLicenseActiveForActionAsync(LicenseActivationTrigger.BeforePrice, selectedCount);
            if (!licenseCheckPassed) return;
        }
        // Set only after the license gate. It stays true across every await below until the
        // finally block resets it.
        _priceExportInProgress = true;

        try
        {
            // PelmeVel and GoldenColorado proceed even with zero records to print, because their
            // exports do not use RecordsToPrint. Mi9 builds its own set and Syrelin takes only
            // the destination. Every other system needs at least one record.
            if (printViewModel.TotalRecordsToPrint > 0 ||
                applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.PelmeVel ||
                applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.GoldenColorado)
            {
                // Shown before the export path is fetched, so the wait for the path is covered
                // too. Each branch below must hide it before showing a message box.
                ShowSplashScreen();
                // Fetched once for the whole call. Only the BaronFirstResults branch, the general
                // text branch and the Excel branch use it.
                var exportPath = await applicationSettingsService.GetDefaultExportPathAsync();

                // Branches are tested in order and the first match wins. A TextFile destination
                // for BaronFirstResults therefore never reaches the general text branch further
                // down.
                if (printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.TextFile && applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BaronFirstResults)
                {
                    SetSplashScreenState("Exporting changes");
                    // Resolved up front but used only after the text export and its message have
                    // finished.
                    var ixvaTecExportService = DI.Get<IIxvaTecImportExportService>();
                    // The returned string is a message for the user. Text starting with ERROR in
                    // any letter case marks a failure, any other text is shown as success, and an
                    // empty string shows nothing.
                    var textExportResult = await _printToDestinationService.PrintToText(printViewModel.RecordsToPrint, exportPath);

                    // Hiding the splash and yielding once lets pending UI work run before the
                    // modal message box appears.
                    HideSplashScreenImmediate();
                    await Task.Yield();

                    if (!string.IsNullOrEmpty(textExportResult))
                    {
                        if (textExportResult.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase))
                            MessageBoxService.ShowMessage(textExportResult, "Export ERROR", MessageButton.OK, MessageIcon.Warning);
                        else
                            MessageBoxService.ShowMessage(textExportResult, "Exported", MessageButton.OK, MessageIcon.Information);
                    }

                    // Shown again because the IxvaTec call is a second long-running step after the
                    // user closed the first message.
                    ShowSplashScreen();
                    SetSplashScreenState("Exporting to IxvaTec...");

                    // IxvaTec runs after the text export whatever that export returned. On
                    // success its Value is shown as the number of price changes exported.
                    var ixvaTecResult = await ixvaTecExportService.ExportIxvaTecAsync(printViewModel.RecordsToPrint, exportPath);

                    HideSplashScreenImmediate();
                    await Task.Yield();

                    if (ixvaTecResult.IsSuccess)
                    {
                        MessageBoxService.ShowMessage(
                            $"Successfully exported {ixvaTecResult.Value} price changes to IxvaTec.",
                            "IxvaTec Export",
                            MessageButton.OK,
                            MessageIcon.Information);
                    }
                    else
                    {
                        logger.LogWarning("IxvaTec export failed: {Error}", ixvaTecResult.ErrorMessage);
                        MessageBoxService.ShowMessage(
                            ixvaTecResult.ErrorMessage,
                            "IxvaTec Export Error",
                            MessageButton.OK,
                            MessageIcon.Error);
                    }
                }
                else if ((printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.TextFile ||
                          printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.CustomTextFile) &&
                         applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.PelmeVel)
                {
                    // Mi9 Post Push Export
                    SetSplashScreenState("Exporting Mi9 Price Changes");
                    // TextFile and CustomTextFile both send PelmeVel here. A PelmeVel
                    // CustomTextFile export therefore never reaches the Propello Price Review or
                    // Syvarix branches below.
                    await Mi9ExportAsync(Mi9RecordsToExport(printViewModel), printViewModel.PrintDestination);
                    HideSplashScreenImmediate();
                    await Task.Yield();
                }
                else if ((printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.TextFile ||
                          printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.ExcelFile) &&
                         applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.GoldenColorado)
                {
                    SetSplashScreenState("Exporting Syrelin Price Changes");
                    // Only the destination is passed. A GoldenColorado ExcelFile destination is
                    // taken here and never reaches the general Excel branch.
                    await SyrelinExportAsync(printViewModel.PrintDestination);
                    HideSplashScreenImmediate();
                    await Task.Yield();
                }
                else if ((printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.TextFile) &&
                         applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Propello)
                {
                    SetSplashScreenState("Exporting Propello Price Changes");
                    // The Csv format is passed for every Propello TextFile export. Propello
                    // CustomTextFile exports go to the later Price Review branch instead.
                    await PropelloExportAsync(printViewModel.RecordsToPrint, DocumentFormat.Csv);
                    HideSplashScreenImmediate();
                    await Task.Yield();
                }
                else if ((printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.TextFile) &&
                         applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Falcon)
                {
                    SetSplashScreenState("Exporting Falcon Price Changes");
                    // No records, path or destination from the dialog are passed to this call.
                    await FalconExportAsync();
                    HideSplashScreenImmediate();
                    await Task.Yield();
                }
                else if ((printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.TextFile) &&
                         applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.StellerSuperX &&
                         applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.BisTrack &&
                         applicationSettingsService.StoreNumber.Equals("5690"))
                {
                    // The splash is hidden before GetEffectiveDate runs. When it returns false,
                    // the BisTrack export is skipped with no message, and the flow still goes on
                    // to the mailbox batch check.
                    HideSplashScreenImmediate();
                    var effectiveDate = new DateTime();
                    if (GetEffectiveDate(out effectiveDate))
                    {
                        ShowSplashScreen();
                        SetSplashScreenState("Exporting BisTrack Changes");
                        // The splash shown for this step is not hidden here. The finally block's
                        // HideSplashScreen takes it down after any mailbox batch.
                        await ExportBisTrackAsync(printViewModel.RecordsToPrint, effectiveDate);
                    }
                }
                else if (printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.TextFile)
                {
                    SetSplashScreenState("Exporting changes");
                    // exportPath is reused to hold the message string that PrintToText returns,
                    // not the folder. The ERROR check below reads that message.
                    exportPath = await _printToDestinationService.PrintToText(printViewModel.RecordsToPrint, exportPath);

                    HideSplashScreenImmediate();
                    await Task.Yield();

                    // For BisTrack at the matched store, the consolidated file is offered only
                    // when the result is empty. A non-empty result, whether an error or not, skips
                    // that offer.
                    if (!string.IsNullOrEmpty(exportPath))
                    {
                        if (exportPath.StartsWith("ERROR"))
                            MessageBoxService.ShowMessage(exportPath, "Export ERROR", MessageButton.OK, MessageIcon.Warning);
                        else
                            MessageBoxService.ShowMessage(exportPath, "Exported", MessageButton.OK, MessageIcon.Information);
                    }
                    else if (applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.BisTrack &&
                             applicationSettingsService.StoreNumber.Equals("5690") &&
                             MessageBoxService.ShowMessage("Would you like to Generate the Consolidated Bistrack File?", "Export Bistrack Consolidated", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
                    {
                        var effectiveDate = new DateTime();
                        if (GetEffectiveDate(out effectiveDate))
                        {
                            ShowSplashScreen();
                            SetSplashScreenState("Exporting BisTrack Consolidated");
                            await ExportBisTrackAsync(printViewModel.RecordsToPrint, effectiveDate);
                        }
                    }
                    exportPath = null;

                }
                else if (printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.ExcelFile)
                {
                    SetSplashScreenState("Exporting to Excel File (*.xlsx)");

                    var list = printViewModel.RecordsToPrint;

                    // The empty-list guard applies unless both the MySQL import manager and store
                    // grouping are on. With both on, a null or empty list still goes to
                    // PrintToExcel.
                    if (!databaseService.UseMySqlImportManager || !databaseService.UseStoreGrouping)
                    {
                        if (list == null || list.Count == 0)
                        {
                            MessageBoxService.ShowMessage("Nothing to Export!", "Export ERROR", MessageButton.OK, MessageIcon.Warning);
                            // This return skips the mailbox batch, and the finally block still
                            // resets the flag and hides the splash.
                            return;
                        }
                    }

                    // Runs synchronously and reports its progress through the two splash
                    // callbacks. On success its Value carries the record count and file name; on
                    // failure it carries exceptions.
                    var result = _printToDestinationService.PrintToExcel(list, MainTableColumns, exportPath, SetSplashScreenState, SetSplashScreenProgress);
                    HideSplashScreenImmediate();

                    if (!result.IsSuccess)
                    {
                        // Only the first exception's message is shown. When there is none, the
                        // text after the line break is empty, because a null string joins as
                        // nothing.
                        MessageBoxService.ShowMessage("Export to Excel FAILED!\n" + result.Exceptions?.FirstOrDefault()?.Message, "Export ERROR", MessageButton.OK, MessageIcon.Warning);
                    }
                    else
                    {
                        // The ProgID lookup decides whether to offer opening the file. When the
                        // lookup fails, only the file name is shown.
                        if (Type.GetTypeFromProgID("Excel.Application") != null)
                        {
                            // Excel is install on the computer
                            StringBuilder sb = new();
                            sb.AppendLine($"Exported {result.Value.RecordCount} Records to Microsoft Excel File");
                            sb.AppendLine($"{result.Value.FileName}.");
                            sb.AppendLine(string.Empty);
                            sb.AppendLine("Would you like to open this file in Excel?");

                            var promptResult = MessageBoxService.ShowMessage(sb.ToString(), "Exported to Excel", MessageButton.YesNo, MessageIcon.Information);
                            if (promptResult == MessageResult.Yes)
                            {
                                var excelOpenResult = ExcelHelper.TryOpenExcelFile(result.Value.FileName);
                                if (excelOpenResult.IsSuccess == false)
                                {
                                    // When opening fails without any exception, a fixed fallback
                                    // message is shown instead.
                                    var errormessage = excelOpenResult.Exceptions?.FirstOrDefault()?.Message;
                                    if (errormessage == null)
                                    {
                                        errormessage = $"Unable to Open File in Excel";
                                    }

                                    MessageBoxService.ShowMessage(errormessage, "Error Opening Excel", MessageButton.OK, MessageIcon.Information);
                                }
                            }
                        }
                        else
                        {
                            // Excel is not installed on the computer.
                            MessageBoxService.ShowMessage("Exported to Excel " + result.Value.FileName, "Exported", MessageButton.OK, MessageIcon.Information);
                        }
                    }
                }



                else if (printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.CustomTextFile && printViewModel.POSCustomExportText == "Propello Price Review")
                {
                    // An exact match on this label must come before the general CustomTextFile
                    // branch, or Propello pushes would go to the Syvarix path.
                    await PropelloPushAsync(printViewModel.RecordsToPrint);
                }
                else if (printViewModel.PrintDestination == PrintViewModel.PrintDestinationEnum.CustomTextFile)
                {
                    // Wrapping this branch gives a Syvarix failure its own message title instead
                    // of the outer "Price export FAILED" text.
                    try
                    {
                        // The Syvarix format is the only custom text output here. The setting
                        // defaults to off when absent.
                        bool IsCustomTextDataAllowed = applicationSettingsService.GetValue(ApplicationSettingKey.CustomTextFileSyvarixEnabled, false);
                        if (IsCustomTextDataAllowed)
                        {
                            SetSplashScreenState("Exporting Syvarix Data");
                            // Runs synchronously, so any exception it throws falls straight into
                            // the catch below.
                            _printToDestinationService.PrintToSyvarix(printViewModel.RecordsToPrint);
                            HideSplashScreenImmediate();

                        }
                        else
                        {
                            HideSplashScreenImmediate();
                            MessageBoxService.ShowMessage("There is no Custom Text File format enabled.\n\nUnable to create File.", "Custom Text File", MessageButton.OK, MessageIcon.Warning);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is logged and reported to the user, and the mailbox
                        // batch step is skipped.
                        logger.LogError(ex, ex.Message);
                        HideSplashScreenImmediate();
                        MessageBoxService.ShowMessage("Custom Text File export FAILED!\n" + ex.Message, "Export ERROR", MessageButton.OK, MessageIcon.Warning);
                        // The finally block still runs after this return, so the flag is reset and
                        // the window is raised.
                        return;

                    }
                }
                // Reached after every branch that did not return early. This includes a skipped
                // BisTrack date, a failed Excel export and a disabled Syvarix format, so the batch
                // is created whether or not a file was written.
                if (printViewModel.CreateMailboxBatch)
                {
                    // An exception here is caught by the outer handler and reported as a price
                    // export failure, even when the file export itself succeeded.
                    await CreateMailboxBatch();
                }
                exportPath = null;
            }
            else
            {
                // Reached only when there are no records and the system is neither PelmeVel nor
                // GoldenColorado.
                HideSplashScreenImmediate();
                MessageBoxService.ShowMessage("No records To Print!", "Warning", MessageButton.OK, MessageIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including from the mailbox batch, is logged and reported to the user.
            // The finally block then resets the state.
            logger.LogError(ex, ex.Message);
            // Hidden at once so the error box appears without the splash. The finally block hides
            // it again.
            HideSplashScreenImmediate();
            MessageBoxService.ShowMessage("Price export FAILED!\n" + ex.Message, "Export ERROR", MessageButton.OK, MessageIcon.Warning);

        }
        finally
        {
            // Runs on every path through the try, including the early returns and any failure, so
            // the flag never stays set after the call ends.
            _priceExportInProgress = false;
            BringWindowToFront();
            HideSplashScreen();
        }
    }
}
