/*
 * Tracks whether the configured store is closed according to the LorraBex organisation store list,
 * exposing the result as Finding plus derived flags and a tooltip. RecheckAsync fetches the stores
 * for the configured number, lets ClosedStorePolicy decide, logs the outcome and raises
 * StateChanged so listeners can refresh. ShowDialogAsync uses the current Finding to preview a
 * store-number migration, asks the user to confirm, runs the real migration and then calls
 * RecheckAsync again. Only RecheckAsync assigns Finding, so the dialog acts on whatever the last
 * completed check found.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// Keeps the store-closure finding (<see cref="ClosedStorePolicy"/>) fresh and turns it into
    /// behaviour: an indicator with a tooltip and a move to the replacement store.
    /// </summary>
    public sealed class StoreIdentityHealthService : IStoreIdentityHealthService
    {
        private readonly IApiClientService _apiClientService;
        private readonly IApplicationSettingsService _applicationSettingsService;
        private readonly IStoreNumberMigrationService _migrationService;
        private readonly ILogger<StoreIdentityHealthService> _logger;

        public StoreIdentityHealthService(
            IApiClientService apiClientService,
            IApplicationSettingsService applicationSettingsService,
            IStoreNumberMigrationService migrationService,
            ILogger<StoreIdentityHealthService> logger)
        {
            _apiClientService = apiClientService;
            _applicationSettingsService = applicationSettingsService;
            _migrationService = migrationService;
            _logger = logger;
        }

        /// <summary>
        /// Null before the first completed check and whenever the last check found the store open.
        /// </summary>
        public ClosedStoreFinding? Finding { get; private set; }

        public bool IsConfiguredStoreClosed => Finding != null;

        /// <summary>
        /// Comparing with true maps a null Finding to false.
        /// </summary>
        public bool CanMoveToReplacement => Finding?.HasUnambiguousReplacement == true;

        public string Tooltip
        {
            get
            {
                // A missing replacement, which also covers a null Finding, yields empty text, so a
                // closed store with no known replacement shows no tooltip.
                if (Finding?.Replacement == null)
                    return string.Empty;

                var closed = Finding.ClosedStore.StoreNumber ?? "?";
                // The closed number falls back to "?" so the tooltip still reads when LorraBex
                // sends no number.
                return $"Store {closed} is closed in LorraBex — your live store is {Finding.Replacement.StoreNumber} ({Finding.Replacement.Name}).\nClick to move this installation to it.";
            }
        }

        public event EventHandler? StateChanged;

        public async Task RecheckAsync()
        {
            try
            {
                var configured = _applicationSettingsService.StoreNumber;
                // A blank store number returns early: Finding keeps its old value and StateChanged
                // is not raised.
                if (string.IsNullOrWhiteSpace(configured))
                    return;

                // 0 is passed as the vendor id when no vendor is configured.
                var vendorId = _applicationSettingsService.LorraBexVendor?.VendorId ?? 0;

                var stores = await _apiClientService.GetOrganizationStoresAsync(configured, vendorId, true);

                var previous = Finding;
                Finding = ClosedStorePolicy.Evaluate(configured, stores);

                // The warning fires only on the change from open to closed, so repeated checks of
                // a closed store do not log it again, while the open case logs on every check.
                if (Finding != null && previous == null)
                {
                    _logger.LogWarning(
                        "Configured store {Store} is CLOSED in LorraBex. Replacement: {Replacement}. " +
                        "Pricing and catalog data for this installation may be wrong until it is moved.",
                        configured, Finding.Replacement == null ? "none that can be determined automatically (not shown to the user; support must set the store number)" : Finding.Replacement.StoreNumber);
                }
                else if (Finding == null)
                {
                    _logger.LogInformation(
                        "Closed-store check: store {Store} is open ({Count} store(s) returned for this organisation).",
                        configured, stores.Count);
                }

                // Raised after every completed evaluation, even when Finding did not change; a
                // failure before this point skips it and leaves Finding as it was.
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The check is advisory only — failures are logged and swallowed.
                _logger.LogWarning(ex, "Closed-store check could not complete");
            }
        }

        public async Task<bool> ShowDialogAsync()
        {
            // Finding is read once into a local so the whole dialog works from one snapshot, even
            // if a recheck replaces it in the meantime.
            var finding = Finding;
            var replacement = finding?.Replacement;
            if (replacement == null)
                return false;

            // finding is non-null here because the non-null replacement came from it; missing
            // store numbers fall back to "?".
            var closedStore = finding!.ClosedStore.StoreNumber ?? "?";
            var replacementStore = replacement.StoreNumber ?? "?";
            var replacementName = replacement.Name ?? string.Empty;

            // Dry run first so the dialog can say exactly what will change.
            var preview = await _migrationService.MigrateAsync(closedStore, replacementStore, dryRun: true);

            var message = new StringBuilder();
            message.AppendLine($"LorraBex has store {closedStore} marked as closed. Your live store is {replacementStore}" +
                               (replacementName.Length > 0 ? $" — {replacementName}" : string.Empty) + ".");
            message.AppendLine();
            message.AppendLine("This installation is still set up for the closed store, so pricing and catalog");
            message.AppendLine("data may be wrong until it is moved.");
            message.AppendLine();

            // HasWork decides between listing the affected items and saying that only the setting
            // would change.
            if (preview.HasWork)
            {
                message.AppendLine($"Moving it would update {preview.TotalRows} item(s):");
                // Items with the most rows are listed first.
                foreach (var target in preview.Affected.OrderByDescending(t => t.Rows))
                    message.AppendLine($"   • {target.Name}: {target.Rows}");
                message.AppendLine();
            }
            else
            {
                message.AppendLine("Nothing in this database still refers to the closed number, so only the");
                message.AppendLine("store number setting itself would change.");
                message.AppendLine();
            }

            if (preview.HasFailures)
            {
                message.AppendLine("Some items could not be checked and may not move:");
                foreach (var target in preview.Failures)
                    message.AppendLine($"   • {target.Name}");
                message.AppendLine();
            }

            message.AppendLine($"Move this installation to store {replacementStore} now?");

            var answer = System.Windows.MessageBox.Show(
                message.ToString(),
                "Store Is Closed",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            // Choosing No or closing the box returns false before the non-dry-run migration is
            // started.
            if (answer != System.Windows.MessageBoxResult.Yes)
                return false;

            // Uses the same store pair as the preview, now with dryRun false, and its TotalRows is
            // what the next box reports; nothing in this method catches exceptions, so a failing
            // migration call propagates to the caller.
            var report = await _migrationService.MigrateAsync(closedStore, replacementStore, dryRun: false);

            System.Windows.MessageBox.Show(
                $"This installation now uses store {replacementStore}. {report.TotalRows} item(s) were updated.\n\n" +
                "Please close and reopen AlveTro so everything reloads under the new store number.",
                "Store Number Updated",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            // Rechecking refreshes Finding and raises StateChanged so bound indicators update;
            // true is still returned if the recheck fails, because RecheckAsync catches its own
            // errors.
            await RecheckAsync();
            return true;
        }
    }
}
