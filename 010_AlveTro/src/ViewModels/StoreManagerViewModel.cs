/*
 * Backs a store-mapping grid: it holds the store rows, validates zone overrides as they are
 * edited, builds conflict notices, summaries and a grid filter, and decides which columns show
 * from the POS type, vendor type and application settings. Saving first commits mappings to the
 * global file config, then resolves the organization id, refreshing the license if needed, and
 * sends every non-deleted row that has a cloud key to the API. IsDirty, InitSuccess and
 * _saveOnCloseAttempted are shared by OnClose, CloseWindowAsync and SaveAsync. Zone assignments
 * come from a SQL table when it has rows and from the zone API otherwise.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.Services;
using AlveTro.Common.Helper;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public partial class StoreManagerViewModel : ViewModelBase, IDocumentContent
    {
        /// <summary>
        /// Injected dependencies; _applicationSettings supplies the POS type, vendor type and
        /// setting keys that most computed properties below read on every access.
        /// </summary>
        private readonly ILogger<StoreManagerViewModel> _logger;
        private readonly IApiClientService _apiClient;
        private readonly IMySqlConnectionDetail _mySqlConnectionDetail;
        private readonly DatabaseService _databaseService;
        private readonly ApplicationSettingsService _applicationSettings;
        private readonly IEpicorFTPFileExtractorService _epicorFTPFileExtractorService;
        private readonly IDemoModeService _demoModeService;
        private readonly IMySqlConnectionAvailabilityService _mySqlConnectionAvailabilityService;
        private readonly ILorraBexKnownListService _knownListService;
        private readonly ILicenseValidationService _licenseValidationService;
        private readonly IStoreConfigurationIssueCollector _storeConfigurationIssueCollector;
        private readonly IGlobalFileConfigService _globalFileConfigService;
        private readonly IMySqlConnectionFactory _connectionFactory;

        // Callback to notify the splash window of progress (phase, message).
        private System.Action<int, string>? progressCallback;

        // Cloud store settings keyed by PosStoreKey.
        private Dictionary<string, OrgPosStoreSettingDto> _cloudSettingsByKey = new(StringComparer.OrdinalIgnoreCase);

        // Vendor store number -> RSC code mapping from the cloud.
        private Dictionary<string, string> _cloudRscByVendorStoreNumber = new(StringComparer.OrdinalIgnoreCase);

        // Set the moment OnClose has routed into SaveAsync, so the re-issued Close
        // falls through instead of saving a second time.
        private bool _saveOnCloseAttempted;

        /// <summary>
        /// The getter calls GetService on each access rather than caching the service.
        /// </summary>
        protected IMessageBoxService MessageBoxService { get => this.GetService<IMessageBoxService>(); }

        /// <summary>
        /// SaveAsync never touches this; OnClose and CloseWindowAsync call Close(this, true) on it
        /// once saving is done.
        /// </summary>
        public IDocumentOwner? DocumentOwner { get; set; }
        public object Title => "Store Manager";

        public void OnDestroy()
        {
        }

        /// <summary>
        /// This is async void, so it runs synchronously up to the first await and the caller reads
        /// e.Cancel at that point; anything that must affect the close has to happen before the
        /// await.
        /// </summary>
        public async void OnClose(CancelEventArgs e)
        {
            try
            {
                // The close issued after the save below re-enters OnClose; let it through.
                if (_saveOnCloseAttempted)
                {
                    // Returning without setting e.Cancel lets this close go ahead.
                    return;
                }

                // If Init failed there is nothing valid to save.
                if (InitSuccess && IsDirty)
                {
                    // A null Stores makes the lifted comparison false, so a null or empty list
                    // closes without saving.
                    if (Stores?.Count > 0)
                    {
                        // Must be set before the await below, or the window would already have
                        // closed by the time the save finishes.
                        e.Cancel = true;

                        // After the save, close the window
                        _saveOnCloseAttempted = true;
                        // The flag is set before the await, so a close that comes in during the
                        // save also falls through. SaveAsync returns early on a missing org or a
                        // failed cloud save and leaves IsDirty set; the window then stays open
                        // so those changes can be saved again.
                        await SaveAsync();
                        // IsDirty still true means SaveAsync returned early or threw, because only
                        // its success path clears it; e.Cancel was already set, so the window
                        // stays open.
                        if (IsDirty)
                        {
                            // Cleared so the next close tries to save again instead of falling
                            // straight through.
                            _saveOnCloseAttempted = false;
                            return;
                        }
                        // This close re-enters OnClose, where the flag lets it through without
                        // another save.
                        DocumentOwner?.Close(this, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, since an exception leaving an async void method cannot be
                // observed by the caller.
                _logger.LogError(ex, "Error in OnClose");
            }
        }

        /// <summary>
        /// Unlike OnClose, this closes the window whatever SaveAsync did, even if the cloud save
        /// was skipped or failed.
        /// </summary>
        [Command]
        public async Task CloseWindowAsync()
        {
            // If Init failed there is nothing valid to save -- just close.
            if (InitSuccess && this.IsDirty)
            {
                // As in OnClose, a null or empty Stores skips the save and only closes.
                if (Stores?.Count > 0)
                {
                    await SaveAsync();
                }
            }

            DocumentOwner?.Close(this, true);
        }

        [Command]
        public async Task SaveAsync()
        {
            // Never save when Init failed -- Stores weren't loaded and saving nothing
            // would wipe out the org's cloud settings for every store.
            if (!InitSuccess || Stores == null)
            {
                return;
            }

            // IsBusy covers the whole save and is reset in finally, including on the early returns
            // below.
            this.IsBusy = true;
            try
            {
                // Commit the store mappings to the global file config before the cloud save.
                await ProjectStoreMappingsToGlobalFileConfigAsync(true);

                // Ensure OrganizationId is loaded for API calls.
                var orgId = await EnsureOrganizationIdAsync();

                _logger.LogInformation(
                    "StoreManagerViewModel.SaveAsync: IsDirty={IsDirty}, OrgId={OrgId}, StoreCount={Count}",
                    IsDirty,
                    orgId,
                    Stores.Count);

                // A missing or non-positive id returns before the API call and leaves IsDirty set,
                // so OnClose keeps the window open.
                if (!orgId.HasValue || orgId.Value <= 0)
                {
                    _logger.LogWarning("StoreManagerViewModel.SaveAsync: OrganizationId unavailable — store settings NOT sent to cloud.");
                    MessageBoxService.ShowMessage(
                        "Your store changes could not be sent to the cloud because your organization could not be determined. Please confirm your license is active, then save again.",
                        "Cloud Save Skipped",
                        MessageButton.OK,
                        MessageIcon.Warning);
                    return;
                }

                // Only rows that are not deleted and have a non-null cloud key are sent. For
                // example, three rows where one is deleted and one has no key give a list with one
                // DTO; CloudPosKey runs again for each row that passes the filter.
                var settingDtos = Stores.Where(x => !x.Deleted && CloudPosKey(x.StoreManagerInfo) != null)
                    .Select(x => new OrgPosStoreSettingDto
                    {
                        PosStoreKey = CloudPosKey(x.StoreManagerInfo)!,
                        VendorStoreNumber = x.VendorStoreNumber,
                        RSCCode = x.RSCCode,
                        ZoneOverride = x.StoreManagerInfo.ZoneNumberOverride,
                        IsExcluded = x.Excluded,
                    }).ToList();

                // A false result returns early like a missing org, leaving IsDirty set so the
                // changes can be saved again.
                var ok = await _apiClient.SaveOrgStoreSettingsAsync(orgId.Value, settingDtos);
                if (!ok)
                {
                    _logger.LogWarning("StoreManagerViewModel.SaveAsync: cloud save returned failure for org {OrgId}", orgId);
                    MessageBoxService.ShowMessage(
                        "Your store changes could not be sent to the cloud (the server did not confirm the save). They will be retried the next time you save.",
                        "Cloud Save Failed",
                        MessageButton.OK,
                        MessageIcon.Warning);
                    return;
                }

                // The only place in this method that clears IsDirty, and it is reached only after
                // the API confirms.
                IsDirty = false;
            }
            catch (Exception ex)
            {
                // Exceptions are exposed through Exception instead of being rethrown, and IsDirty
                // keeps its value.
                this.Exception = ex;
                _logger.LogError(ex, "StoreManagerViewModel.SaveAsync failed");
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        // Resolves the OrganizationId for the cloud save, refreshing the license when it is not set yet.
        private async Task<int?> EnsureOrganizationIdAsync()
        {
            // Fast path: a positive id already in settings is returned without calling the license
            // service.
            var orgId = _applicationSettings.OrganizationSettings?.OrganizationId;
            // The "is > 0" pattern is false for null as well as for zero or negative values.
            if (orgId is > 0) return orgId;

            try
            {
                _logger.LogInformation("StoreManagerViewModel: OrganizationId missing — refreshing license to resolve it.");
                // Settings are read again afterwards, so any id the validation stored is picked
                // up.
                await _licenseValidationService.ValidateLicenseAsync();
                orgId = _applicationSettings.OrganizationSettings?.OrganizationId;
            }
            catch (Exception licEx)
            {
                // A failed refresh is only logged; the value read before it is still checked
                // below.
                _logger.LogWarning(licEx, "StoreManagerViewModel: license refresh to resolve OrganizationId failed");
            }

            // Non-positive results are turned into null, so callers only check HasValue and > 0.
            return orgId is > 0 ? orgId : null;
        }

        /// <summary>
        /// Virtual auto-properties let the DevExpress POCO view model raise change notification for
        /// them.
        /// </summary>
        public virtual bool IsBusy { get; set; }
        public virtual bool IsWaitIndicatorVisible { get; set; }
        public virtual Exception? Exception { get; set; }

        /// <summary>
        /// True only when initialization fully succeeded. SaveAsync, CloseWindowAsync and OnClose
        /// never save while this is false.
        /// </summary>
        public bool InitSuccess { get; private set; }

        public virtual ObservableCollection<StoreManagerInfoViewModel> Stores { get; set; }

        /// <summary>
        /// Holds the grid's selected items untyped, as IList&lt;object&gt;.
        /// </summary>
        public virtual IList<object> SelectedStores { get; set; }
        /// <summary>
        /// The zone list that OnValidateStoreCell passes to the override check.
        /// </summary>
        public virtual List<int> SybefenZoneList { get; set; }

        /// <summary>
        /// Items for the RSC Code column's editor.
        /// </summary>
        public virtual ObservableCollection<RSCDTO> RSCs { get; set; }

        /// <summary>
        /// Only the ZoneNumberOverride column is validated. The value is turned into an int first:
        /// 7 stays 7, "12" parses to 12, and null or "abc" become null before the policy check
        /// decides whether they are allowed.
        /// </summary>
        public void OnValidateStoreCell(GridCellValidationEventArgs cell)
        {
            // Check if this is the ZoneNumberOverride column
            if (cell?.Column?.FieldName != "ZoneNumberOverride")
                return;

            // Convert the value to int (could be null, int, or string)
            int? zoneValue = cell.Value is int v ? v
                : (cell.Value != null && int.TryParse(cell.Value.ToString(), out int parsed) ? parsed : (int?)null);

            // The override is checked against the zone list before it is accepted.
            if (!SybefenZonePolicy.TryValidateOverride(zoneValue, SybefenZoneList, out var reason))
            {
                // Marking the cell invalid keeps the grid from accepting the edit and shows the
                // policy's reason.
                cell.IsValid = false;
                cell.ErrorContent = reason;
                // Logs the raw cell value, so text that did not parse is recorded as it was typed.
                _logger.LogInformation("Store Manager: rejected zone override {Zone} — {Reason}", cell.Value, reason);
            }
        }

        /// <summary>
        /// The zone columns apply to Sybefen pricing only.
        /// </summary>
        public virtual bool ZoneColumnVisible =>
            this._applicationSettings.PrimaryVendorType == VendorTypeEnum.Sybefen;

        /// <summary>
        /// The Canada vendor type shares the same header; any type not listed gets the generic
        /// "Vendor Store #". Notices and messages below reuse this text.
        /// </summary>
        public string VendorStoreColumnHeader => _applicationSettings.PrimaryVendorType switch
        {
            VendorTypeEnum.Sybefen or VendorTypeEnum.SybefenCanada => "Sybefen Store #",
            VendorTypeEnum.TorlaTec => "Do It Best Store #",
            _ => "Vendor Store #",
        };

        /// <summary>
        /// Always false unless the POS type is the char-based one checked first. The three lookups
        /// use different defaults, so with none of the settings stored MapStoresByVendorStoreNumber
        /// reads true and the result is false.
        /// </summary>
        public bool VendorMappingInactive
        {
            get
            {
                if (_applicationSettings.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Epicor)
                    return false;

                var useVendorStoreMapping = _applicationSettings.GetValue(ApplicationSettingKey.UseVendorStoreNumberMapping, false);
                var mapStoresByVendorNumber = _applicationSettings.GetValue(ApplicationSettingKey.MapStoresByVendorStoreNumber, true);
                var useStoreNumberMatching = _applicationSettings.GetValue(ApplicationSettingKey.UseStoreNumberMatching, false);
                // True only when all three matching settings are off.
                return !useVendorStoreMapping && !mapStoresByVendorNumber && !useStoreNumberMatching;
            }
        }

        /// <summary>
        /// Empty when there are no conflicts or the duplicate checks don't apply to this POS type.
        /// </summary>
        public virtual string VendorConflictNotice { get; protected set; }

        /// <summary>
        /// Builds the notice from non-deleted rows only. A conflict whose first item is "12" and
        /// second is "3","5" reads "12 is matched to POS stores 3 and 5"; duplicate store groups
        /// are joined with " and ".
        /// </summary>
        private void UpdateVendorConflictNotice()
        {
            // POS types the duplicate rules don't cover clear any earlier notice.
            if (Stores == null || !StoreManagerDuplicates.AppliesTo(_applicationSettings.PointOfSaleSystemType))
            {
                VendorConflictNotice = string.Empty;
                return;
            }

            var infos = Stores.Where(x => !x.Deleted).Select(x => x.StoreManagerInfo).ToList();
            var vendorConflicts = StoreManagerDuplicates.VendorConflicts(infos);
            var duplicateStores = StoreManagerDuplicates.SameStoreWrittenTwoWays(infos);

            var notices = new List<string>();
            if (vendorConflicts.Count > 0)
            {
                notices.Add("A " + VendorStoreColumnHeader + " can be matched to one POS store only: "
                    + string.Join("; ", vendorConflicts.Select(c => c.Item1 + " is matched to POS stores " + string.Join(" and ", c.Item2)))
                    + ". Correct the matchup so each store gets its own prices.");
            }

            if (duplicateStores.Count > 0)
            {
                notices.Add("The same POS store is listed more than once: "
                    + string.Join("; ", duplicateStores.Select(group => string.Join(" and ", group)))
                    + ". Keep the one your point of sale's data uses and remove the other.");
            }

            // Joins up to two sentences with a space; with neither kind of conflict the result is
            // an empty string.
            VendorConflictNotice = string.Join(" ", notices);
        }

        /// <summary>
        /// Returns true to accept the number. A null list, an excluded row, a blank number or a POS
        /// type outside the duplicate rules always accepts without a check.
        /// </summary>
        private bool CanUseVendorStoreNumber(StoreManagerInfoViewModel vm, string vendorStoreNumber)
        {
            if (Stores == null || vm.Excluded || string.IsNullOrWhiteSpace(vendorStoreNumber)
                || !StoreManagerDuplicates.AppliesTo(_applicationSettings.PointOfSaleSystemType))
            {
                return true;
            }

            // The row being edited is left out by reference, so its own current number never
            // counts against it.
            var others = Stores.Where(x => !x.Deleted && !ReferenceEquals(x, vm)).Select(x => x.StoreManagerInfo).ToList();
            if (!StoreManagerDuplicates.VendorOwnedElsewhere(others, vendorStoreNumber, vm.StoreManagerInfo.PosStoreNumber, null))
            {
                return true;
            }

            // Runs the same check one row at a time to name the POS store that holds the number; a
            // null store number becomes an empty string.
            var owner = others
                .First(o => StoreManagerDuplicates.VendorOwnedElsewhere([o], vendorStoreNumber, vm.StoreManagerInfo.PosStoreNumber, null))
                .PosStoreNumber?.Trim() ?? string.Empty;

            MessageBoxService.ShowMessage(
                $"{VendorStoreColumnHeader} {vendorStoreNumber.Trim()} is already matched to POS store {owner}. A {VendorStoreColumnHeader} can be matched to one POS store only.",
                "Store Manager",
                MessageButton.OK,
                MessageIcon.Warning);
            // A rejection is also shown to the user before false is returned.
            return false;
        }

        /// <summary>
        /// Built from the same header text as the grid column, so the wording follows the vendor
        /// type.
        /// </summary>
        public string VendorMappingNotice =>
            "Store mapping is off for this configuration, so the " + VendorStoreColumnHeader
            + " entered here is not used during import — stores are keyed by the Epicor (POS) store number. Enabling mapping changes the store key used by saved strategies, so contact LorraBex before switching.";

        /// <summary>
        /// Deleted rows are ignored throughout. With 5 rows, 1 deleted, 1 excluded and 3 active, of
        /// which 2 are found and have both store numbers, the text is "2 of 3 stores fully
        /// configured (1 excluded)".
        /// </summary>
        public string ActiveStoresSummary
        {
            get
            {
                if (Stores == null)
                    return string.Empty;

                var excluded = Stores.Count(x => !x.Deleted && x.Excluded);
                var active = Stores.Count(x => !x.Deleted && !x.Excluded);
                var valid = Stores.Count(x => !x.Deleted && !x.Excluded && !x.IsNotFound
                    && !string.IsNullOrEmpty(x.StoreManagerInfo.PosStoreNumber)
                    && !string.IsNullOrEmpty(x.VendorStoreNumber));
                return SummaryText(valid, active, excluded);
            }
        }

        /// <summary>
        /// Adds the excluded count only when it is positive.
        /// </summary>
        internal static string SummaryText(int valid, int active, int excluded)
        {
            if (excluded <= 0)
                return $"{valid} of {active} stores fully configured";

            return $"{valid} of {active} stores fully configured ({excluded} excluded)";
        }

        public virtual bool ShowExcluded { get; set; }

        /// <summary>
        /// Called by the POCO convention when ShowExcluded changes; StoreFilter is computed, so it
        /// has to be raised by hand.
        /// </summary>
        protected void OnShowExcludedChanged()
        {
            RaisePropertyChanged(nameof(StoreFilter));
        }

        public string StoreFilter => FilterFor(ShowExcluded);

        /// <summary>
        /// The empty string means no filter; otherwise excluded rows are hidden from the grid.
        /// </summary>
        internal static string FilterFor(bool showExcluded) =>
            showExcluded ? string.Empty : "[Excluded] = False";

        /// <summary>
        /// With 4 stores and 0 included this returns true, because the filter would otherwise hide
        /// every row; an empty store list returns false.
        /// </summary>
        internal static bool ShowExcludedByDefault(int stores, int included) =>
            stores > 0 && included == 0;

        public virtual bool RSCCodeVisible =>
            PriceLevelModelExtensions.UsesDravezaCatalog(_applicationSettings)
            || _applicationSettings.PrimaryVendorType == VendorTypeEnum.Sybefen;

        /// <summary>
        /// Counts every row, deleted ones included; a null list gives false.
        /// </summary>
        public virtual bool AllowStoreGrouping => Stores?.Count > 1;
        public virtual bool ShowStoreGroupingColumn => AllowStoreGrouping && UseStoreGrouping;

        /// <summary>
        /// "Ignore Retail For Group Price" column, shown only when store grouping is in use
        /// and the POS type supports it.
        /// </summary>
        public virtual bool ShowIgnoreRetailForGroupPriceColumn
        {
            // Needs the grouping column to be visible and the POS type to be IN or Mi9.
            get
            {
                if (!ShowStoreGroupingColumn)
                    return false;

                var type = _applicationSettings.PointOfSaleSystemType;
                return type == PointOfSaleSystemTypeEnum.IN || type == PointOfSaleSystemTypeEnum.Mi9;
            }
        }

        /// <summary>
        /// The value is stored on _databaseService, not on this view model.
        /// </summary>
        public virtual bool UseStoreGrouping
        {
            get => _databaseService.UseStoreGrouping;
            set
            {
                _databaseService.UseStoreGrouping = value;
                // The two dependent properties are computed, so they are raised here along with
                // this one.
                RaisePropertiesChanged(nameof(UseStoreGrouping), nameof(ShowStoreGroupingColumn), nameof(ShowIgnoreRetailForGroupPriceColumn));
            }
        }

        /// <summary>
        /// The conversion option is hidden for the char-based POS type.
        /// </summary>
        public bool ShowConversionSetting => _applicationSettings.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Epicor;

        /// <summary>
        /// Writes straight to application settings when set, without changing IsDirty or waiting
        /// for SaveAsync.
        /// </summary>
        public virtual bool UseStoreNumberConversion
        {
            get => _applicationSettings.GetValue(ApplicationSettingKey.UseLocalStoreNumberConversion, false);
            set => _applicationSettings.SetValue(ApplicationSettingKey.UseLocalStoreNumberConversion, value);
        }

        public bool IsDemoMode => _demoModeService.IsInDemoMode;
        public bool IsNotDemoMode => !IsDemoMode;

        /// <summary>
        /// Read by OnClose, CloseWindowAsync and SaveAsync; SaveAsync clears it only after the
        /// cloud confirms the save.
        /// </summary>
        public virtual bool IsDirty { get; set; }

        /// <summary>
        /// Epicor char-based POS.
        /// </summary>
        private bool IsEpicorCharBased => _applicationSettings.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor;

        /// <summary>
        /// True for Epicor when stores are read from the decoded IN file rather than over MySQL.
        /// </summary>
        private bool IsINDecoded => IsEpicorCharBased && !_mySqlConnectionDetail.UseMySqlCompass;

        /// <summary>
        /// Any POS type other than the char-based one.
        /// </summary>
        private bool IsGenericPosType => !IsEpicorCharBased;

        private bool IsMi9 => _applicationSettings.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9;

        /// <summary>
        /// User-facing label on the sync/refresh button.
        /// </summary>
        public string DiscoverButtonLabel => IsINDecoded
            ? "Rescan INDecoded File"
            : IsEpicorCharBased
                ? "Refresh from MySQL"
                : "Refresh Stores";

        /// <summary>
        /// Excluded and deleted rows never count as missing a vendor number.
        /// </summary>
        public virtual bool HasMissingRequiredInformation =>
            Stores?.Any(x => string.IsNullOrEmpty(x.VendorStoreNumber) && !x.Excluded && !x.Deleted) == true;

        public virtual bool HasNotFoundStores =>
            Stores?.Any(x => x.IsNotFound && !x.Deleted) == true;

        /// <summary>
        /// Loaded once and cached. The list always starts with a "None" entry with ID 0 and ends
        /// with a "New" entry with ID -1, around the rows from the table.
        /// </summary>
        public virtual List<StoreGroup> StoreGroups
        {
            get
            {
                if (storeGroups == null)
                {
                    // A null query result becomes an empty list, so the two entries are still
                    // added.
                    storeGroups = (_databaseService.Query<StoreGroup>("SELECT * FROM StoreGroups") ?? new List<StoreGroup>()).ToList();
                    storeGroups.Insert(0, new StoreGroup() { ID = 0, GroupName = "None" });
                    storeGroups.Add(new StoreGroup() { ID = -1, GroupName = "New" });
                }
                return storeGroups;
            }
            // Assigning null makes the next get query the table again.
            set { storeGroups = value; RaisePropertyChanged(nameof(StoreGroups)); }
        }
        /// <summary>
        /// Backing cache for StoreGroups.
        /// </summary>
        List<StoreGroup>? storeGroups;

        /// <summary>
        /// SYBEFEN zone autoassign: reads the lowest zone per store from SybefenStoreDepartmentZoneRecords,
        /// falling back to the zone lookup service when the table is empty.
        /// </summary>
        private async Task ValidateSybefenZoneAssignmentsAsync(List<StoreManagerInfoViewModel> vmList)
        {
            try
            {
                // OBJECT_ID returns NULL when the table doesn't exist, so HasValue tells whether
                // it does.
                bool tableExists =
                    (await _databaseService.ExecuteScalarAsync<int?>(
                        "SELECT OBJECT_ID('SybefenStoreDepartmentZoneRecords')", null, null))
                    .HasValue;

                // Only rows with no DeleteDate are counted; a missing table counts as 0 and sends
                // every row to the API branch.
                int zoneRowCount = tableExists
                    ? await _databaseService.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM SybefenStoreDepartmentZoneRecords WHERE DeleteDate IS NULL")
                    : 0;

                if (zoneRowCount > 0)
                {
                    // One minimum zone per store. Keys are the store number with leading zeros stripped;
                    // the vendor number compares equal when it has them stripped too.
                    var zoneRows = await _databaseService.QueryAsync<(string StoreNumber, int Zone)>(
                        @"SELECT CAST(TRY_CAST(StoreNumber AS INT) AS VARCHAR(20)) AS StoreNumber, MIN(Zone) AS Zone
FROM SybefenStoreDepartmentZoneRecords
WHERE DeleteDate IS NULL AND TRY_CAST(StoreNumber AS INT) IS NOT NULL
GROUP BY TRY_CAST(StoreNumber AS INT)");
                    // Store numbers are cast to int, grouped and cast back, so keys are unique and
                    // "0042" becomes "42". A vendor number "042" also trims to "42", so the two
                    // match.
                    var zoneByStore = (zoneRows ?? new List<(string StoreNumber, int Zone)>())
                        .ToDictionary(r => r.StoreNumber.TrimStart('0'), r => r.Zone, StringComparer.OrdinalIgnoreCase);

                    foreach (var vm in vmList)
                    {
                        // Rows without a vendor number are skipped and keep their current assigned
                        // zone.
                        if (string.IsNullOrEmpty(vm.VendorStoreNumber)) continue;

                        string key = vm.VendorStoreNumber.TrimStart('0');

                        // A table match is applied to every row, excluded and deleted ones
                        // included.
                        if (zoneByStore.TryGetValue(key, out int zn))
                            vm.SetZoneNumberAssigned(zn);
                        else
                            // Inactive rows are not looked up.
                            if (!vm.Excluded && !vm.Deleted)
                            {
                                // Lookups stay on the cache (forceRefresh false), and each one
                                // checks the table again before falling back to the API.
                                var assigned = await LookupSybefenZoneAsync(vm.VendorStoreNumber, false);

                                if (assigned.HasValue)
                                    vm.SetZoneNumberAssigned(assigned.Value);
                            }
                    }
                }
                else
                {
                    // The department-zone table is empty: ask the zone service per store.
                    foreach (var vm in vmList)
                    {
                        // Blank vendor numbers are skipped here too; this branch does not check
                        // Excluded or Deleted.
                        if (string.IsNullOrEmpty(vm.VendorStoreNumber))
                            continue;

                        var zones = await _apiClient.GetSybefenZonesToSync(vm.VendorStoreNumber,
                            forceRefresh: false);
                        if (zones.Count > 0)
                        {
                            // The first zone the API returns is used.
                            vm.SetZoneNumberAssigned(zones[0]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; rows assigned before the error keep their zones.
                _logger.LogError(ex, "ValidateSybefenZoneAssignmentsAsync failed");
            }
        }

        /// <summary>
        /// Tries the table first and falls back to the API when that gives nothing; from the API
        /// the smallest zone wins, so [5, 2, 9] gives 2.
        /// </summary>
        private async Task<int?> LookupSybefenZoneAsync(string vendorStoreNumber, bool forceRefresh)
        {
            int? zone = null;

            bool hasZoneTable = (await _databaseService.ExecuteScalarAsync<int?>(
                "SELECT OBJECT_ID('SybefenStoreDepartmentZoneRecords')", null, null)).HasValue;

            if (hasZoneTable)
            {
                // TRY_CAST on both sides lets "007" match a stored 7; MIN over no matching rows
                // returns NULL.
                zone = await _databaseService.ExecuteScalarAsync<int?>(
                    @"SELECT MIN(Zone)
FROM SybefenStoreDepartmentZoneRecords
WHERE DeleteDate IS NULL
  AND TRY_CAST(StoreNumber AS INT) = TRY_CAST(@StoreNumber AS INT)",
                    new { StoreNumber = vendorStoreNumber.TrimStart('0') },
                    null, 300, null);
            }

            // Reached when the table is missing or has no live row for this store.
            if (!zone.HasValue)
            {
                var zones = await _apiClient.GetSybefenZonesToSync(vendorStoreNumber, forceRefresh);
                if (zones.Count > 0)
                    zone = zones.Min();
            }

            // Null when neither source has a zone for the store.
            return zone;
        }

    }
}
