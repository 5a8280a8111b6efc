/*
 * Imports a Propello export and sends future prices to Propello Price Review, and it shows the
 * "how was this price set?" dialog for pricing rules. The import downloads the export and passes
 * the file to ImportPropelloFileAsync. If the download fails, the user may choose an Excel file
 * instead. The push runs several checks in order and then warns about changes already pending. It
 * uploads, writes an audit CSV and shows a report. Both network flows share the splash screen and
 * its CancellationTokenSource, and they read the token only after enabling cancel. The step
 * summary dialog hands a step name to ManagePricingStrategy through
 * strategyManagerInitialStepName, which TakeStrategyManagerInitialStepName reads and clears.
 */
using DevExpress.Mvvm;
using DevExpress.Spreadsheet;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models.Propello;
using AlveTro.Services;
using AlveTro.Services.Propello;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, AlveTro.Services.IWhatsNewUi
{
    /// <summary>
    /// Downloads the Propello export and imports it.  If the download fails, the user
    /// may pick a Propello Excel file they exported themselves instead.
    /// </summary>
    private async Task<bool> ImportPropelloFromCloudAsync(IPropelloConnectionService propello)
    {
        ShowSplashScreen();
        // The token is read only after cancel is enabled, so the splash cancel button and the
        // download use the same source.
        EnableSplashScreenCancel("the Propello download");
        var token = CancellationTokenSource.Token;
        SetSplashScreenState("Connecting to Propello...");
        SetSplashScreenProgress(0, 100);
        var progress = new PropelloSplashProgressSink(this);
        try
        {
            var result = await propello.DownloadExportAsync(
                PropelloDownloadFolder,
                progress,
                token);
            logger.LogInformation("Downloaded Propello export {File} ({Bytes:N0} bytes)", result.FilePath, result.Bytes);
            if (result.ColumnsChanged)
            {
                logger.LogWarning("Propello export columns changed: added [{Added}] removed [{Removed}] - check the import column report",
                    string.Join(", ", result.ColumnsAdded),
                    string.Join(", ", result.ColumnsRemoved));
            }
            // Resets the 0 to 100 download range before the import phase reuses the splash.
            SetSplashScreenProgress(0, 0);
            // propelloConnected is true only on this path, where the file came from the service
            // itself.
            return await ImportPropelloFileAsync(result.FilePath, propelloConnected: true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation from this token lands here. An OperationCanceledException raised
            // for any other reason falls to the general catch and offers the file fallback.
            HideSplashScreen();
            logger.LogInformation("Propello download was cancelled by user");
            // This flag is set only for a user cancel, not when the download fails or the fallback
            // is declined.
            posImportCancelled = true;
            MessageBoxService.ShowMessage("Import was cancelled.", "Import Cancelled", icon: MessageIcon.Information);
            return false;
        }
        catch (Exception ex)
        {
            // Describe turns the exception into the title and message shown to the user.
            var error = propello.Describe(ex, token);
            logger.LogError(ex, "Propello download failed: {Title}", error.Title);
            // Hides the splash at once and yields once, so the hide can be processed before the
            // modal message box opens.
            HideSplashScreenImmediate();
            await Task.Yield();
            var result = MessageBoxService.ShowMessage(
                $"{error.Message}\n\n" +
                "Import a Propello Excel file you exported yourself instead?",
                error.Title,
                MessageButton.YesNo, MessageIcon.Warning);
            BringWindowToFront();
            // Any answer other than Yes ends the import with false.
            if (result != MessageResult.Yes)
            {
                return false;
            }
            var path = BrowseForPropelloExcelFile();
            // Null covers both a missing dialog service and a cancelled dialog.
            if (path is null)
            {
                return false;
            }
            logger.LogInformation("Propello: importing user-selected export file {File}", path);
            return await ImportPropelloFileAsync(path, propelloConnected: false);
        }
    }

    /// <summary>Shows the user the normal Excel import dialog.  Returns null if they cancel.</summary>
    private string BrowseForPropelloExcelFile()
    {
        var dialogService = OpenFileDialogService;
        // Without a dialog service the result is the same as a cancel: null.
        if (dialogService is null)
        {
            return null;
        }
        dialogService.Filter = "Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*";
        dialogService.FilterIndex = 1;
        dialogService.Title = "Import Propello Excel File";
        var importPath = applicationSettingsService.GetDefaultImportPath();
        // The default import path is used only when it is not blank and the folder exists;
        // otherwise the dialog keeps its own starting folder.
        if (!String.IsNullOrWhiteSpace(importPath) && Directory.Exists(importPath))
        {
            dialogService.InitialDirectory = importPath;
        }
        BringWindowToFront();
        if (!dialogService.ShowDialog())
        {
            return null;
        }
        // Only the first selected file is used.
        var file = dialogService.Files.FirstOrDefault();
        return file?.GetFullName();
    }

    /// <summary>
    /// Sends the selected records' future prices to Propello Price Review, where they are
    /// reviewed and finalized.
    /// </summary>
    private async Task PropelloPushAsync(List<mainTable> recordsToPrint)
    {
        HideSplashScreenImmediate();
        await Task.Yield();
        var propello = DI.Get<IPropelloConnectionService>();
        // Checks run in order: configured, direct API allowed, effective date, then at least one
        // change. Each failure ends the push before the splash is shown.
        if (!propello.GetSettings().IsConfigured)
        {
            MessageBoxService.ShowMessage(
                "Propello is not connected yet.\n\n" +
                "Enter the Propello URL, username and password in Tools > Options > Propello and click Save & Test, then try again.",
                "Propello Price Review", icon: MessageIcon.Warning);
            return;
        }
        if (!IsPropelloDirectAllowed(propello))
        {
            MessageBoxService.ShowMessage(
                "The Propello API is not enabled on this computer. Import your Propello export file from the import folder instead.",
                "Propello Price Review", icon: MessageIcon.Warning);
            BringWindowToFront();
            return;
        }
        // When GetEffectiveDate returns false, the push stops without a message here.
        if (!GetEffectiveDate(out var rawEffectiveDate))
        {
            return;
        }
        // DateOnly keeps only the calendar date, so any time of day is dropped.
        var effectiveDate = DateOnly.FromDateTime(rawEffectiveDate);
        var changes = PropelloPriceChangeBuilder.Build(recordsToPrint, effectiveDate);
        if (changes.Count == 0)
        {
            MessageBoxService.ShowMessage(
                "Nothing to send - none of the selected records has a future price.",
                "Propello Price Review", icon: MessageIcon.Information);
            return;
        }
        // Store numbers are de-duplicated without regard to case, and the first spelling seen is
        // kept; for example "a1", "A1", "b2" gives ["a1", "b2"]. The sorted list is used for the
        // status check and the final report.
        var stores = changes.Select(c => c.StoreNumber).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList();

        ShowSplashScreen();
        EnableSplashScreenCancel(
            "the Propello upload",
            confirmationText: "Cancel the upload to Propello?\n\nChanges already saved to Price Review will remain there.");
        var token = CancellationTokenSource.Token;
        var progress = new PropelloSplashProgressSink(this);
        // Stays null unless the push succeeds. Both catch blocks return, so the report code after
        // finally runs only when the try block completes.
        PropelloPushOutcome outcome = null;
        try
        {
            SetSplashScreenState("Checking Propello Price Review...");
            var status = await propello.GetReviewStatusAsync(stores, progress, token);
            // Total pending count across all stores; for example 3 in one store and 2 in another
            // gives 5, which triggers the confirmation.
            var pending = status.Sum(s => s.Pending);
            if (pending > 0)
            {
                // The splash is hidden while the question is open. Returning on No still runs the
                // finally block.
                HideSplashScreenImmediate();
                await Task.Yield();
                var existing = String.Join(", ",
                    status.Where(s => s.Pending > 0).Select(s => $"{s.StoreNumber} ({s.Pending:N0})"));
                var proceed = MessageBoxService.ShowMessage(
                    $"{pending:N0} price change(s) are already waiting in Propello Price Review for store(s) {existing}.\n\n" +
                    $"Send {changes.Count:N0} price change(s) now?\n\n" +
                    "If a SKU is already waiting in Price Review, its pending price is replaced with the new one; " +
                    "nothing else that is waiting is removed.",
                    "Propello Price Review",
                    MessageButton.YesNo, MessageIcon.Question);
                BringWindowToFront();
                if (proceed != MessageResult.Yes)
                {
                    return;
                }
                // After Yes, the splash is shown again and cancel re-enabled. The token is then
                // re-read so the upload observes the current source rather than the one read
                // earlier.
                ShowSplashScreen();
                EnableSplashScreenCancel(
                    "the Propello upload",
                    confirmationText: "Cancel the upload to Propello?\n\nChanges already saved to Price Review will remain there.");
                token = CancellationTokenSource.Token;
            }
            SetSplashScreenState($"Sending {changes.Count:N0} price changes to Propello...");
            SetSplashScreenProgress(0, 100);
            // Progress switches to a 0 to 100 range for the upload.
            outcome = await propello.PushAsync(changes, progress, token);
            logger.LogInformation(
                "Propello push: requested {Requested}, added {Added}, updated {Updated}, not uploaded {Failed}",
                outcome.Requested, outcome.Added, outcome.Updated, outcome.NotUploaded.Count);
            SetSplashScreenState("Writing export history...");
            // The audit runs only after a successful push. It logs its own failures, so it never
            // turns a successful upload into an error.
            await WritePropelloPushAuditAsync(recordsToPrint, effectiveDate);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Changes uploaded before the cancel are not rolled back; the message says so.
            HideSplashScreenImmediate();
            await Task.Yield();
            logger.LogInformation("Propello upload was cancelled by user");
            MessageBoxService.ShowMessage(
                "Upload cancelled.\n\nAny changes already saved to Propello Price Review remain there.",
                "Propello Price Review", icon: MessageIcon.Information);
            return;
        }
        catch (Exception ex)
        {
            var error = propello.Describe(ex, token);
            logger.LogError(ex, "Propello upload failed: {Title}", error.Title);
            HideSplashScreenImmediate();
            await Task.Yield();
            // The report includes the full exception text under the user-facing message.
            ConnectionReportWindow.ShowReport(
                "Propello Price Review",
                $"FAIL  {error.Title}",
                $"{error.Message}\n\n{ex}",
                isError: true);
            return;
        }
        finally
        {
            // Runs on every exit, including the early return when the user declines and after the
            // catch blocks have already hidden the splash.
            HideSplashScreen();
        }
        HideSplashScreenImmediate();
        await Task.Yield();
        const string title = "Propello Price Review";
        // The status reads OK only when every change was uploaded; otherwise it reads PARTIAL and
        // is flagged as an error. For example, 8 uploaded of 10 requested gives "PARTIAL  Uploaded
        // 8 of 10".
        ConnectionReportWindow.ShowReport(
            title,
            $"{(outcome.AllUploaded ? "OK" : "PARTIAL")}  Uploaded {outcome.Uploaded:N0} of {outcome.Requested:N0} (added {outcome.Added:N0}, updated {outcome.Updated:N0})",
            BuildPropelloPushReport(outcome, stores, effectiveDate),
            isError: !outcome.AllUploaded);
        BringWindowToFront();
    }

    /// <summary>
    /// Builds the report body: stores, the ISO effective date, the counts, one line per change that
    /// was not uploaded, then the steps to finish in Propello.
    /// </summary>
    private static string BuildPropelloPushReport(PropelloPushOutcome outcome, IReadOnlyList<string> stores, DateOnly effectiveDate)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Store(s): {String.Join(", ", stores)}");
        sb.AppendLine($"Effective date: {effectiveDate:yyyy-MM-dd}");
        sb.AppendLine($"Requested: {outcome.Requested:N0}   Added: {outcome.Added:N0}   Updated: {outcome.Updated:N0}   Not uploaded: {outcome.NotUploaded.Count:N0}");
        // The failure section appears only when at least one change was not uploaded.
        if (outcome.NotUploaded.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Not uploaded:");
            foreach (var failure in outcome.NotUploaded)
            {
                sb.AppendLine($"  SKU {failure.Sku} @ store {failure.StoreNumber}: {failure.Reason}");
            }
        }
        sb.AppendLine();
        sb.AppendLine("Finish in Propello: Products > Pricing > Price Review - review the changes, print labels, and Finalize.");
        sb.AppendLine("Prices do not change in the store until you finalize them in Propello.");
        return sb.ToString();
    }

    /// <summary>
    /// Writes a CSV copy of the pushed price changes to the export history folder.
    /// Failures are only logged.
    /// </summary>
    private async Task WritePropelloPushAuditAsync(List<mainTable> recordsToPrint, DateOnly effectiveDate)
    {
        // The whole audit is wrapped so that any failure is only logged as a warning and never
        // reaches the push flow.
        try
        {
            var destinationFolder = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "NewRetailsExportHistory");
            Directory.CreateDirectory(destinationFolder);
            // CSV files older than 30 days in the folder and its subfolders are deleted before
            // each new file is written.
            PathHelper.DeleteFilesOlderThan(destinationFolder, "*.csv", SearchOption.AllDirectories, TimeSpan.FromDays(30));
            // The timestamp has seven fractional-second digits, so two pushes in the same second
            // still get different file names.
            var outputFilePath = Path.Combine(destinationFolder, $"NewRetailsExport_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fffffff}_PriceReview.csv");
            // The two callbacks do nothing, so this export reports no progress to the UI.
            var audit = await PropelloExportService.ExportPriceChangesToDocumentAsync(
                recordsToPrint,
                outputFilePath,
                PropelloExportType.Default,
                DocumentFormat.Csv,
                _ => { },
                _ => { }, 
                effectiveDate);
            // The export service can report failure through Success and Exception without
            // throwing; that case gets the same warning as a thrown exception.
            if (!audit.Success)
            {
                logger.LogWarning(audit.Exception, "Propello push audit file was not written");
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Propello push audit file was not written");
        }
    }

    /// <summary>
    /// Resolves the dialog service registered under the key "StrategyStepSummaryView".
    /// </summary>
    protected IDialogService DialogService_StrategyStepSummaryView => this.GetService<IDialogService>("StrategyStepSummaryView");

    /// <summary>The step name the Strategy Manager should open on, consumed once when launching a run.</summary>
    private string TakeStrategyManagerInitialStepName()
    {
        // Reads and clears the field in one step, so a name is used at most once. A blank or
        // whitespace-only name comes back as null.
        var stepName = strategyManagerInitialStepName;
        strategyManagerInitialStepName = null;
        return string.IsNullOrWhiteSpace(stepName) ? null : stepName;
    }

    /// <summary>
    /// Shows the "how was this price set?" dialog for a clicked PS Rule summary row.
    /// </summary>
    public Task ShowPsRuleStep(AlveTro.Helper.PsRuleCellLink link)
    {
        // A null link does nothing and returns a completed task.
        if (link == null)
        {
            return Task.CompletedTask;
        }
        // The reference's raw value is passed on as selectName.
        return ShowStrategyStepSummaryAsync(link.Row, link.Reference.RawValue);
    }

    /// <summary>
    /// Shows the step summary for a Price Table row passed from a menu command.
    /// </summary>
    /// <param name="row">The Price Table row.</param>
    /// <returns>A task that completes when the dialog closes.</returns>
    public Task ShowPsRuleStepRC(object row)
    {
        // Rows that are not MainTableViewModel are ignored; this path passes no selectName.
        return row is MainTableViewModel mainItem
            ? ShowStrategyStepSummaryAsync(mainItem, null)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Determines whether step details can be shown for the row.
    /// </summary>
    /// <param name="row">Expected to be a <see cref="MainTableViewModel"/>.</param>
    /// <returns><c>true</c> when the row exposes rule or history text; otherwise, <c>false</c>.</returns>
    public bool CanShowPsRuleStepRC(object row)
    {
        // Mirrors the command's enablement: the row needs a non-blank PS rule or PS rule history.
        return row is MainTableViewModel mainItem &&
            (!string.IsNullOrWhiteSpace(mainItem.PSRule) || !string.IsNullOrWhiteSpace(mainItem.PSRuleHistory));
    }

    /// <summary>
    /// Shows the "how was this price set?" dialog for a clicked summary row or selected grid row.
    /// The task completes when the dialog closes and any shortcut the user chose (opening the
    /// Strategy Manager, or loading the saved selection behind a step) has run.
    /// </summary>
    private async System.Threading.Tasks.Task ShowStrategyStepSummaryAsync(MainTableViewModel row, string selectName)
    {
        // Does nothing while buttons are disabled or a strategy run is in progress.
        if (!DoButtonsWork || strategyRunInProgress)
        {
            return;
        }
        try
        {
            // The pricing strategy service is initialized before the view model loads entries from
            // the rule text.
            await pricingStrategyService.EnsureInitializedAsync();
            var vm = DI.Get<StrategyStepSummaryViewModel>();
            await vm.InitializeAsync(row.PSRule, row.PSRuleHistory, row.SKU, row.StoreNumber, selectName);
            // When there are no entries, no dialog is shown.
            if (vm.Entries.Count == 0)
            {
                return;
            }

            // The execute actions are empty, and CanExecute only enables or disables the buttons.
            // The choice is found by comparing the returned command with these instances.
            var openInStrategyManager = new UICommand
            {
                Caption = "Open in Strategy Manager",
                IsDefault = false,
                Command = new DelegateCommand(() => { }, () => vm.CanOpenInStrategyManager)
            };
            var loadSavedSelection = new UICommand
            {
                Caption = "Load Saved Selection",
                IsDefault = false,
                Command = new DelegateCommand(() => { }, () => vm.CanLoadSavedSelection)
            };
            var closeCommand = new UICommand { Caption = "Close", IsCancel = true, IsDefault = true };
            var result = DialogService_StrategyStepSummaryView.ShowDialog(
                new[] { openInStrategyManager, loadSavedSelection, closeCommand },
                "How this price was set",
                vm);

            // Reference equality with the command instances identifies which button closed the
            // dialog.
            if (result == openInStrategyManager)
            {
                if (vm.StrategyManagerStepName is { } stepName)
                {
                    // The step name is stored before ManagePricingStrategy runs. The finally block
                    // clears it on every exit, so an unused name cannot leak into a later launch.
                    strategyManagerInitialStepName = stepName;
                    await ManagePricingStrategy();
                }
            }
            else if (result == loadSavedSelection)
            {
                if (vm.SelectedEntry?.Step?.Name is { } savedSelectionName)
                {
                    LoadedSavedSelectionName = savedSelectionName;
                    // UseSavedSelectionCountThreshold defaults to true when the setting is absent.
                    var autoSkip = applicationSettingsService.GetValue(ApplicationSettingKey.UseSavedSelectionCountThreshold, true);
                    await LoadSavedSelectionByNameAsync(savedSelectionName, autoSkip);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only. The dialog flow ends quietly and the finally block still
            // clears the step name.
            logger.LogError(ex, "Could not show the strategy step summary for PS Rule {PsRule}", row.PSRule);
        }
        finally
        {
            strategyManagerInitialStepName = null;
        }
    }
}
