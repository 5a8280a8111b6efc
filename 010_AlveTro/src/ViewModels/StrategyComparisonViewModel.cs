/*
 * Drives the Compare Strategies document in two stages: a picker listing every available strategy
 * with its freshness, then a grouped comparison of two or three captured results. InitializeAsync
 * builds the picker rows by matching each strategy to its newest snapshot and checking that
 * snapshot's data version against a live freshness stamp. Compare either builds the comparison at
 * once, when every picked row is current, or asks to rerun the stale ones and closes the document
 * with their names in RerunRequest. InitializeResultsForStrategiesAsync and BuildResultsAsync turn
 * strategy names or snapshot ids into tree nodes, totals and labels. The snapshot ids are kept so
 * toggling CombineStores can rebuild the same comparison.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Compare Strategies.
    /// A picker of the available strategies (2–3 can be selected; Not-Current
    /// ones must be rerun first) → the grouped comparison
    /// (Store / Department / Class rows + Overall totals).
    /// </summary>
    [POCOViewModel]
    public class StrategyComparisonViewModel : ViewModelBase, IDocumentContent
    {
        private readonly IStrategyComparisonService strategyComparisonService;
        private readonly IStrategyFreshnessService strategyFreshnessService;
        private readonly IPricingStrategyService pricingStrategyService;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ISensitivityScoreService sensitivityScoreService;
        private readonly ILogger<StrategyComparisonViewModel> logger;
        /// <summary>
        /// In-memory copy of the setting; the constructor overwrites it from the settings store, so
        /// the initializer only matters before that read.
        /// </summary>
        private bool autoCaptureEnabled = true;

        /// <summary>Auto-capture toggle, persisted in the application settings (default on).</summary>
        public virtual bool AutoCaptureEnabled
        {
            get => autoCaptureEnabled;
            set
            {
                // Skipping unchanged values avoids writing the same setting back on every binding
                // refresh.
                if (autoCaptureEnabled == value)
                {
                    return;
                }
                autoCaptureEnabled = value;
                // With no settings service the new value lives only for this view model's
                // lifetime.
                applicationSettingsService?.SetValue(ApplicationSettingKey.StrategyComparisonAutoCapture, value);
            }
        }

        public virtual bool IsPickerVisible { get; set; } = true;

        /// <summary>
        /// Replaced as a whole list by InitializeAsync rather than mutated, so the binding sees one
        /// change per load.
        /// </summary>
        public virtual List<StrategyPickerRow> PickerRows { get; set; } = new();

        /// <summary>
        /// Named strategies the operator asked to re-run (Not Current).
        /// The document is closed after a positive confirm.
        /// </summary>
        public List<string> RerunRequest { get; private set; } = new();

        /// <summary>The 2–3 strategies the operator picked (comparison order preserved).</summary>
        public List<string> SelectedStrategyNames { get; private set; } = new();

        #region Results

        public virtual List<StrategyComparisonTreeNode> TreeNodes { get; set; } = new();

        /// <summary>
        /// All snapshot ids the open comparison was built from — used to
        /// re-run the pivot when the operator toggles Combine Stores.
        /// </summary>
        private List<int> comparisonSnapshotIds = new();

        public virtual string TreeCaption { get; set; } = "Store / Department / Class";

        public virtual StrategyComparisonRow GrandTotal { get; set; }

        public virtual bool HasThird { get; set; }

        public virtual bool HasSensitivity { get; set; }

        public virtual string BaselineName { get; set; } = string.Empty;

        public virtual string CandidateName { get; set; } = string.Empty;

        public virtual string CandidateCName { get; set; } = string.Empty;

        public virtual string Status { get; set; } = string.Empty;

        public virtual bool IsBusy { get; set; }

        public virtual bool IsResultsVisible { get; set; }

        #endregion

        /// <summary>
        /// Only the comparison service is dereferenced without a null check; every other dependency
        /// is optional and each use of it is guarded.
        /// </summary>
        public StrategyComparisonViewModel(
            IStrategyComparisonService strategyComparisonService,
            IStrategyFreshnessService strategyFreshnessService = null,
            IPricingStrategyService pricingStrategyService = null,
            ApplicationSettingsService applicationSettingsService = null,
            ISensitivityScoreService sensitivityScoreService = null,
            ILogger<StrategyComparisonViewModel> logger = null)
        {
            this.strategyComparisonService = strategyComparisonService;
            this.strategyFreshnessService = strategyFreshnessService;
            this.pricingStrategyService = pricingStrategyService;
            this.applicationSettingsService = applicationSettingsService;
            this.sensitivityScoreService = sensitivityScoreService;
            this.logger = logger;

            // Default on until toggled.
            autoCaptureEnabled = applicationSettingsService?.GetValue<bool>(
                ApplicationSettingKey.StrategyComparisonAutoCapture, true) ?? true;
        }

        #region IDocumentContent

        public IDocumentOwner DocumentOwner { get; set; }

        public object Title => "Compare Strategies";

        #endregion

        #region Picker

        /// <summary>
        /// Loads the selectable strategies, each marked by its current status
        /// at read time against its latest captured result.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                // Setting IsBusy also makes CanCompare false while rows load.
                IsBusy = true;
                var snapshots = await strategyComparisonService.ListSnapshotsAsync();

                // Without a pricing service the list is empty and the picker shows no rows.
                var strategies = pricingStrategyService?.AvailableStrategies?.ToList()
                                 ?? new List<string>();

                var rows = new List<StrategyPickerRow>();
                foreach (var name in strategies)
                {
                    // Latest capture for this strategy, matched case-insensitively and chosen by
                    // the newest CapturedUtc.
                    var latest = snapshots
                        .Where(s => string.Equals(s.StrategyName, name, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(s => s.CapturedUtc)
                        .FirstOrDefault();

                    // Rows start Not Current and only a successful freshness check flips them, so
                    // a strategy with no snapshot or no freshness service can never be compared
                    // without a rerun.
                    var isCurrent = false;
                    var reason = "This strategy has never been run (no captured result).";

                    if (latest != null && strategyFreshnessService != null)
                    {
                        // Stamps are fetched one strategy at a time, awaited in sequence.
                        var liveStamp = await strategyFreshnessService.GetCurrentStampAsync(name);
                        isCurrent = StrategyFreshnessStamp.IsCurrent(latest.DataVersion, liveStamp);
                        reason = isCurrent
                            ? "Result reflects the current strategy and data."
                            : "The strategy was modified, or vendor/POS data changed, since its last run.";
                    }

                    // SnapshotId is null when nothing was ever captured; Compare relies on such
                    // rows never being current.
                    rows.Add(new StrategyPickerRow
                    {
                        StrategyName = name,
                        SnapshotId = latest?.SnapshotId,
                        LastExecutedLocal = latest?.CapturedUtc.ToLocalTime(),
                        IsCurrent = isCurrent,
                        StatusReason = reason,
                        IsEnabled = true,
                        SelectionChanged = OnPickerSelectionChanged
                    });
                }

                PickerRows = rows;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private List<StrategyPickerRow> SelectedRows =>
            PickerRows.Where(r => r.IsSelected).ToList();

        /// <summary>
        /// Once three rows are selected, every unselected row is disabled while selected rows stay
        /// enabled so they can be cleared; dropping back to two re-enables all rows.
        /// </summary>
        private void OnPickerSelectionChanged()
        {
            var atMax = SelectedRows.Count >= 3;
            foreach (var row in PickerRows)
            {
                row.IsEnabled = row.IsSelected || !atMax;
            }

            // Compare's availability depends on the selection count, so the command must be
            // re-queried after each change.
            this.RaiseCanExecuteChanged(x => x.Compare());
        }

        public bool CanCompare() => !IsBusy && SelectedRows.Count is >= 2 and <= 3;

        public async Task Compare()
        {
            var selected = SelectedRows;
            // Repeats CanCompare's range check because the method can run without going through
            // the command.
            if (selected.Count is < 2 or > 3)
            {
                return;
            }

            var notCurrent = selected.Where(r => !r.IsCurrent).ToList();
            if (notCurrent.Count == 0)
            {
                // The forced Value holds because IsCurrent is only set true when a latest snapshot
                // exists.
                await BuildResultsAsync(selected.Select(r => r.SnapshotId!.Value).ToList());
                return;
            }

            // Stored before the prompt so the caller can compare all picked strategies, current
            // ones included, once reruns finish.
            SelectedStrategyNames = selected.Select(r => r.StrategyName).ToList();

            // The active strategy, when it needs a rerun, is rerun last.
            var activeName = pricingStrategyService?.ActiveStrategyName;
            // OrderBy is stable, so non-active strategies keep their selection order and the
            // active one moves to the end; for stale [Active, B] the order becomes [B, Active].
            var rerunOrder = notCurrent
                .OrderBy(r => string.Equals(r.StrategyName, activeName, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .Select(r => r.StrategyName)
                .ToList();

            // rerunOrder is never empty here, and the active strategy sorts last whenever it is
            // stale, so this is true only when the active strategy is set and not among the
            // reruns.
            var restoresActive = !string.IsNullOrEmpty(activeName)
                && !string.Equals(rerunOrder[rerunOrder.Count - 1], activeName, StringComparison.OrdinalIgnoreCase);

            var detail = string.Join("\n",
                notCurrent.Select(r => "  • " + r.StrategyName + " — " + r.StatusReason));

            var restoreNote = restoresActive
                ? "\n\nAfterwards, your active strategy (" + activeName + ") is restored — you'll choose whether to reapply it (a full run) or clear Future Prices instead."
                : string.Empty;

            // Anything but OK counts as a refusal and clears the stored selection so a stale list
            // is not reused.
            if (MessageBoxService.ShowMessage(
                    $"These strategies are Not Current and must be rerun before comparing:\n\n{detail}\n\n" +
                    $"Rerun them now? Each runs automatically with progress shown, then the comparison opens.{restoreNote}",
                    "Strategies Not Current",
                    MessageButton.OKCancel) != MessageResult.OK)
            {
                SelectedStrategyNames = new List<string>();
                return;
            }

            // Nothing is rerun here; the ordered names are left in RerunRequest for whoever
            // handles the document's close.
            RerunRequest = rerunOrder;
            DocumentOwner?.Close(this, true);
        }

        /// <summary>
        /// Opened right after a rerun: resolves each named strategy's freshly
        /// captured snapshot, builds the comparison, then switches the
        /// document to the results view.
        /// </summary>
        public async Task InitializeResultsForStrategiesAsync(List<string> strategyNames)
        {
            // Ids are collected in the order of strategyNames, which fixes which result becomes
            // the baseline and which the candidates.
            var snapshots = await strategyComparisonService.ListSnapshotsAsync();
            var ids = new List<int>();

            foreach (var name in strategyNames)
            {
                var snapshot = snapshots
                    .Where(s => string.Equals(s.StrategyName, name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.CapturedUtc)
                    .FirstOrDefault();

                // One missing snapshot aborts the whole comparison; no partial result is built and
                // the picker stays visible.
                if (snapshot == null)
                {
                    Status = $"No captured result found for \"{name}\" — run it once and try again.";
                    logger?.LogWarning("Strategy comparison: no snapshot for strategy {Strategy}.", name);
                    return;
                }

                ids.Add(snapshot.SnapshotId);
            }

            await BuildResultsAsync(ids);
        }

        private async Task BuildResultsAsync(List<int> snapshotIds)
        {
            IsBusy = true;
            Status = "Building comparison…";

            try
            {
                // Saved before the build so a later Combine Stores toggle reuses the same ids,
                // even when this build fails.
                comparisonSnapshotIds = snapshotIds;

                // Always requested at Overall grain; CombineStores alone decides whether stores
                // are merged.
                var result = await strategyComparisonService.BuildComparisonAsync(
                    snapshotIds, StrategyComparisonGrain.Overall, CombineStores);

                // Sensitivity column: only when the sensitivity scores are available.
                if (sensitivityScoreService?.IsAvailable == true)
                {
                    await sensitivityScoreService.AttachToTreeAsync(result.Tree, CombineStores);
                }

                // Set from availability, matching the attach condition above, so the column shows
                // only when scores were attached.
                HasSensitivity = sensitivityScoreService?.IsAvailable == true;

                TreeCaption = CombineStores ? "Department / Class (all stores)" : "Store / Department / Class";
                TreeNodes = result.Tree;
                GrandTotal = result.GrandTotal;
                // A null third label means a two-way comparison.
                HasThird = result.CandidateCLabel != null;
                BaselineName = result.BaselineLabel;
                CandidateName = result.CandidateLabel;
                CandidateCName = result.CandidateCLabel ?? string.Empty;
                Status = result.BaselineLabel + "  vs  " + result.CandidateLabel
                         + (HasThird ? "  vs  " + result.CandidateCLabel : string.Empty)
                         + " — expand a store for departments, a department for classes.";

                // Views switch only on success; a failure leaves the current view as it was, with
                // the error in Status.
                IsPickerVisible = false;
                IsResultsVisible = true;
            }
            catch (Exception ex)
            {
                Status = "Comparison failed: " + ex.Message;
                logger?.LogError(ex, "Strategy comparison build failed.");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Store → Department → Class (false; full breakdown)
        /// vs Department → Class across all stores (true).
        /// </summary>
        public virtual bool CombineStores { get; set; }

        /// <summary>
        /// The DevExpress POCO convention calls this after CombineStores changes; it only rebuilds
        /// when results are shown, ids exist and no build is running, so a toggle during a build is
        /// not applied to the tree.
        /// </summary>
        protected async void OnCombineStoresChanged()
        {
            if (IsResultsVisible && comparisonSnapshotIds.Count >= 2 && !IsBusy)
            {
                await BuildResultsAsync(comparisonSnapshotIds);
            }
        }

        /// <summary>Return to the picker to choose a different comparison.</summary>
        public async Task BackToPicker()
        {
            // Reloading the picker recomputes freshness and discards earlier selections; the kept
            // snapshot ids stay but cannot trigger rebuilds while results are hidden.
            IsResultsVisible = false;
            IsPickerVisible = true;
            await InitializeAsync();
        }

        /// <summary>
        /// Export is allowed only after a comparison has produced tree nodes.
        /// </summary>
        public bool CanExportToExcel() => TreeNodes.Count > 0;

        public void ExportToExcel()
        {
            SaveFileDialogService.DefaultExt = "xlsx";
            SaveFileDialogService.Filter = "Excel|*.xlsx";
            SaveFileDialogService.DefaultFileName = "StrategyComparison.xlsx";

            if (SaveFileDialogService.ShowDialog())
            {
                var filePath = SaveFileDialogService.GetFullFileName();
                // The export service exports the bound view's contents, not data passed from this
                // view model.
                ExportService.ExportTo(ExportType.XLSX, filePath);
                var result = MessageBoxService.ShowMessage("Would you like to open the file?",
                    "Export finished", MessageButton.YesNoCancel);
                // No and Cancel both leave the exported file unopened.
                if (result == MessageResult.Yes)
                {
                    // UseShellExecute opens the file with its associated application rather than
                    // trying to run it.
                    Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                }
            }
        }

        /// <summary>
        /// These return null here; the POCO-generated subclass overrides them to supply the
        /// services registered on the view.
        /// </summary>
        protected virtual ISaveFileDialogService SaveFileDialogService => null;
        protected virtual IExportService ExportService => null;
        protected virtual IMessageBoxService MessageBoxService => null;

        #endregion

        /// <summary>
        /// Closing is never cancelled.
        /// </summary>
        public void OnClose(CancelEventArgs e) { }

        public void OnDestroy() { }
    }
}
