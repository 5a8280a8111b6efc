/*
 * Backs an editable grid that maps vendor store numbers to POS store numbers and to a per-store
 * RSC, all stored as GlobalFileConfig rows. The constructor builds the grid from the zone pricing
 * service's matchups. It deletes repeated pairs from the database, fills blank POS numbers from
 * zone data for SYBEFEN vendors and applies any stored STORERSC value. DeleteRow removes one
 * store's settings from storage at once. SaveAsync compares the whole grid with the stored
 * STOREMATCHUP and STORERSC rows: it writes one row per grid entry, deletes keys no longer in the
 * grid, then closes the document.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Dapper.FastCrud.Configuration.StatementOptions;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;

namespace AlveTro.ViewModels
{
  internal record LegacyMySqlStoreRow(
  char EpicorStoreNumber,
  int UnicodeNumber,
  string? VendorStoreNumber,
  string? StoreName,
  string? RSCCode,
  int? ZoneNumberAssigned,
  int? ZoneNumberOverride,
  int StoreGroupID,
  bool Excluded,
  int? LastCheckSkuCount,
  DateTime? LastCheckSkuDate,
  DateTime CreateDate,
  DateTime LastUpdate,
  DateTime? DeleteDate);

    [POCOViewModel]
    public class StoreNumberMatchUpViewModel : ViewModelBase, IDocumentContent
    {
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly DatabaseService databaseService;
        private readonly ApplicationSettingsService applicationSettingsService;

        /// <summary>
        /// All loading happens here, so the grid rows and HasMultipleRSCs are ready before the view
        /// binds. Building the view model can also write to the database, because duplicate
        /// matchups are deleted during the load.
        /// </summary>
        public StoreNumberMatchUpViewModel(
            ILogger<StoreNumberMatchUpViewModel> logger,
            IGlobalFileConfigService globalFileConfigService,
            DatabaseService databaseService,
            IZonePricingService zonePricingService,
            ApplicationSettingsService applicationSettingsService,
            ILorraBexKnownListService knownListService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.globalFileConfigService = globalFileConfigService;
            this.databaseService = databaseService;
            // Source RSCs: scoped to the configured primary vendor;
            // this dropdown is a vendor-specific subset.
            RSCs = knownListService.RSCs
                .Where(x => x.VendorID == applicationSettingsService.PrimaryVendorId)
                .OrderBy(x => x.DisplayName)
                .ToList();
            // The async zone query runs on the thread pool and the constructor blocks until it
            // returns, so the zone list is complete before the matchup loop needs it.
            var zones = Task.Run(async () => await zonePricingService.GetSybefen_StoreDepartmentZonesAsync()).GetAwaiter().GetResult();

            var availableList = new List<POSStoreVendorStoreMapping>();

            // Each matchup carries the vendor store number in Key and the POS store number in
            // Value, as the mapping built below shows.
            foreach (var item in zonePricingService.GetStoreMatchUps())
            {
                // If the same vendor/POS pair is already in the list, the matchup counts as a
                // duplicate and is deleted from the database instead of being shown twice. Both
                // fields are compared with ordinal, case-sensitive equality.
                if (availableList.FirstOrDefault(x => x.POSStoreNumber == item.Value && x.VendorStoreNumber == item.Key) == null)
                {
                    // Only SYBEFEN primary vendors get a blank POS number pre-filled from zone data;
                    // for other vendor types a blank value stays blank and blocks CanSave until
                    // the user types one.
                    if (string.IsNullOrEmpty(item.Value) && applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SYBEFEN)
                    {
                        // The lookup takes the first zone row whose SybefenStoreNumber equals the
                        // vendor store number. Its MMStoreNumber is used only when it is
                        // non-empty; otherwise the POS number stays blank.
                        var value = zones.Where(x => x.SybefenStoreNumber == item.Key).FirstOrDefault();
                        if (value is not null && !string.IsNullOrEmpty(value.MMStoreNumber))
                        {
                            item.Value = value.MMStoreNumber;
                        }
                    }

                    var itemToAdd = new POSStoreVendorStoreMapping
                    {
                        POSStoreNumber = item.Value,
                        VendorStoreNumber = item.Key,
                        RSC = applicationSettingsService.RSC
                    };
                    // Each store's RSC starts as the application's RSC. A STORERSC setting keyed
                    // by the vendor store number replaces it.
                    string str1 = globalFileConfigService.GetValue<string>(
                        "SETTINGS",
                        "STORERSC",
                        item.Key,
                        defaultValue: itemToAdd.RSC);
                    // The stored value is copied only when it differs ignoring case. For example,
                    // with a default of "NE" and a stored "ne", the row keeps "NE".
                    if (!str1.Equals(itemToAdd.RSC, StringComparison.OrdinalIgnoreCase)) itemToAdd.RSC = str1;
                    availableList.Add(itemToAdd);
                }
                else
                {
                    // DELETE THE ROW SINCE THIS IS ALREADY CONTAINED WITHIN THE AVAILABLE LIST
                    databaseService.Delete(item);
                }
            }

            // The flag is set only when at least two RSCs differ ignoring case. An empty grid
            // gives a count of 0, so the flag is false.
            HasMultipleRSCs = availableList.Select(x => x.RSC).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            this.POSStoreVendorStoreMappings = new ObservableCollection<POSStoreVendorStoreMapping>(availableList);
        }

        public virtual bool HasMultipleRSCs { get; set; }

        public virtual ObservableCollection<POSStoreVendorStoreMapping> POSStoreVendorStoreMappings { get; set; }

        public virtual POSStoreVendorStoreMapping POSStoreVendorStoreMappingsSelected { get; set; }
        public virtual List<RSCDTO> RSCs { get; set; }

        public bool CanDeleteRow() => POSStoreVendorStoreMappingsSelected != null;
        /// <summary>
        /// Returns false as soon as any row has an empty POS or vendor store number. An empty grid
        /// returns true, so saving an emptied grid deletes every stored matchup.
        /// </summary>
        public bool CanSave()
        {
            foreach (var item in POSStoreVendorStoreMappings)
            {
                if (string.IsNullOrEmpty(item.POSStoreNumber) || string.IsNullOrEmpty(item.VendorStoreNumber))
                {
                    return false;
                }
            }

            return true;
        }

        public void DeleteRow()
        {
            if (POSStoreVendorStoreMappingsSelected is not null)
            {
                // The delete runs against storage at once, not at save time, so cancelling
                // afterwards does not bring the matchup back. The zone override delete below uses
                // the SQL Server LIKE pattern "<store>[_]%". The brackets make the underscore
                // literal, so for store 12 it matches keys starting with "12_" but not "123_".
                this.globalFileConfigService.DeleteKey("SETTINGS", "STOREMATCHUP", POSStoreVendorStoreMappingsSelected.VendorStoreNumber);
                // Remove any zone overrides targeting the deleted store across all items.
                this.databaseService.Execute(
                    "DELETE FROM GlobalFileConfig WHERE Section = 'ZONES' AND Name = 'ZONE_OVERRIDE' AND [Key] LIKE @Pattern",
                    new { Pattern = $"{POSStoreVendorStoreMappingsSelected.VendorStoreNumber}[_]%" });
                POSStoreVendorStoreMappings.Remove(POSStoreVendorStoreMappingsSelected);
            }
        }

        public void InitNewRow(INewItemRowPropertyProvider args)
        {
            // New grid rows start with empty strings, so CanSave stays false until the user fills
            // in both store numbers.
            args.SetPropertyValue(nameof(POSStoreVendorStoreMapping.POSStoreNumber), string.Empty);
            args.SetPropertyValue(nameof(POSStoreVendorStoreMapping.VendorStoreNumber), string.Empty);
        }

        public void OnClose(CancelEventArgs e) { }

        public void OnDestroy() { }

        public object Title => $"Vendor/POS Store Number Matchup";

        public IDocumentOwner DocumentOwner { get; set; }

        public async Task CancelAsync()
        {
            await Task.Delay(0);
            // The document closes without writing anything, so edits made in the grid are
            // discarded. Rows already removed through DeleteRow stay deleted.
            DocumentOwner.Close(this, true);
        }

        /// <summary>
        /// Nothing in this method is awaited, so all reads and writes run synchronously before the
        /// document closes.
        /// </summary>
        public async Task SaveAsync()
        {
            // Load every persisted "STOREMATCHUP" setting.
            // This is enough to identify (and remove) deletions where the grid was emptied or
            // a row was removed.
            var matchupRows = databaseService
                .Find<GlobalFileConfig>(x => x.Where($"Section = 'SETTINGS' AND Name = 'STOREMATCHUP' "))
                .ToList();
            // This list starts with every stored vendor store key. Any key still left after the
            // grid loop no longer has a row and is deleted.
            var matchupStoreNumbers = matchupRows.Select(x => x.Key).ToList();

            foreach (var match in POSStoreVendorStoreMappings)
            {
                // The vendor store is still in the grid, so drop it from the deletion candidates.
                if (matchupStoreNumbers.Contains(match.VendorStoreNumber)) matchupStoreNumbers.Remove(match.VendorStoreNumber);

                // The stored row is found by ordinal, case-sensitive key equality. A vendor store
                // number that differs only in case gets a new inserted row.
                var gfcMatch = matchupRows.Where(x => x.Key == match.VendorStoreNumber).FirstOrDefault();
                if (gfcMatch is null)
                {
                    gfcMatch = new GlobalFileConfig
                    {
                        Section = "SETTINGS",
                        Name = "STOREMATCHUP",
                        Key = match.VendorStoreNumber,
                        Value = match.POSStoreNumber,
                    };
                    databaseService.Insert(gfcMatch);
                }
                else
                {
                    gfcMatch.Value = match.POSStoreNumber;
                    databaseService.Update(gfcMatch);
                }
            }

            // These vendor store numbers are no longer in the grid — delete stale GlobalFileConfig rows.
            foreach (string vendorStoreNumber in matchupStoreNumbers)
            {
                // This runs after the grid loop, so only keys that no grid row claimed are
                // removed.
                globalFileConfigService.DeleteKey("SETTINGS", "STOREMATCHUP", vendorStoreNumber);
            }

            // ---------- RSC overrides (parallel group, separate Section/Name) ----------
            var rscRows = databaseService
                .Find<GlobalFileConfig>(x => x.Where($"Section = 'SETTINGS' AND Name = 'STORERSC' "))
                .ToList();
            // This is the same candidate-list approach as the matchup pass, but applied to the
            // separate STORERSC rows.
            var rscStoreNumbers = rscRows.Select(x => x.Key).ToList();

            foreach (var match in POSStoreVendorStoreMappings)
            {
                // Always persist the per-store RSC. When the row is unset
                // (no RSCs available or the user hasn't picked one), fall back
                // to the primary vendor's RSC.
                if (string.IsNullOrEmpty(match.RSC))
                {
                    // The fallback is written back onto the grid row, so an empty RSC is saved as
                    // the application's RSC.
                    match.RSC = applicationSettingsService.RSC;
                }

                // Drop from candidate-for-deletion only when an override row already exists for this store.
                if (rscStoreNumbers.Contains(match.VendorStoreNumber)) rscStoreNumbers.Remove(match.VendorStoreNumber);

                var existing = rscRows.Where(x => x.Key == match.VendorStoreNumber).FirstOrDefault();
                if (existing is null)
                {
                    // New RSC values go through the config service, while existing rows are
                    // updated directly on the entity loaded above.
                    globalFileConfigService.SetValue("SETTINGS", "STORERSC", match.VendorStoreNumber, match.RSC);
                }
                else
                {
                    existing.Value = match.RSC;
                    databaseService.Update(existing);
                }
            }

            // Stale overrides for stores no longer in the grid — drop the override.
            foreach (string vendorStoreNumber in rscStoreNumbers)
            {
                globalFileConfigService.DeleteKey("SETTINGS", "STORERSC", vendorStoreNumber);
            }

            // The document closes only after both the matchup pass and the RSC pass have finished.
            DocumentOwner.Close(this, true);
        }
    }
}
