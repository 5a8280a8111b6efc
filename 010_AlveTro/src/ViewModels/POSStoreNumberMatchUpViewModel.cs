using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for the POS store number match up document.
/// Grid of POS Store #, Vendor Store # and RSC with Save/Cancel buttons.
/// </summary>
[POCOViewModel]
public class POSStoreNumberMatchUpViewModel : ViewModelBase, IDocumentContent
{
    private readonly DatabaseService databaseService;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly ApplicationSettingsService applicationSettingsService;

    /// <summary>
    /// Whether this is an VelleRex deployment (shows Zone and Override columns)
    /// </summary>
    public virtual bool IsVelleRex { get; set; }

    /// <summary>
    /// Whether this is an Epicor deployment (POS store # entries must be 1 char)
    /// </summary>
    public virtual bool IsEpicor { get; set; }

    /// <summary>
    /// Whether the rows use more than one distinct RSC.
    /// </summary>
    public virtual bool HasMultipleRSCs { get; set; }

    /// <summary>
    /// Validation message shown when the user's entries fail standard checks (e.g., Epicor 1-char).
    /// </summary>
    public virtual string ValidationMessage { get; set; } = string.Empty;

    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);

    protected void OnValidationMessageChanged()
    {
        this.RaisePropertyChanged(x => x.HasValidationMessage);
    }

    private bool TryValidateEpicorEntries()
    {
        if (!IsEpicor)
        {
            ValidationMessage = string.Empty;
            return true;
        }

        foreach (var row in POSStoreVendorStoreMappings)
        {
            if (!PosStoreCharHelper.IsValidUserEntry(row.POSStoreNumber, out var error))
            {
                ValidationMessage = $"Vendor Store # {row.VendorStoreNumber}: {error}";
                return false;
            }
        }

        ValidationMessage = string.Empty;
        return true;
    }

    public POSStoreNumberMatchUpViewModel(
        ILogger<POSStoreNumberMatchUpViewModel> logger,
        DatabaseService databaseService,
        IGlobalFileConfigService globalFileConfigService,
        IZonePricingService zonePricingService,
        ApplicationSettingsService applicationSettingsService,
        ILorraBexKnownListService knownListService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.databaseService = databaseService;
        this.globalFileConfigService = globalFileConfigService;

        IsVelleRex = applicationSettingsService.PrimaryVendorType == VendorTypeEnum.VelleRex;
        IsEpicor = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor;

        // Only RSCs belonging to the primary vendor are offered, sorted by display name for the
        // dropdown.
        RSCs = knownListService.RSCs.Where(x => x.VendorID == applicationSettingsService.PrimaryVendorId)
            .OrderBy(x => x.DisplayName)
            .ToList();

        // Get Sybefen store department zones
        var aceworking = Task.Run(async () => await zonePricingService.GetSybefen_StoreDepartmentZonesAsync()).GetAwaiter().GetResult();

        // Convert match ups to POSStoreVendorStoreMapping DTOs
        var newMappings = new List<POSStoreVendorStoreMapping>();

        foreach (var match in zonePricingService.GetStoreMatchUps())
        {
            // A match up whose POS and vendor store numbers equal those of a row already kept is
            // treated as a duplicate and deleted from the database instead of being shown.
            if (!newMappings.Where(x => x.POSStoreNumber == match.Value && x.VendorStoreNumber == match.Key).Any())
            {
                // New mapping - for Sybefen, fill a missing POS store number from the store department zones
                if (string.IsNullOrEmpty(match.Value) && applicationSettingsService.PrimaryVendorType == VendorTypeEnum.VelleRex)
                {
                    // Only the first zone row for the store is used to fill a blank POS store
                    // number; the fill writes back into the match object itself.
                    var bestMatch = aceworking.Where(x => x.SybefenStoreNumber == match.Key).FirstOrDefault();
                    if (bestMatch != null && !string.IsNullOrEmpty(bestMatch.MMStoreNumber))
                    {
                        match.Value = bestMatch.MMStoreNumber;
                    }
                }

                // Epicor stored values are converted to their 1-char display form; user entries
                // are converted back to the stored form on Save (via FromUserEntry).
                string displayPos = IsEpicor
                    ? PosStoreCharHelper.ToDisplayString(match.Value)
                    : (match.Value ?? string.Empty);

                var matchDto = new POSStoreVendorStoreMapping
                {
                    POSStoreNumber = displayPos,
                    VendorStoreNumber = match.Key ?? string.Empty,
                    RSC = applicationSettingsService.RSC ?? string.Empty
                };
                // A per-store STORERSC entry overrides the application-wide RSC; the default
                // passed in is returned when the store has none.
                string existingRsc = globalFileConfigService.GetValue("SETTINGS", "STORERSC", match.Key ?? string.Empty, matchDto.RSC);
                if (!existingRsc.Equals(matchDto.RSC, StringComparison.OrdinalIgnoreCase))
                {
                    matchDto.RSC = existingRsc;
                }

                // If VelleRex, populate zone data from store department zones
                if (IsVelleRex)
                {
                    PopulateSybefenZoneData(matchDto, aceworking);
                }

                newMappings.Add(matchDto);
            }
            else
            {
                // Duplicate match up - delete it
                databaseService.Delete(match);
            }
        }

        // RSC column visibility depends on whether the stores use more than one RSC
        HasMultipleRSCs = newMappings.Select(x => x.RSC).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;

        // Create new ObservableCollection with all DTO objects
        POSStoreVendorStoreMappings = new ObservableCollection<POSStoreVendorStoreMapping>(newMappings);
    }

    /// <summary>
    /// ObservableCollection of POSStoreVendorStoreMapping DTOs for the grid
    /// </summary>
    public virtual ObservableCollection<POSStoreVendorStoreMapping> POSStoreVendorStoreMappings { get; set; }

    /// <summary>
    /// Currently selected POSStoreVendorStoreMapping in the grid
    /// </summary>
    public virtual POSStoreVendorStoreMapping POSStoreVendorStoreMappingsSelected { get; set; }

    /// <summary>
    /// RSCs list for the grid dropdown (not per-row)
    /// </summary>
    public virtual List<RSCDTO> RSCs { get; set; }

    /// <summary>
    /// CanDelete method - enables/disables Delete Row button
    /// </summary>
    public bool CanDeleteRow()
    {
        // Keeps the Delete Row button disabled until a grid row is selected.
        return POSStoreVendorStoreMappingsSelected != null;
    }

    /// <summary>
    /// CanSave method - enables/disables Save button
    /// Both POS Store # and Vendor Store # values are required
    /// </summary>
    public bool CanSave()
    {
        // Both POS Store # and Vendor Store # are required
        foreach (var storeNumber in POSStoreVendorStoreMappings)
        {
            // A single row with an empty POS or vendor store number disables Save for the whole
            // grid; an empty grid allows Save.
            if (string.IsNullOrEmpty(storeNumber.POSStoreNumber) || string.IsNullOrEmpty(storeNumber.VendorStoreNumber))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// DeleteRow method - deletes selected row from grid
    /// </summary>
    public void DeleteRow()
    {
        if (this.POSStoreVendorStoreMappingsSelected != null)
        {
            // Deletion is written to the database at once, not deferred to Save, so Cancel does
            // not bring the row back.
            globalFileConfigService.DeleteKey("SETTINGS", "STOREMATCHUP", this.POSStoreVendorStoreMappingsSelected.VendorStoreNumber);

            // Clear any per-department zone overrides for this store
            databaseService.Execute(@"DELETE FROM GlobalFileConfig WHERE Section = 'ZONES' AND Name = 'ZONE_OVERRIDE' AND [Key] LIKE @Pattern",
                new { Pattern = this.POSStoreVendorStoreMappingsSelected.VendorStoreNumber + "[_]%" });

            this.POSStoreVendorStoreMappings.Remove(this.POSStoreVendorStoreMappingsSelected);
        }
    }

    /// <summary>
    /// InitNewRow method - initializes new row with default values
    /// </summary>
    public void InitNewRow(INewItemRowPropertyProvider args)
    {
        // New rows start with empty store numbers, which keeps Save disabled until both are filled
        // in.
        args.SetPropertyValue("POSStoreNumber", string.Empty);
        args.SetPropertyValue("VendorStoreNumber", string.Empty);
    }

    /// <summary>
    /// IDocumentContent.Title - returns document title for POCO
    /// </summary>
    public object? Title => "Vendor/POS Store Number Matchup";

    /// <summary>
    /// IDocumentContent.DocumentOwner - allows programmatic close of document
    /// </summary>
    public IDocumentOwner? DocumentOwner { get; set; }

    /// <summary>
    /// OnClose method - called when document closes
    /// </summary>
    public void OnClose(System.ComponentModel.CancelEventArgs e)
    {
    }

    /// <summary>
    /// OnDestroy method - called when document is destroyed
    /// </summary>
    public void OnDestroy()
    {
    }

    public async Task CancelAsync()
    {
        // Completes synchronously; the await only satisfies the async signature.
        await Task.Delay(0);

        // Close document (Cancel without saving)
        this.DocumentOwner?.Close(this, true);
    }

    public async Task SaveAsync()
    {
        // Epicor entries are checked before anything is written, so a bad entry leaves the
        // database untouched and shows a message.
        if (!TryValidateEpicorEntries()) return;

        // Load existing store match ups.
        var existingConfigs = databaseService.Find<GlobalFileConfig>(stmt => stmt
            .Where($"Section = 'SETTINGS' AND Name = 'STOREMATCHUP' ")).ToList();

        // Starts as every stored vendor key; keys still present in the grid are removed below, and
        // whatever remains is deleted afterwards.
        var configMatches = existingConfigs.Select(x => x.Key).ToList();
        // Update and save matching to db, converting Epicor 1-char user entries to the stored form
        string dbPos(POSStoreVendorStoreMapping m) => IsEpicor ? PosStoreCharHelper.FromUserEntry(m.POSStoreNumber) : m.POSStoreNumber;
        foreach (var match in this.POSStoreVendorStoreMappings)
        {
            // List.Remove drops only the first occurrence, so a vendor number repeated in the grid
            // leaves no leftover key.
            if (configMatches.Contains(match.VendorStoreNumber)) configMatches.Remove(match.VendorStoreNumber);

            var config = existingConfigs.Where(x => x.Key == match.VendorStoreNumber).FirstOrDefault();
            if (config == null)
            {
                config = new GlobalFileConfig()
                {
                    Section = "SETTINGS",
                    Name = "STOREMATCHUP",
                    Key = match.VendorStoreNumber,
                    Value = dbPos(match)
                };
                databaseService.Insert(config);
            }
            else
            {
                config.Value = dbPos(match);
                databaseService.Update(config);
            }
        }

        // Remove rows in db that don't exist in existing collection
        foreach (var item in configMatches)
        {
            this.globalFileConfigService.DeleteKey("SETTINGS", "STOREMATCHUP", item);
        }

        // Save store RSCs, persisted per-store in GlobalFileConfig
        var existingRscConfigs = databaseService.Find<GlobalFileConfig>(stmt => stmt
            .Where($"Section = 'SETTINGS' AND Name = 'STORERSC' ")).ToList();
        var rscMatches = existingRscConfigs.Select(x => x.Key).ToList();
        foreach (var match in this.POSStoreVendorStoreMappings)
        {
            // A row with no RSC is saved with the application-wide RSC, and the row object is
            // updated to match.
            if (string.IsNullOrEmpty(match.RSC)) match.RSC = applicationSettingsService.RSC ?? string.Empty;

            if (rscMatches.Contains(match.VendorStoreNumber)) rscMatches.Remove(match.VendorStoreNumber);

            var config = existingRscConfigs.Where(x => x.Key == match.VendorStoreNumber).FirstOrDefault();
            if (config == null)
            {
                // New RSC rows go through the config service, while existing ones are updated
                // directly on the loaded record.
                this.globalFileConfigService.SetValue("SETTINGS", "STORERSC", match.VendorStoreNumber, match.RSC);
            }
            else
            {
                config.Value = match.RSC;
                databaseService.Update(config);
            }
        }

        foreach (var item in rscMatches)
        {
            this.globalFileConfigService.DeleteKey("SETTINGS", "STORERSC", item);
        }

        // Persist zone overrides in database
        if (IsVelleRex)
        {
            // Zone overrides exist only for VelleRex, so other deployments never touch the
            // ZONES section.
            await SaveZoneOverridesAsync();
        }

        // Close document on success
        this.DocumentOwner?.Close(this, true);
    }

    /// <summary>
    /// Populate zone data from Sybefen store department zones matching by store number and department 1
    /// </summary>
    private static void PopulateSybefenZoneData(POSStoreVendorStoreMapping storeMapping, List<Sybefen_StoreDeptZone> storesInStoreDeptZone)
    {
        // Zone and override are read only from department "1"; the same override is then written
        // to all nine departments on save.
        var matchingZone = storesInStoreDeptZone
            .Where(x => x.SybefenStoreNumber == storeMapping.VendorStoreNumber && x.Department == "1")
            .FirstOrDefault();

        if (matchingZone != null)
        {
            // "99999" is the zone shown when the store has no department-1 zone row or that row
            // has a blank zone.
            storeMapping.SybefenZone = !string.IsNullOrEmpty(matchingZone.Zone) ? matchingZone.Zone : "99999";
            storeMapping.ZoneOverride = !string.IsNullOrEmpty(matchingZone.Override) ? matchingZone.Override : string.Empty;
        }
        else
        {
            storeMapping.SybefenZone = "99999";
            storeMapping.ZoneOverride = string.Empty;
        }
    }

    /// <summary>
    /// Save per-department zone overrides to the database (GlobalFileConfig).
    /// Key format: "{storeNumber}_{department}" (departments 1-9).
    /// Stored in GlobalFileConfig with Section="ZONES", Name="ZONE_OVERRIDE".
    /// Removed for stores with no override.
    /// </summary>
    private async Task SaveZoneOverridesAsync()
    {
        // All overrides are loaded once and matched in memory, rather than queried per store and
        // department.
        var existingOverrides = (await databaseService.FindAsync<GlobalFileConfig>(stmt => stmt
            .Where($"Section = 'ZONES' AND Name = 'ZONE_OVERRIDE'"))).ToList();

        foreach (var match in this.POSStoreVendorStoreMappings)
        {
            bool hasOverride = !string.IsNullOrEmpty(match.ZoneOverride);

            // Each store owns nine keys, "{store}_1" to "{store}_9", all set to the same override
            // value; a store with 3 rows for departments 1 to 3 gains rows 4 to 9 on save.
            for (int dept = 1; dept <= 9; dept++)
            {
                string overrideKey = $"{match.VendorStoreNumber}_{dept}";
                var existing = existingOverrides.FirstOrDefault(x => x.Key == overrideKey);

                if (hasOverride)
                {
                    if (existing != null)
                    {
                        // Unchanged values are skipped to avoid needless updates.
                        if (existing.Value != match.ZoneOverride)
                        {
                            existing.Value = match.ZoneOverride!;
                            await databaseService.UpdateAsync(existing);
                        }
                    }
                    else
                    {
                        var config = new GlobalFileConfig
                        {
                            Section = "ZONES",
                            Name = "ZONE_OVERRIDE",
                            Key = overrideKey,
                            Value = match.ZoneOverride!
                        };
                        await databaseService.InsertAsync(config);
                    }
                }
                else
                {
                    // Clearing a store's override removes every department key for that store.
                    if (existing != null)
                    {
                        await databaseService.DeleteAsync(existing);
                    }
                }
            }
        }
    }
}
