using System.Windows;
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Sync;
using AlveTro.Extensions;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, AlveTro.Services.IWhatsNewUi
{
    /// <summary>
    /// Captures a strategy-comparison snapshot after a strategy completes, folds the
    /// sitting-margin figures into the run summary and prunes the strategy's older
    /// snapshots.
    /// Non‑fatal: returns <c>0</c> on any failure so the run's headline outcome
    /// stands.
    /// </summary>
    private async Task<int> TryCaptureSnapshotAsync(string strategyName, StrategyExecutionSummaryData? summary)
    {
        try
        {
            var cmp = AlveTro.Extensions.DI.Get<AlveTro.Services.IStrategyComparisonService>();
            var query = AlveTro.Extensions.DI.Get<AlveTro.Services.ISittingMarginQueryService>();
            // A missing service is treated like any other failure: it returns 0 and the run's
            // outcome is unaffected.
            if (cmp == null || query == null) return 0;

            // An empty filter dictionary is passed, so the query runs with no filter restrictions.
            // The call cannot be cancelled.
            var rows = await query.GetRowsAsync(
                new Dictionary<string, List<string>>(),
                System.Threading.CancellationToken.None);
            // An empty result leaves the summary's profit metrics untouched rather than folding in
            // figures computed from zero rows. The rows are still passed to the capture below
            // either way.
            if (rows.Count > 0)
                ApplyProfitMetricsToSummary(SittingMarginMath.ComputeSittingMargin(rows));

            // Stamp at snapshot capture. Null when the stamp cannot be
            // computed: the snapshot is then treated as Not Current.
            string? stampAtCapture = null;
            // The stamp has its own try so that a stamp failure only downgrades the snapshot to
            // Not Current. Without it, the outer catch would drop the whole capture.
            try
            {
                var freshness = AlveTro.Extensions.DI.Get<AlveTro.Services.IStrategyFreshnessService>();
                if (freshness != null)
                    stampAtCapture = await freshness.GetCurrentStampAsync(strategyName);
            }
            catch (Exception eStamp)
            {
                logger.LogWarning(eStamp,
                    "Strategy freshness stamp unavailable; snapshot will be treated as Not Current.");
            }

            // Changes Recorded = the summary's priced SKU count when known,
            // else the sum of the steps' changed counts.
            var totalChanges = summary?.PricedSkuCount is int cw && cw >= 0
                ? cw
                : summary?.Steps.Sum(s => s.RecordWithFPChangeFromCP) ?? 0;

            // Snapshot label: strategy name — date/time (N changes).
            var label = $"{strategyName} — {DateTime.Now:g} ({totalChanges:N0} changes)";

            var newSnapshotId = await cmp.CaptureSnapshotAsync(label, strategyName, stampAtCapture, rows);
            // A non-positive id means nothing was stored. Returning here leaves the older
            // snapshots in place, so a failed capture never empties this strategy's history.
            if (newSnapshotId <= 0) return 0;

            // Cleanup: drop this strategy's older snapshots, keeping the one
            // just captured.
            var snaps = await cmp.ListSnapshotsAsync();
            // Snapshots of other strategies are left alone, and the new snapshot is skipped by id,
            // so a strategy keeps exactly its latest capture. This runs only after a successful
            // capture: if the capture returned no id, the older snapshots survive.
            foreach (var oldSnap in snaps.Where(s => s.SnapshotId != newSnapshotId && s.StrategyName == strategyName))
                await cmp.DeleteSnapshotAsync(oldSnap.SnapshotId);
            return newSnapshotId;
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Strategy-comparison snapshot capture failed (non-fatal)");
            return 0;
        }
    }

    /// <summary>
    /// Adds the columns a strategy's step rules read that are missing from
    /// the current column view, so the strategy loads and its rules render.
    /// Returns <c>true</c> when the column view was modified.
    /// </summary>
    private async Task<bool> EnsureStrategyValidAgainstCurrentColumnViewAsync(string strategyName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(strategyName)) return false;

            var usage = await CollectStrategyColumnUsageAsync(strategyName).ConfigureAwait(true);
            var inView = FieldsInColumnView();
            // The required-column check counts a field as present if it is either a grid column or
            // a selection box. The grid-only set is also passed separately for checks that need
            // it.
            var currentFields = inView.Union(FieldsInSelectionBoxView()).ToHashSet();

            var usesPackCountUnitCost =
                applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType
                    == PointOfSaleSystemTypeEnum.WalmartStore;

            var complementMMVendor = applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.AlveTro;
            var complementAttached = applicationSettingsService != null
                && PriceLevelModelExtensions.UsesObriToLevels(applicationSettingsService);

            // An empty result means nothing is missing, so the method returns false and leaves the
            // view, its selection boxes and its price levels untouched.
            var required = StrategyColumnRequirementPolicy.RequiredColumns(usage.Levels, usage.CostBases, currentFields,
                inView,
                usesPackCountUnitCost,
                complementMMVendor,
                complementAttached);
            if (required.Count == 0) return false;

            logger.LogInformation(
                "Strategy '{Strategy}' references {Count} column(s) missing from column view '{View}': {Fields}. Adding them so its rules load and save correctly.",
                strategyName, required.Count, viewManagerViewModel.CurrentColumnView?.ViewName,
                string.Join(", ", required));

            // The reloads below run in this order because the selection boxes and future price set
            // levels are rebuilt from the column view once it has changed. ConfigureAwait(true)
            // keeps these steps on the UI thread.
            AddColumnsToCurrentView(required.ToList());

            await LoadColumnUsingViewManagerAsync().ConfigureAwait(true);
            await BuildSelectionBoxesAsync().ConfigureAwait(true);
            RefreshFuturePriceSetToLevels();
            NotifyStrategyColumnsAdded(required, strategyName);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure reports the view as unmodified. Callers therefore cannot tell "nothing
            // missing" apart from "reconcile failed".
            logger.LogError(ex, "Could not reconcile the column view against strategy '{Strategy}'", strategyName);
            return false;
        }
    }

    /// <summary>
    /// Evaluates the vendor sync guard for the primary vendor's tables (the headless runner asks too).
    /// </summary>
    internal Task<VendorSyncGuard.Decision> EvaluateVendorSyncGuardAsync() => evaluateVendorSyncGuardAsync();

    /// <summary>
    /// Evaluates the vendor sync guard for the primary vendor's tables.
    /// </summary>
    private async Task<VendorSyncGuard.Decision> evaluateVendorSyncGuardAsync()
    {
        try
        {
            await applicationSettingsService.EnsureInitializedAsync().ConfigureAwait(true);
            var vendor = applicationSettingsService.PrimaryVendorType;
            var vendorPlan = applicationSettingsService.GetVendorCatalogSyncPlan(vendor);
            var tables = VendorSyncTables.ForStore(vendor, vendorPlan);
            // A vendor with no tables has nothing to fingerprint, so the database is never queried
            // for it.
            if (tables.Count == 0)
                return new VendorSyncGuard.Decision(false, $"{vendor} syncs no vendor tables");

            var connectionString = connectionStringProvider.ActiveConnectionString;
            // Without a connection the fingerprint cannot be read. This returns a decision instead
            // of letting the read throw into the catch below.
            if (string.IsNullOrEmpty(connectionString))
                return new VendorSyncGuard.Decision(false, "no active database connection");

            var priorEndDate = applicationSettingsService.GetValue<DateTime>(
                ApplicationSettingKey.VendorSyncLastPackageEndDate, DateTime.MinValue);
            var priorFingerprint = applicationSettingsService.GetValue<string>(
                ApplicationSettingKey.VendorSyncLastFingerprint, string.Empty);
            var freshFingerprint = await VendorSyncFingerprint
                .ReadAsync(connectionString, tables);

            // A stored MinValue is the "never synced" default, so it is passed on as null. The
            // guard then sees no prior package instead of a date in year 1.
            return VendorSyncGuard.Evaluate(
                priorEndDate == DateTime.MinValue ? null : priorEndDate,
                priorFingerprint,
                freshFingerprint,
                VendorSyncTables.StorePublishesWeekdaysOnly(vendor, vendorPlan),
                ResolveVendorPublicationCutoff(vendor),
                DateTime.Now);
        }
        catch (Exception ex)
        {
            // Allow the sync rather than blocking on a transient DB hiccup.
            logger.LogWarning(ex, "Could not evaluate the vendor sync guard; allowing the sync");
            // The first argument is false here, as it is on the early exits above. An evaluation
            // failure therefore yields the same decision as "nothing to guard".
            return new VendorSyncGuard.Decision(false, "the vendor sync guard could not be evaluated");
        }
    }

    /// <summary>
    /// Lists the open issues awaiting verification: with none a notice is
    /// shown, with one its confirm-fix dialog opens directly, with several a
    /// picker opens first.
    /// </summary>
    private async Task OnConfirmIssueFix()
    {
        try
        {
            var storeNumber = applicationSettingsService.StoreNumber;
            var vendorId = applicationSettingsService.PrimaryVendorId;
            var openIssues = await apiClientService.GetOpenIssuesForStoreAsync(storeNumber, vendorId);
            // Issue status is matched by exact, case-sensitive string. A null response or a null
            // issue list is treated the same as no matches.
            var readyForTesting = openIssues?.Issues?
                .Where(i => i.Status == "ReadyForTesting")
                .ToList();
            if (readyForTesting == null || readyForTesting.Count == 0)
            {
                MessageBoxService.Show(
                    "There are no issues awaiting your verification at this time.",
                    "No Issues to Confirm",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (readyForTesting.Count == 1)
            {
                var only = readyForTesting[0];
                ShowConfirmIssueFixDialog(only.IssueId, only.PublicId, only.Title);
                return;
            }

            var picker = DI.Get<AlveTro.ViewModels.SelectIssueToConfirmViewModel>();
            foreach (var issue in readyForTesting)
                picker.Issues.Add(issue);

            DialogService_SelectIssueToConfirmView.ShowDialog(
                dialogCommands: null,
                title: "Select Issue to Verify",
                viewModel: picker);

            // The picker closing without a chosen issue is a cancel, so nothing further opens.
            if (picker.ChosenIssue is { } chosen)
                ShowConfirmIssueFixDialog(chosen.IssueId, chosen.PublicId, chosen.Title);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to confirm issue fix");
            // The exception message is shown to the user as is, after the full exception is
            // logged.
            MessageBoxService.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the confirm-fix dialog for the ReadyForTesting issue with the
    /// given public id, or reports that it is no longer awaiting verification.
    /// </summary>
    private async Task OnConfirmIssueFixByPublicId(string publicId)
    {
        try
        {
            var storeNumber = applicationSettingsService.StoreNumber;
            var vendorId = applicationSettingsService.PrimaryVendorId;
            var openIssues = await apiClientService.GetOpenIssuesForStoreAsync(storeNumber, vendorId);
            var match = openIssues?.Issues?
                .FirstOrDefault(i => i.Status == "ReadyForTesting"
                    && string.Equals(i.PublicId, publicId, StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                MessageBoxService.Show(
                    $"Issue {publicId} is no longer awaiting verification.",
                    "Issue Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ShowConfirmIssueFixDialog(match.IssueId, match.PublicId, match.Title);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to confirm issue fix for {PublicId}", publicId);
            MessageBoxService.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
