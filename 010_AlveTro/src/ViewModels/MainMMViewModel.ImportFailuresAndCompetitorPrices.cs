/*
 * Reports import problems to the user and runs the competitor price import, as part of the main
 * view model. NotifyImportError is the basic path: it logs, then shows a message box unless
 * IsHeadless is set. NotifyImportFailureAsync builds on it: failures with a SQL Server resource
 * kind get a diagnosis, a critical log entry and a dialog whose answer either sets a retry flag or
 * submits a support issue built by BuildImportFailureSupportDescription.
 * NotifyStoreConfigurationIssuesAsync drains queued store issues, logs them and offers Store
 * Manager. ImportCompetitorPrices shows the import dialog, then finds imported competitor levels
 * the current column view hides, offers to show them and refreshes the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Diagnostics;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper.Views;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Diagnostics;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Shows an import/processing failure message.
        /// In headless mode the exception is logged only — interactive dialogs would block the
        /// unattended service indefinitely while the scheduled task sits running.
        /// </summary>
        private void NotifyImportError(string message, string title = "Import Error", Exception ex = null)
        {
            // Logging happens before the headless check, so unattended runs still keep a record;
            // passing an exception raises the entry from warning to error level.
            if (ex != null)
                logger.LogError(ex, "{Title}: {Message}", title, message);
            else
                logger.LogWarning("{Title}: {Message}", title, message);

            if (IsHeadless)
                return;

            // The splash screen is hidden before the message box, and the main window is brought
            // forward once the box is closed.
            HideSplashScreen();
            MessageBoxService.ShowMessage(message: message, caption: title, button: MessageButton.OK, icon: MessageIcon.Error);
            BringWindowToFront();
        }

        private async Task NotifyImportFailureAsync(PosImportFailure failure, string title = "Import POS Data")
        {
            // Falls back to the word "POS" when no point-of-sale system is set.
            var posName = applicationSettingsService.PointOfSaleSystem?.DisplayName ?? "POS";

            var kind = failure.ResourceKind;

            // The freshness display is refreshed before any early return, so it reflects the
            // failed import in every branch.
            await UpdatePosDataFreshnessDisplayAsync(showDashWhenUnknown: true);

            // LiveDataUnchanged chooses the reassurance text; the same text goes into the plain
            // message and the detailed dialog.
            var whatThisMeans = failure.LiveDataUnchanged
                ? "Nothing was changed. Your items and prices are exactly as they were after your last successful import. Today's POS data is not included until an import finishes."
                : "Some of your POS data may not have been updated. Import again once the problem is fixed to bring everything up to date.";

            // A failure with no resource kind takes the plain path, which skips the SQL Server
            // diagnosis, the critical log entry and the dialog.
            if (kind == SqlResourceFailureKind.None)
            {
                NotifyImportError($"The {posName} import could not finish.\n\n{whatThisMeans}\n\n{failure.Exception.Message}", title, failure.Exception);
                return;
            }

            // Item1 holds the user-facing diagnosis used in the dialog and support text; Item2 is
            // the memory snapshot, which the support description reads through null checks.
            var resources = await DI.Get<ISqlServerResourceDiagnosticsService>().DiagnoseAsync(kind);
            var diagnosis = resources.Item1;
            var memory = resources.Item2;

            // Written before the headless check, so headless runs still record the kind, cause,
            // SQL error number and row counts.
            logger.LogCritical(failure.Exception, "POS import failed: SQL Server {Kind} ({Cause}), SQL error {SqlError}; {FailedRows} row(s) not saved, {SavedRows} saved before it stopped; live data unchanged: {LiveDataUnchanged}",
                kind, diagnosis.Cause, failure.SqlErrorNumber, failure.FailedRows, failure.SavedRows, failure.LiveDataUnchanged);

            if (IsHeadless)
                return;

            var dialogViewModel = ViewModelSource.Create<PosImportFailureViewModel>();
            dialogViewModel.WhatHappened = diagnosis.WhatHappened;
            // For example SavedRows 12000 and FailedRows 350 give "saved 12,000 items; 350 could
            // not be saved" (N0 uses the culture's group separator); with no failed rows the
            // generic sentence is used.
            dialogViewModel.ImportSummary = failure.FailedRows > 0
                ? $"The import stopped after saving {failure.SavedRows:N0} items; {failure.FailedRows:N0} could not be saved."
                : "The import stopped before it finished.";
            dialogViewModel.WhatThisMeans = whatThisMeans;
            dialogViewModel.WhatYouCanDo = diagnosis.WhatYouCanDo;
            // The error number is prefixed only when it is positive; GetBaseException gives the
            // innermost exception's message.
            dialogViewModel.TechnicalDetail = failure.SqlErrorNumber > 0
                ? $"SQL Server error {failure.SqlErrorNumber}: {failure.Exception.GetBaseException().Message}"
                : failure.Exception.GetBaseException().Message;

            // ConfigureAwait(true) resumes on the captured context, so reading the dialog result
            // and moving the window happen back on that context.
            await ShowModalAsync(title, () =>
            {
                DialogService_PosImportFailureView.ShowDialog(dialogCommands: null, title: title, documentType: "Dialog", viewModel: dialogViewModel);
            }).ConfigureAwait(true);
            BringWindowToFront();

            // Any result other than TryAgain or ContactSupport is treated as the user closing the
            // dialog.
            switch (dialogViewModel.Result)
            {
                case PosImportFailureResult.TryAgain:
                    logger.LogInformation("Import failure dialog: user chose Try Again");
                    // Only the flag is raised here; no import is started in this method.
                    retryPosImportRequested = true;
                    break;

                case PosImportFailureResult.ContactSupport:
                    logger.LogInformation("Import failure dialog: user chose Contact Support");
                    // The subject says "memory" for OutOfMemory and "space" for every other
                    // non-None kind.
                    await SubmitIssueAsync("POS import stopped: SQL Server ran out of " + (kind == SqlResourceFailureKind.OutOfMemory ? "memory" : "space"),
                        BuildImportFailureSupportDescription(posName, failure, kind, diagnosis, memory))
                        .ConfigureAwait(true);
                    break;

                default:
                    logger.LogInformation("Import failure dialog: user closed it");
                    break;
            }
        }

        private string BuildImportFailureSupportDescription(string posName, PosImportFailure failure, SqlResourceFailureKind kind, SqlResourceDiagnosis diagnosis, SqlMemorySnapshot memory)
        {
            string Mb(long? mb) => mb is { } value ? $"{value:N0} MB" : "(could not read)";

            var details = new System.Text.StringBuilder();
            // Uses the same memory-or-space choice as the support issue subject.
            details.AppendLine($"My {posName} import stopped because SQL Server ran out of {(kind == SqlResourceFailureKind.OutOfMemory ? "memory" : "space")}.");
            details.AppendLine();
            details.AppendLine($"AlveTro's diagnosis: {diagnosis.WhatHappened}");
            details.AppendLine();
            details.AppendLine($"Stage: {failure.Stage}");
            details.AppendLine($"Items saved before it stopped: {failure.SavedRows:N0}; not saved: {failure.FailedRows:N0}");
            details.AppendLine($"SQL Server error {failure.SqlErrorNumber}: {failure.Exception.GetBaseException().Message}");
            details.AppendLine($"SQL Server: {databaseService.ActiveSqlServerName} / database {databaseService.ActiveDatabaseName}");
            // The snapshot may be null; every field is read through ?. so a missing snapshot
            // yields placeholder text instead of an exception.
            details.AppendLine($"Edition: {memory?.Edition ?? "(could not read)"}");
            details.AppendLine($"Max server memory: {Mb(memory?.MaxServerMemoryMb)}");
            details.AppendLine($"Computer memory: {Mb(memory?.TotalPhysicalMemoryMb)} total, {Mb(memory?.AvailablePhysicalMemoryMb)} free ({memory?.SystemMemoryState ?? "state unknown"})");
            details.AppendLine($"SQL Server using: {Mb(memory?.SqlServerMemoryInUseMb)}");
            details.AppendLine($"AlveTro version: {AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer}");
            details.AppendLine($"Log folder: {SafeLogFolderPath()}");
            return details.ToString();
        }

        /// <summary>
        /// Configuration the user asked for but the software could not honour — reported here so
        /// the user hears about it.
        /// </summary>
        private async Task NotifyStoreConfigurationIssuesAsync()
        {
            // With nothing queued, nothing is drained, logged or shown.
            if (!storeConfigurationIssues.HasIssues)
                return;

            // The drained list feeds the log, the heading count and both sections of the message.
            var issues = storeConfigurationIssues.Drain();

            foreach (var issue in issues)
                logger.LogWarning("Store configuration: {Store} — {Issue}; {Resolution}", issue.StoreLabel, issue.Issue, issue.Resolution);

            if (IsHeadless)
                return;   // already logged above; don't block the unattended service on a dialog

            // Keep "not imported" separate from "imported but changed" — these mean very different
            // things and the user must know which ones are out of the system.
            var notImported = issues.Where(i => i.Severity == StoreConfigSeverity.NotImported).ToList();
            // Issues of any other severity count toward the heading but are listed in neither
            // section.
            var changed     = issues.Where(i => i.Severity == StoreConfigSeverity.ImportedWithChanges).ToList();

            var message = new System.Text.StringBuilder();
            // A count of 1 gives "store"; any other count gives "stores".
            message.AppendLine($"{issues.Count} store{(issues.Count == 1 ? "" : "s")} need attention in Store Manager.");

            if (notImported.Count > 0)
            {
                message.AppendLine();
                message.AppendLine("NOT IMPORTED");
                foreach (var issue in notImported)
                    message.AppendLine($"   Store {issue.StoreLabel} — {issue.Issue}");
            }

            if (changed.Count > 0)
            {
                message.AppendLine();
                message.AppendLine("IMPORTED WITH ASSUMED SETTINGS");
                foreach (var issue in changed)
                    message.AppendLine($"   Store {issue.StoreLabel} — {issue.Issue}; {issue.Resolution}");
            }

            message.AppendLine();
            message.Append("Open Store Manager now to finish setting these stores up?");

            // Only Yes opens Store Manager; any other answer just brings the main window forward.
            var result = await ShowMessageAsync(message.ToString(), "Stores Need Setup", MessageButton.YesNo, MessageIcon.Warning, MessageResult.None);

            if (result == MessageResult.Yes)
                await OpenStoreManagerDialogAsync();
            else
                BringWindowToFront();
        }

        /// <summary>
        /// The dialog service is looked up by its key on every access.
        /// </summary>
        protected IDialogService DialogService_ImportCompetitorPricesView => GetService<IDialogService>("ImportCompetitorPricesView");

        /// <summary>
        /// Opens the import dialog, runs the import, then offers to add the imported competitor
        /// columns to the currently selected column view and refreshes the grid.
        /// </summary>
        public async Task ImportCompetitorPrices()
        {
            // Demo mode stops here, before the view model is resolved or any dialog opens.
            if (IsDemoMode)
            {
                ShowDemoModeRestrictionMessage("Import Competitor Prices");
                return;
            }

            // Ensure nothing invisible is sitting in front of the import dialog; the main window is
            // brought forward again once the dialog closes as well.
            HideSplashScreen();

            ImportCompetitorPricesViewModel vm;
            try
            {
                // If resolution fails the error is reported and the method returns, so the dialog
                // never opens.
                vm = DI.Get<ImportCompetitorPricesViewModel>();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not open the Import Competitor Prices dialog");
                NotifyImportError("The Import Competitor Prices window could not be opened.", "Import Competitor Prices", ex);
                return;
            }

            try
            {
                BringWindowToFront();
                // ShowDialog blocks until the dialog closes; the view model carries
                // ImportCompleted and ImportedLevels back.
                DialogService_ImportCompetitorPricesView.ShowDialog(dialogCommands: null, title: "Import Competitor Prices", documentType: "Dialog", viewModel: vm);
                BringWindowToFront();

                // On cancel the finally block still brings the main window forward.
                if (!vm.ImportCompleted)
                    return; // cancelled

                // AfterCompetitorPriceImportAsync catches its own exceptions, so the catch below
                // mainly covers failures while showing or running the dialog.
                await AfterCompetitorPriceImportAsync(vm.ImportedLevels);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Import Competitor Prices failed");
                NotifyImportError(ex.Message, "Import Competitor Prices", ex);
            }
            finally
            {
                BringWindowToFront();
            }
        }

        /// <summary>
        /// Post-import follow-on: offer to show the imported competitor columns in the current
        /// view, then reload the grid so the imported data is reflected.
        /// </summary>
        private async Task AfterCompetitorPriceImportAsync(bool[] importedLevels)
        {
            try
            {
                // Index i of importedLevels stands for competitor field PriceObj(i+1).
                var missing = MissingCompetitorColumns(importedLevels);

                // The prompt appears only when something is missing; the grid refresh below runs
                // either way.
                if (missing.Count > 0 && PromptToShowCompetitorColumns(missing))
                {
                    AddCompetitorColumnsToCurrentView(missing);
                    // A column configuration step is queued, then the post-populate steps are
                    // processed before the refresh.
                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.UpdateColumConfigurationMessages,
                        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.AddColumn));
                    await ProcessStepsAfterPopulateMainDataset();
                }

                await RefreshDataAsync();
            }
            catch (Exception ex)
            {
                // The import has already finished by this point, so a failure here is only logged
                // as a warning and the user is not told.
                logger.LogWarning(ex, "Competitor prices imported, but the grid could not be refreshed");
            }
        }

        /// <summary>
        /// Competitor fields that were imported but are not currently shown in the active view.
        /// </summary>
        private List<MainTableFieldTypeEnum> MissingCompetitorColumns(bool[] importedLevels)
        {
            // Array position matches importedLevels: level 0 is PriceObj1 through level 4 as
            // PriceObj5; the loop stops at the shorter array, so levels beyond five are ignored.
            MainTableFieldTypeEnum[] allCompetitorFields = { MainTableFieldTypeEnum.PriceObj1, MainTableFieldTypeEnum.PriceObj2, MainTableFieldTypeEnum.PriceObj3, MainTableFieldTypeEnum.PriceObj4, MainTableFieldTypeEnum.PriceObj5 };

            var currentView = viewManagerViewModel.CurrentColumnView;
            // Without an active view nothing counts as missing, so no prompt is shown.
            if (currentView == null)
                return new List<MainTableFieldTypeEnum>();

            var missing = new List<MainTableFieldTypeEnum>();
            for (int i = 0; i < allCompetitorFields.Length && i < importedLevels.Length; i++)
            {
                if (!importedLevels[i]) continue;
                string fieldName = allCompetitorFields[i].ToString();
                // A column counts as shown only if its name matches case-insensitively and it is
                // visible; for example levels {true,false,true} with PriceObj1 visible and
                // PriceObj3 hidden gives missing = [PriceObj3].
                if (!currentView.Columns.Any(c => fieldName.Equals(c.FieldName, StringComparison.OrdinalIgnoreCase) && c.Visible))
                    missing.Add(allCompetitorFields[i]);
            }
            return missing;
        }

        /// <summary>
        /// Asks whether to show the imported competitor columns in the active view. Returns true when
        /// the user wants them added.
        /// </summary>
        private bool PromptToShowCompetitorColumns(List<MainTableFieldTypeEnum> missing)
        {
            // The names come from fieldSettingsService display text rather than enum names, and
            // the wording switches between singular and plural on the count.
            string names = string.Join(", ", missing.Select(f => fieldSettingsService.NameMapping(f).DisplayText));
            string message = missing.Count == 1
                ? $"{names} is not currently displayed. Add it to your columns so you can see the imported prices?"
                : $"{names} are not currently displayed. Add them to your columns so you can see the imported prices?";

            // A synchronous message box; only Yes counts as agreement.
            var result = MessageBoxService.ShowMessage(message, "Import Competitor Prices", MessageButton.YesNo, MessageIcon.Question);
            BringWindowToFront();
            return result == MessageResult.Yes;
        }

        /// <summary>
        /// Shows the given fields in the currently selected column view (raising its visibility flag),
        /// inserting the field model if the view does not already contain that column.
        /// </summary>
        private void AddCompetitorColumnsToCurrentView(List<MainTableFieldTypeEnum> fields)
        {
            // Delegates directly; the competitor-specific name only marks the call site.
            AddColumnsToCurrentView(fields);
        }

        /// <summary>
        /// Shows the given fields in the currently selected column view, inserting the field model if
        /// the view does not already contain that column.
        /// </summary>
        private void AddColumnsToCurrentView(List<MainTableFieldTypeEnum> fields)
        {
            var currentView = viewManagerViewModel.CurrentColumnView;
            if (currentView == null)
                return;

            var visibleColumns = currentView.Columns.Where(c => c.Visible).ToList();
            // New columns go after the highest visible index: visible indexes 0 to 7 put the first
            // added field at 8 and the next at 9; with no visible columns numbering starts at 0.
            int nextIndex = visibleColumns.Count > 0 ? visibleColumns.Max(c => c.VisibleIndex) + 1 : 0;

            foreach (var field in fields)
            {
                string fieldName = field.ToString();
                var existing = currentView.Columns.FirstOrDefault(c => fieldName.Equals(c.FieldName, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // An existing column, even a hidden one, is reused and moved to the end rather
                    // than duplicated.
                    existing.Visible = true;
                    existing.VisibleIndex = nextIndex;
                    viewManagerViewModel.CurrentColumnView = currentView;
                }
                else
                {
                    // A missing column is created visible at nextIndex with the field's default
                    // width.
                    var column = new ColumnViewInfo(fieldName, FieldDefaultHelper.DefaultColumnDefaultWidth(field), true, nextIndex, field);
                    viewManagerViewModel.InsertNewColumnViewInfo(column);
                }
                // Incremented in both branches so each field gets its own position.
                nextIndex++;
            }

            logger.LogInformation("Added {Count} column(s) to column view {View}", fields.Count, currentView.ViewName);
        }
        /// <summary>
        /// The notification methods read this to log only and skip every dialog.
        /// </summary>
        public bool IsHeadless { get; set; }
        public Services.Headless.IHeadlessProgressReporter HeadlessReporter
        {
            get => headlessReporter;
            set => headlessReporter = value;
        }

        private void RenewCancellationTokenSource()
        {
            // Assigns a fresh source, so a cancellation requested on the previous one no longer
            // shows through IsCancellationRequestedSafe.
            CancellationTokenSource = new CancellationTokenSource();
        }

        private bool IsCancellationRequestedSafe
        {
            get
            {
                try
                {
                    // A null source reads as not cancelled, and so does a disposed one through the
                    // catch, so callers never get an exception from this check.
                    return CancellationTokenSource?.IsCancellationRequested ?? false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        public virtual IRoundingSchemeService roundingSchemeService { get; set; }
    }
}
