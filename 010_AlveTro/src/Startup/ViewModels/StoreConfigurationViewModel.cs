/*
 * Drives a store-configuration dialog. It loads vendor, POS and Rsc reference lists and
 * pre-selects the stored or suggested store. The user then validates the store and its license
 * against remote services before saving. The constructor starts loading without awaiting it, and
 * _loadingComplete records whether that load succeeded so TryAutoValidateAndCloseAsync can wait on
 * it. Editing the store number or vendor clears both validity flags and the store name and
 * schedules a debounced name lookup, so CanSave only turns true after a fresh validation. Saving
 * bootstraps the database schema, writes settings through the settings service, records the store
 * in About, and closes through CloseAction.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Data.Entities.Models;
using AlveTro.Services;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels
{
    public class StoreConfigurationViewModel : INotifyPropertyChanged
    {
        private readonly ILogger<StoreConfigurationViewModel> _logger;
        private readonly IStoreValidationService _storeValidationService;
        private readonly IReferenceDataCacheService _referenceDataCache;
        private readonly IApiClientService _apiClientService;
        private readonly IConnectionStringProvider _connectionStringProvider;
        private readonly IApplicationSettingsService _applicationSettingsService;
        private readonly IDatabaseCreatorService _databaseCreatorService;

        private string _storeNumber = string.Empty;
        private string _storeName = string.Empty;
        private Vendor? _selectedVendor;
        private Rsc? _selectedRsc;
        private PointOfSaleSystem? _selectedPosSystem;
        private bool _isValidating;
        /// <summary>
        /// _storeIsValid and _licenseValidated together gate CanSave. The StoreNumber and
        /// SelectedVendor setters write these fields directly, so both reset without raising
        /// StoreIsValid or LicenseValidated change events.
        /// </summary>
        private bool _storeIsValid = false;
        private string _statusMessage = "Enter your store information to validate the license.";
        private bool _isStatusError = false;
        private bool _isBusy;
        private string _busyMessage = string.Empty;
        /// <summary>
        /// Holds the license returned by the last successful validation. LicenseExpirationDate,
        /// LicenseStoreCount and HasValidatedLicense are all derived from it.
        /// </summary>
        private SoftwareLicenseDetailModelDTO? _validatedLicense;
        private bool _licenseValidated = false;
        /// <summary>
        /// _existingVendorId, _existingRscCode and _existingPosType carry the values found by
        /// LoadExistingCredentialsAsync until SelectExistingValues matches them against the loaded
        /// lists. A value of 0 or null means there is nothing to preselect.
        /// </summary>
        private int _existingVendorId = 0;
        private string? _existingRscCode = null;
        private string? _existingPosType = null;
        /// <summary>
        /// TryAutoValidateAndCloseAsync refuses to auto-validate while this holds any non-empty
        /// text, so setting it forces the user to review the form.
        /// </summary>
        private string? _contextMessage = string.Empty;
        /// <summary>
        /// Normalised once in the constructor. A blank suggestion is stored as null, and
        /// LoadExistingCredentialsAsync only applies it when _suggestedVendorId is above zero.
        /// </summary>
        private readonly string? _suggestedStoreNumber;
        private readonly int _suggestedVendorId;
        /// <summary>
        /// Replaced on every debounced lookup trigger. Cancelling it abandons the pending lookup
        /// for the previous store number or vendor.
        /// </summary>
        private CancellationTokenSource? _storeNameLookupCts;
        /// <summary>
        /// Delay in milliseconds between the last edit of the store number or vendor and the start
        /// of the store name lookup.
        /// </summary>
        private const int StoreNameLookupDelayMs = 2000;
        /// <summary>
        /// Completed exactly once, in the finally block of
        /// LoadReferenceDataAndExistingCredentialsAsync, with true only when the whole load
        /// succeeded.
        /// </summary>
        private readonly TaskCompletionSource<bool> _loadingComplete = new();
        /// <summary>
        /// Full, unfiltered Rsc list for all vendors. RscList is a per-vendor view of it that
        /// UpdateRscList rebuilds.
        /// </summary>
        internal List<Rsc> _allRscs = new();
        private string _serverName = string.Empty;
        private string _databaseName = string.Empty;

        public bool IsStartupMode
        {
            get;
            set;
        } = true;

        /// <summary>
        /// The collections and commands are created before the load starts because the load fills
        /// these collections and binds to them. The load's task is not awaited here; its outcome is
        /// reported only through _loadingComplete.
        /// </summary>
        public StoreConfigurationViewModel(
            ILogger<StoreConfigurationViewModel> logger,
            IStoreValidationService storeValidationService,
            IReferenceDataCacheService referenceDataCache,
            IApiClientService apiClientService,
            IConnectionStringProvider connectionStringProvider,
            IApplicationSettingsService applicationSettingsService,
            IDatabaseCreatorService databaseCreatorService,
            string? suggestedStoreNumber = null,
            int suggestedVendorId = 0)
        {
            _logger = logger;
            // Whitespace-only input becomes null and anything else is trimmed, so " 0042 " becomes
            // "0042".
            _suggestedStoreNumber = string.IsNullOrWhiteSpace(suggestedStoreNumber) ? null : suggestedStoreNumber.Trim();
            _suggestedVendorId = suggestedVendorId;
            _storeValidationService = storeValidationService;
            _referenceDataCache = referenceDataCache;
            _apiClientService = apiClientService;
            _connectionStringProvider = connectionStringProvider;
            _applicationSettingsService = applicationSettingsService;
            _databaseCreatorService = databaseCreatorService;

            Vendors = new ObservableCollection<Vendor>();
            PosSystem = new ObservableCollection<PointOfSaleSystem>();
            RscList = new ObservableCollection<Rsc>();

            // Validation is offered only when CanValidate holds and no validation is running.
            // Saving depends on CanSave alone.
            ValidateLicenseCommand = new AsyncRelayCommand(ExecuteValidateLicenseAsync, CanExecuteValidateLicense);
            SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, _ => CanSave);
            CancelCommand = new RelayCommand(ExecuteCancel);
            BackToDatabaseSelectionCommand = new RelayCommand(ExecuteBackToDatabaseSelection);

            ExtractConnectionInfo();
            LoadReferenceDataAndExistingCredentialsAsync();
        }

        public ObservableCollection<Vendor> Vendors { get; }
        public ObservableCollection<Rsc> RscList { get; }
        public ObservableCollection<PointOfSaleSystem> PosSystem { get; }
        public ICommand ValidateLicenseCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand BackToDatabaseSelectionCommand { get; }

        public string StoreNumber
        {
            get => _storeNumber;
            set
            {
                // The guard skips all side effects when the same text is assigned again, so
                // rebinding an unchanged value keeps a completed validation intact.
                if (_storeNumber != value)
                {
                    _storeNumber = value;
                    _storeIsValid = false;
                    _licenseValidated = false;
                    // The old store name belongs to the previous number, so it is cleared at once;
                    // the debounced lookup below may fill it in again.
                    StoreName = string.Empty;
                    OnPropertyChanged(nameof(StoreNumber));
                    OnPropertyChanged(nameof(CanValidate));
                    OnPropertyChanged(nameof(CanSave));
                    TriggerDebouncedStoreNameLookup();
                }
            }
        }

        private bool _isLookingUpStoreName;

        public bool IsLookingUpStoreName
        {
            get => _isLookingUpStoreName;
            set
            {
                _isLookingUpStoreName = value;
                OnPropertyChanged(nameof(IsLookingUpStoreName));
            }
        }

        public string StoreName
        {
            get => _storeName;
            set
            {
                // No equality check, so every assignment raises a change event, including the
                // repeated clears from the StoreNumber and SelectedVendor setters.
                _storeName = value;
                OnPropertyChanged(nameof(StoreName));
            }
        }

        public Vendor? SelectedVendor
        {
            get => _selectedVendor;
            set
            {
                // This is a reference comparison, so selecting a different Vendor instance with
                // the same VendorId still counts as a change and resets validation.
                if (_selectedVendor != value)
                {
                    _selectedVendor = value;
                    _storeIsValid = false;
                    _licenseValidated = false;
                    StoreName = string.Empty;
                    OnPropertyChanged(nameof(SelectedVendor));
                    OnPropertyChanged(nameof(ShowRscDropdown));
                    OnPropertyChanged(nameof(CanValidate));
                    OnPropertyChanged(nameof(CanSave));
                    // UpdateRscList reads ShowRscDropdown for the new vendor and also sets
                    // SelectedRsc to null, so any Rsc chosen for the old vendor is dropped.
                    UpdateRscList();

                    TriggerDebouncedStoreNameLookup();
                }
            }
        }

        public Rsc? SelectedRsc
        {
            get => _selectedRsc;
            set
            {
                _selectedRsc = value;
                OnPropertyChanged(nameof(SelectedRsc));
            }
        }

        public PointOfSaleSystem? SelectedPosSystem
        {
            get => _selectedPosSystem;
            set
            {
                // Changing the POS system only affects CanValidate. Unlike the store number and
                // vendor, it does not reset an already completed validation.
                _selectedPosSystem = value;
                OnPropertyChanged(nameof(SelectedPosSystem));
                OnPropertyChanged(nameof(CanValidate));
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public bool IsValidating
        {
            get => _isValidating;
            set
            {
                _isValidating = value;
                OnPropertyChanged(nameof(IsValidating));
            }
        }

        public bool StoreIsValid
        {
            get => _storeIsValid;
            set
            {
                // Raises CanSave as well because CanSave is computed from this flag and
                // LicenseValidated.
                _storeIsValid = value;
                OnPropertyChanged(nameof(StoreIsValid));
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public string? ContextMessage
        {
            get => _contextMessage;
            set
            {
                _contextMessage = value;
                OnPropertyChanged(nameof(ContextMessage));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                _statusMessage = value;
                OnPropertyChanged(nameof(StatusMessage));
            }
        }

        public bool IsStatusError
        {
            get => _isStatusError;
            set
            {
                _isStatusError = value;
                OnPropertyChanged(nameof(IsStatusError));
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public string BusyMessage
        {
            get => _busyMessage;
            set
            {
                _busyMessage = value;
                OnPropertyChanged(nameof(BusyMessage));
            }
        }

        public SoftwareLicenseDetailModelDTO? ValidatedLicense
        {
            get => _validatedLicense;
            set
            {
                // The three derived license properties have no setters of their own, so their
                // change events are raised here.
                _validatedLicense = value;
                OnPropertyChanged(nameof(ValidatedLicense));
                OnPropertyChanged(nameof(LicenseExpirationDate));
                OnPropertyChanged(nameof(LicenseStoreCount));
                OnPropertyChanged(nameof(HasValidatedLicense));
            }
        }

        public bool LicenseValidated
        {
            get => _licenseValidated;
            set
            {
                _licenseValidated = value;
                OnPropertyChanged(nameof(LicenseValidated));
                OnPropertyChanged(nameof(CanSave));
            }
        }

        /// <summary>
        /// Both values are null until a license has been validated.
        /// </summary>
        public DateTime? LicenseExpirationDate => _validatedLicense?.ExpirationDate;
        public int? LicenseStoreCount => _validatedLicense?.StoreCount;
        public bool HasValidatedLicense => _validatedLicense != null && _licenseValidated;

        public bool ShowRscDropdown
        {
            get
            {
                // Returns true only for the three vendor types listed below. Every other vendor,
                // and no vendor at all, hides the Rsc choice.
                if (SelectedVendor == null) return false;
                return SelectedVendor.VendorId == (int)VendorTypeEnum.LorraBex_Gasboy ||
                       SelectedVendor.VendorId == (int)VendorTypeEnum.SPIRIT_PFS ||
                       SelectedVendor.VendorId == (int)VendorTypeEnum.BP_Amoco;
            }
        }

        /// <summary>
        /// Requires a non-blank store number, a vendor, and a POS system whose numeric type is
        /// above zero. A POS entry whose type converts to 0 cannot be validated.
        /// </summary>
        public bool CanValidate => !string.IsNullOrWhiteSpace(StoreNumber) &&
                                   SelectedVendor != null &&
                                   SelectedPosSystem != null &&
                                   (int)SelectedPosSystem.PointOfSaleSystemType > 0;

        /// <summary>
        /// Both the store lookup and the license check must have passed since the last reset of the
        /// store number or vendor.
        /// </summary>
        public bool CanSave => LicenseValidated && StoreIsValid;

        public string ServerName
        {
            get => _serverName;
            set
            {
                _serverName = value;
                OnPropertyChanged(nameof(ServerName));
            }
        }

        public string DatabaseName
        {
            get => _databaseName;
            set
            {
                _databaseName = value;
                OnPropertyChanged(nameof(DatabaseName));
            }
        }

        /// <summary>
        /// With ServerName "SQL01" and DatabaseName "Store" this yields "SQL01 / Store". If either
        /// part is empty it yields the fixed text instead. The ServerName and DatabaseName setters
        /// do not raise this property's change event, so ExtractConnectionInfo raises it.
        /// </summary>
        public string ConnectionInfo => string.IsNullOrEmpty(ServerName) || string.IsNullOrEmpty(DatabaseName)
            ? "No database connection"
            : $"{ServerName} / {DatabaseName}";

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// DialogResult and BackToDatabaseSelection are set just before CloseAction runs, so
        /// whoever closes the dialog can read which path was taken. Every close path tolerates a
        /// null CloseAction.
        /// </summary>
        public bool DialogResult { get; set; }
        public bool BackToDatabaseSelection { get; set; }
        public Action? CloseAction { get; set; }

        /// <summary>
        /// Splits the active connection string into server and database for display. For
        /// "Server=SQL01;Database=Store", DataSource is SQL01 and InitialCatalog is Store. A string
        /// the builder rejects is logged, and both names stay empty.
        /// </summary>
        private void ExtractConnectionInfo()
        {
            try
            {
                var connectionString = _connectionStringProvider.ActiveConnectionString;
                if (string.IsNullOrEmpty(connectionString))
                    return;

                var builder = new SqlConnectionStringBuilder(connectionString);
                ServerName = builder.DataSource;
                DatabaseName = builder.InitialCatalog;
                OnPropertyChanged(nameof(ConnectionInfo));
                _logger.LogInformation("Connection info: Server={Server}, Database={Database}", ServerName, DatabaseName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error extracting connection info from connection string");
            }
        }

        /// <summary>
        /// The existing credentials are read first so the _existing* fields are set before
        /// SelectExistingValues runs. Vendors and POS systems each come from the cache, then the
        /// validation service, then values built from the enums. Rscs have no enum fallback and may
        /// end up empty.
        /// </summary>
        private async Task LoadReferenceDataAndExistingCredentialsAsync()
        {
            IsBusy = true;
            BusyMessage = "Loading data...";
            var loadedSuccessfully = false;

            try
            {
                _logger.LogInformation("Loading reference data and existing credentials...");

                await LoadExistingCredentialsAsync();

                var vendors = await _referenceDataCache.GetCachedVendorsAsync();
                var posSystems = await _referenceDataCache.GetCachedPosSystemsAsync();
                var rscs = await _referenceDataCache.GetCachedRscsAsync();

                // The cache is only written when the service returns a non-empty list, so the
                // enum-built fallback lists are never cached.
                if (vendors == null || vendors.Count == 0)
                {
                    _logger.LogInformation("Vendors not in cache, loading from API...");
                    vendors = await _storeValidationService.GetVendorsAsync();
                    if (vendors != null && vendors.Count > 0)
                    {
                        await _referenceDataCache.CacheVendorsAsync(vendors);
                    }
                }

                if (vendors == null || vendors.Count == 0)
                {
                    _logger.LogWarning("Vendors API failed, using fallback from enum values");
                    vendors = GetVendorsFromEnum();
                }

                if (posSystems == null || posSystems.Count == 0)
                {
                    _logger.LogInformation("POS Systems not in cache, loading from API...");
                    posSystems = await _storeValidationService.GetPointOfSaleSystemsAsync();
                    if (posSystems != null && posSystems.Count > 0)
                    {
                        await _referenceDataCache.CachePosSystemsAsync(posSystems);
                    }
                }

                if (posSystems == null || posSystems.Count == 0)
                {
                    _logger.LogWarning("POS Systems API failed, using fallback from enum values");
                    posSystems = GetPosSystemsFromEnum();
                }

                // There is no fallback after this step, so a failed Rsc fetch leaves _allRscs
                // empty and RscList stays empty for every vendor.
                if (rscs == null || rscs.Count == 0)
                {
                    _logger.LogInformation("RSCs not in cache, loading from API...");
                    rscs = await _storeValidationService.GetRSCsAsync();
                    if (rscs != null && rscs.Count > 0)
                    {
                        await _referenceDataCache.CacheRscsAsync(rscs);
                    }
                }

                // The bound ObservableCollections are changed on the UI dispatcher because WPF
                // requires collection changes on the thread that owns the bindings. Continuations
                // after the awaits above need not run there.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Vendors.Clear();
                    if (vendors != null)
                    {
                        foreach (var vendor in vendors.OrderBy(v => v.Name))
                        {
                            Vendors.Add(vendor);
                        }
                    }

                    PosSystem.Clear();
                    if (posSystems != null)
                    {
                        foreach (var pos in posSystems.OrderBy(p => p.DisplayName))
                        {
                            PosSystem.Add(pos);
                        }
                    }

                    // _allRscs is assigned before SelectExistingValues because that method calls
                    // UpdateRscList, which filters this list.
                    _allRscs = rscs?.ToList() ?? new List<Rsc>();

                    SelectExistingValues();
                });

                _logger.LogInformation("Reference data loaded: {VendorCount} vendors, {PosCount} POS systems, {RscCount} RSCs",
                    vendors?.Count ?? 0, posSystems?.Count ?? 0, rscs?.Count ?? 0);
                // Reached only if every step above completed, so any exception leaves
                // _loadingComplete reporting false.
                loadedSuccessfully = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading reference data");
                StatusMessage = "Error loading reference data. Please try again.";
                IsStatusError = true;
            }
            finally
            {
                IsBusy = false;
                BusyMessage = string.Empty;
                // The finally block ensures that a waiting TryAutoValidateAndCloseAsync is always
                // released, whether the load succeeded or failed.
                _loadingComplete.TrySetResult(loadedSuccessfully);
            }
        }

        private async Task LoadExistingCredentialsAsync()
        {
            try
            {
                // The service must be initialized before its properties are read. Any failure here
                // is caught below, and the load continues with nothing preselected.
                await _applicationSettingsService.EnsureInitializedAsync();

                var storeNumber = _applicationSettingsService.StoreNumber;
                var storeName = _applicationSettingsService.StoreName;
                var rsc = _applicationSettingsService.RSC;
                // Becomes 0 when no vendor is configured, and 0 means there is no vendor to
                // preselect.
                var vendorId = _applicationSettingsService.LorraBexVendor?.VendorId ?? 0;
                var posType = _applicationSettingsService.PointOfSaleSystem?.PointOfSaleSystemTypeName;

                // A suggested vendor replaces the configured one. The store number is replaced
                // only if a store number was also suggested, and then the configured store name is
                // blanked because it belongs to another store. For example, configured store 0042
                // with vendor 3 and suggested store 0107 with vendor 5 give 0107, vendor 5 and an
                // empty name. The Rsc and POS values still come from the configuration.
                if (_suggestedVendorId > 0)
                {
                    // Start the editor from the database's own store combination instead of the configured one.
                    _logger.LogWarning("Offering the database's own store {SuggestedStore} (vendor {SuggestedVendor}) in place of the configured store {ConfiguredStore} (vendor {ConfiguredVendor})",
                        _suggestedStoreNumber, _suggestedVendorId, storeNumber, vendorId);
                    vendorId = _suggestedVendorId;
                    if (_suggestedStoreNumber != null)
                    {
                        storeNumber = _suggestedStoreNumber;
                        storeName = string.Empty;
                    }
                }

                // The backing fields are written directly, bypassing the StoreNumber setter, so
                // loading neither clears validity nor starts a name lookup.
                if (!string.IsNullOrEmpty(storeNumber))
                {
                    _storeNumber = storeNumber;
                    OnPropertyChanged(nameof(StoreNumber));
                }

                if (!string.IsNullOrEmpty(storeName))
                {
                    _storeName = storeName;
                    OnPropertyChanged(nameof(StoreName));
                }

                if (vendorId > 0)
                {
                    _existingVendorId = vendorId;
                }

                // Both values are kept as read, possibly null, and are only matched later in
                // SelectExistingValues.
                _existingRscCode = rsc;
                _existingPosType = posType;

                _logger.LogInformation("Loaded existing credentials from ApplicationSettingsService - Store: {StoreNumber}, Vendor: {VendorId}, RSC: {RscCode}, POS: {PosType}",
                    storeNumber, _existingVendorId, rsc, posType);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error loading existing credentials from ApplicationSettingsService");
            }
        }

        /// <summary>
        /// Runs on the dispatcher after the lists are filled. It writes backing fields directly so
        /// the setters do not clear the loaded store name or start a lookup. An id or name with no
        /// match leaves that selection empty.
        /// </summary>
        private void SelectExistingValues()
        {
            if (_existingVendorId > 0)
            {
                // The vendor is matched first because UpdateRscList fills RscList for it, and the
                // Rsc match below searches RscList.
                var existingVendor = Vendors.FirstOrDefault(v => v.VendorId == _existingVendorId);
                if (existingVendor != null)
                {
                    _selectedVendor = existingVendor;
                    OnPropertyChanged(nameof(SelectedVendor));
                    OnPropertyChanged(nameof(ShowRscDropdown));
                    UpdateRscList();
                }
            }

            if (!string.IsNullOrEmpty(_existingPosType))
            {
                // POS entries are matched by type name, ignoring case, so a stored "abc" matches
                // an entry named "ABC"; entries with no type name never match.
                var existingPos = PosSystem.FirstOrDefault(p =>
                    p.PointOfSaleSystemTypeName?.Equals(_existingPosType, StringComparison.OrdinalIgnoreCase) == true);
                if (existingPos != null)
                {
                    _selectedPosSystem = existingPos;
                    OnPropertyChanged(nameof(SelectedPosSystem));
                }
            }

            // A stored Rsc code is ignored when the matched vendor does not use Rscs, even if the
            // code exists in _allRscs.
            if (!string.IsNullOrEmpty(_existingRscCode) && ShowRscDropdown)
            {
                var existingRsc = RscList.FirstOrDefault(r =>
                    r.Code?.Equals(_existingRscCode, StringComparison.OrdinalIgnoreCase) == true);
                if (existingRsc != null)
                {
                    _selectedRsc = existingRsc;
                    OnPropertyChanged(nameof(SelectedRsc));
                }
            }

            // The selections were set without using their setters, so the derived properties are
            // refreshed once here.
            OnPropertyChanged(nameof(CanValidate));
            OnPropertyChanged(nameof(CanSave));
        }

        private void UpdateRscList()
        {
            RscList.Clear();
            // The list is always cleared first, so switching to a vendor without RSCs leaves it
            // empty, and SelectedRsc is cleared with it.
            SelectedRsc = null;
            if (SelectedVendor == null || !ShowRscDropdown) return;

            // Only Rscs whose VendorId equals the selected vendor's are listed, ordered by
            // DisplayName. If the vendor has no matching entries, the list stays empty.
            foreach (var rsc in _allRscs.Where(r => r.VendorId == SelectedVendor.VendorId).OrderBy(r => r.DisplayName))
            {
                RscList.Add(rsc);
            }
        }

        /// <summary>
        /// Every enum value except NONE and NO_POS becomes an entry in enum order. The caller later
        /// sorts them by DisplayName.
        /// </summary>
        private List<PointOfSaleSystem> GetPosSystemsFromEnum()
        {
            var posSystems = new List<PointOfSaleSystem>();

            foreach (PointOfSaleSystemTypeEnum pos in Enum.GetValues(typeof(PointOfSaleSystemTypeEnum)))
            {
                if (pos == PointOfSaleSystemTypeEnum.NONE || pos == PointOfSaleSystemTypeEnum.NO_POS)
                    continue;
                posSystems.Add(new PointOfSaleSystem(pos));
            }

            return posSystems;
        }

        /// <summary>
        /// Every enum value except NONE and TEST_VENDOR becomes a Vendor whose id is the numeric
        /// enum value. Its names come from the vendor object built from that value, and NameLong
        /// reuses the short display Name.
        /// </summary>
        private List<Vendor> GetVendorsFromEnum()
        {
            var vendors = new List<Vendor>();

            foreach (VendorTypeEnum vendor in Enum.GetValues(typeof(VendorTypeEnum)))
            {
                if (vendor == VendorTypeEnum.NONE || vendor == VendorTypeEnum.TEST_VENDOR)
                    continue;

                var rsVendor = new LorraBexVendor(vendor);
                vendors.Add(new Vendor
                {
                    VendorId = (int)vendor,
                    Name = rsVendor.Name,
                    NameShort = rsVendor.NameShort,
                    NameLong = rsVendor.Name
                });
            }

            return vendors;
        }

        /// <summary>
        /// Debounces the store name lookup. Each call cancels and disposes the previous token
        /// source, so only the most recent edit outlives the delay. Typing "1", "2" and "3" within
        /// two seconds cancels the first two waits and runs one lookup for "123" two seconds after
        /// the last key.
        /// </summary>
        private void TriggerDebouncedStoreNameLookup()
        {
            _storeNameLookupCts?.Cancel();
            _storeNameLookupCts?.Dispose();
            _storeNameLookupCts = new CancellationTokenSource();
            var token = _storeNameLookupCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(StoreNameLookupDelayMs, token);

                    // The store number and vendor are read after the delay, so the lookup uses the
                    // current values rather than those present when it was triggered.
                    var storeNumber = _storeNumber;
                    var vendorId = _selectedVendor?.VendorId ?? 0;
                    // Nothing is looked up without a store number and a vendor, and the store name
                    // is left as it is.
                    if (string.IsNullOrWhiteSpace(storeNumber) || vendorId == 0)
                        return;

                    await Application.Current.Dispatcher.InvokeAsync(() => IsLookingUpStoreName = true);

                    _logger.LogDebug("Looking up store name for {StoreNumber}, vendor {VendorId}", storeNumber, vendorId);
                    var store = await _storeValidationService.ValidateStoreAsync(storeNumber, vendorId);

                    // The service call is not given the token, so cancellation is checked after it
                    // returns to discard a result that a newer edit has made stale.
                    if (token.IsCancellationRequested) return;

                    // UI-bound properties are updated through the dispatcher because this code
                    // runs on a thread-pool thread. A lookup with no result or an empty name
                    // clears StoreName.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (store != null && !string.IsNullOrEmpty(store.Name))
                        {
                            StoreName = store.Name;
                            _logger.LogDebug("Store name lookup successful: {StoreName}", store.Name);
                        }
                        else
                        {
                            StoreName = string.Empty;
                            _logger.LogDebug("Store name lookup returned no result for {StoreNumber}", storeNumber);
                        }
                        IsLookingUpStoreName = false;
                    });
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error during store name lookup");
                    await Application.Current.Dispatcher.InvokeAsync(() => IsLookingUpStoreName = false);
                }
            }, token);
        }

        /// <summary>
        /// Maps service error text to a user message. The text is lowercased once and tested for
        /// substrings in a fixed order, and the first match wins. "Store 0042 not found" contains
        /// "store" and "not found" and gets the not-found message. "License expired" skips the
        /// earlier tests and gets the expiry message. An unmatched text is shown raw after a fixed
        /// prefix.
        /// </summary>
        private string GetUserFriendlyLicenseError(string errorText, SoftwareLicenseDetailModelDTO license)
        {
            if (string.IsNullOrEmpty(errorText))
                return "An unknown license error occurred.";

            var errorLower = errorText.ToLowerInvariant();

            if (errorLower.Contains("invalid vendorid"))
            {
                return $"The vendor ID ({SelectedVendor?.VendorId}) is not recognized by the licensing system. " +
                       "Please select a valid vendor or contact LorraBex support.";
            }

            if (errorLower.Contains("store") && errorLower.Contains("not found"))
            {
                return $"Store {StoreNumber} was not found for {SelectedVendor?.Name ?? "this vendor"}. " +
                       "Please verify your store number is correct, or contact LorraBex support to register this store.";
            }

            if (errorLower.Contains("invalid organization"))
            {
                return $"The organization for store {StoreNumber} is not properly configured. " +
                       "Please contact LorraBex support.";
            }

            if (errorLower.Contains("rsapplicationid") && errorLower.Contains("invalid"))
            {
                return "The application ID is not recognized. " +
                       "This may be a software configuration issue. Please contact LorraBex support.";
            }

            // Both substrings may appear anywhere and independently; they do not have to be
            // adjacent.
            if (errorLower.Contains("no") && errorLower.Contains("application license found"))
            {
                return $"No AlveTro license was found for store {StoreNumber}. " +
                       "Please contact LorraBex support to set up your license.";
            }

            if (errorLower.Contains("is not licensed"))
            {
                return $"Store {StoreNumber} is not included in your license agreement. " +
                       "Please contact LorraBex support to add this store to your license.";
            }

            if (errorLower.Contains("expired"))
            {
                // Falls back to "unknown date" only when no license object was passed.
                var expDate = license?.ExpirationDate.ToString("MMMM dd, yyyy") ?? "unknown date";
                return $"Your license expired on {expDate}. Please contact LorraBex support to renew.";
            }

            if (errorLower.Contains("inactive") || errorLower.Contains("suspended") || errorLower.Contains("disabled"))
            {
                return "Your license is currently inactive or suspended. Please contact LorraBex support.";
            }

            if (errorLower.Contains("pc count") || errorLower.Contains("device limit") ||
                (errorLower.Contains("computer") && errorLower.Contains("limit")))
            {
                // Reports 0 devices when no license object was passed.
                var maxDevices = license?.PCCount ?? 0;
                return $"The maximum number of devices ({maxDevices}) for this license has been reached. " +
                       "Please contact LorraBex support to increase your device limit.";
            }

            return $"License validation failed: {errorText}";
        }

        private bool CanExecuteValidateLicense(object? _) => CanValidate && !IsValidating;

        /// <summary>
        /// Runs the store lookup, an internet check, and the license request in that order,
        /// followed by checks on the error text, the expiration date and the IsValid flag. Each
        /// failure sets an error status, clears the relevant flag and returns, and the finally
        /// block always clears the busy state. A store that passes but a license that fails leaves
        /// StoreIsValid true and LicenseValidated false, so CanSave stays false.
        /// </summary>
        private async Task ExecuteValidateLicenseAsync(object? parameter)
        {
            IsValidating = true;
            IsBusy = true;
            BusyMessage = "Validating store and license...";
            StatusMessage = "Validating...";
            IsStatusError = false;

            try
            {
                _logger.LogInformation("Validating store {StoreNumber} with vendor {VendorId}", StoreNumber, SelectedVendor?.VendorId);

                // The non-null assertion relies on CanValidate, which requires a selected vendor
                // before this command can run or be auto-run.
                var lookup = await _storeValidationService.LookupStoreAsync(StoreNumber, SelectedVendor!.VendorId);
                var store = lookup.Store;

                if (store == null)
                {
                    // A connectivity failure is reported as one, not as a verdict on the store number.
                    StatusMessage = lookup.Outcome == StoreLookupOutcome.Unreachable
                        ? $"Couldn't reach LorraBex to check store {StoreNumber}. Check your internet connection and click Validate Store & License again."
                        : $"Store {StoreNumber} not found for {SelectedVendor.Name}. Please verify your store number.";
                    IsStatusError = true;
                    StoreIsValid = false;
                    return;
                }

                // Without a name from the service, the store shows as "Store " plus its number,
                // for example "Store 0042".
                StoreName = store.Name ?? $"Store {StoreNumber}";
                StoreIsValid = true;
                _logger.LogInformation("Store validated: {StoreName}", StoreName);

                StatusMessage = "Checking internet connection...";
                var internetAvailable = await _storeValidationService.IsInternetAvailableAsync();
                if (!internetAvailable)
                {
                    StatusMessage = "No internet connection available. Please check your network connection and try again.";
                    IsStatusError = true;
                    LicenseValidated = false;
                    _logger.LogWarning("Internet connection check failed during license validation");
                    return;
                }

                StatusMessage = "Checking license...";

                // A new PCGUID is generated on every validation and is not stored by this class.
                var licenseRequest = new ApplicationLicenseRequestModel
                {
                    StoreNumber = StoreNumber,
                    VendorId = SelectedVendor.VendorId,
                    PCGUID = Guid.NewGuid().ToString(),
                    PCName = Environment.MachineName,
                    RSApplicationId = "MM",
                    ValuesDictionary = new Dictionary<string, string>
                    {
                        { "MACHINENAME", Environment.MachineName },
                        { "MMLEVEL", "3" }
                    }
                };

                _logger.LogInformation("Calling GetApplicationLicenseAsync for store {StoreNumber}, vendor {VendorId}, RSApplicationId: {AppId}",
                    StoreNumber, SelectedVendor.VendorId, licenseRequest.RSApplicationId);

                SoftwareLicenseDetailModelDTO? licenseResponse = null;
                // The inner catch reports an exception from the license call as a server contact
                // error, apart from the general validation error caught below.
                try
                {
                    licenseResponse = await _apiClientService.GetApplicationLicenseAsync(licenseRequest);
                }
                catch (Exception apiEx)
                {
                    _logger.LogError(apiEx, "Exception calling GetApplicationLicenseAsync for store {StoreNumber}", StoreNumber);
                    StatusMessage = $"Error contacting licensing server: {apiEx.Message}";
                    IsStatusError = true;
                    LicenseValidated = false;
                    return;
                }

                // A null response gets its own retry message instead of being treated as an
                // invalid license.
                if (licenseResponse == null)
                {
                    _logger.LogWarning("GetApplicationLicenseAsync returned null for store {StoreNumber}. This typically indicates: server unreachable, HTTP error, or deserialization failure.", StoreNumber);
                    StatusMessage = "Unable to contact licensing server. The server may be temporarily unavailable. Please try again in a few minutes.";
                    IsStatusError = true;
                    LicenseValidated = false;
                    return;
                }

                _logger.LogInformation("Received license response - ErrorText: {ErrorText}, ExpirationDate: {ExpDate}, IsValid: {IsValid}",
                    licenseResponse.ErrorText ?? "(none)",
                    licenseResponse.ExpirationDate,
                    licenseResponse.IsValid);

                // Any non-empty error text fails validation, even if the other fields of the
                // response look valid.
                if (!string.IsNullOrEmpty(licenseResponse.ErrorText))
                {
                    StatusMessage = GetUserFriendlyLicenseError(licenseResponse.ErrorText, licenseResponse);
                    IsStatusError = true;
                    LicenseValidated = false;
                    return;
                }

                // The check compares against today's local date at midnight, so a license that
                // expires today still passes and one that expired yesterday fails.
                if (licenseResponse.ExpirationDate < DateTime.Now.Date)
                {
                    StatusMessage = $"Your license expired on {licenseResponse.ExpirationDate:MMMM dd, yyyy}. Please contact LorraBex support to renew.";
                    IsStatusError = true;
                    LicenseValidated = false;
                    return;
                }

                if (!licenseResponse.IsValid)
                {
                    // A response marked invalid is explained by its status string. "EXPIRED" and
                    // "CONNECT" get specific messages, and any other status is shown verbatim.
                    var statusDescription = licenseResponse.LicenseStatus switch
                    {
                        "EXPIRED" => $"Your license has expired ({licenseResponse.ExpirationDate:MM/dd/yyyy}). Please contact LorraBex support to renew.",
                        "CONNECT" => "License validation requires a connection update. Please try again.",
                        _ => $"License is not in a valid state. Status: {licenseResponse.LicenseStatus}"
                    };
                    StatusMessage = statusDescription;
                    IsStatusError = true;
                    LicenseValidated = false;
                    return;
                }

                // Reached only after every check has passed. The license is stored before the flag
                // is set, and the status line shows its expiry and store count.
                ValidatedLicense = licenseResponse;
                LicenseValidated = true;
                StatusMessage = $"License validated! Expires: {licenseResponse.ExpirationDate:MM/dd/yyyy}, Store Count: {licenseResponse.StoreCount}";
                IsStatusError = false;
                _logger.LogInformation("License validated successfully - Expires: {ExpirationDate}", licenseResponse.ExpirationDate);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating store/license");
                // An unexpected exception anywhere in the sequence shows its message and leaves
                // the license unvalidated.
                StatusMessage = $"Validation error: {ex.Message}";
                IsStatusError = true;
                LicenseValidated = false;
            }
            finally
            {
                IsValidating = false;
                IsBusy = false;
                BusyMessage = string.Empty;
            }
        }

        /// <summary>
        /// CanSave is checked again here, so the method does nothing when called directly while
        /// validation is incomplete. A failed save shows its error and leaves the dialog open with
        /// DialogResult unchanged. DialogResult becomes true only after the settings were written.
        /// </summary>
        private async Task ExecuteSaveAsync(object? parameter)
        {
            if (!CanSave) return;

            try
            {
                _logger.LogInformation("Saving store configuration - Store: {StoreNumber}, Vendor: {VendorId}", StoreNumber, SelectedVendor?.VendorId);

                await SaveCredentialsToDatabaseAsync();

                DialogResult = true;
                CloseAction?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving store configuration");
                StatusMessage = $"Error saving: {ex.Message}";
                IsStatusError = true;
            }
        }

        /// <summary>
        /// Closes with a negative result and leaves the settings untouched.
        /// </summary>
        private void ExecuteCancel(object? parameter)
        {
            DialogResult = false;
            CloseAction?.Invoke();
        }

        /// <summary>
        /// Closes with a negative result, and the BackToDatabaseSelection flag tells the caller to
        /// return to database selection instead of treating this as a plain cancel.
        /// </summary>
        private void ExecuteBackToDatabaseSelection(object? parameter)
        {
            _logger.LogInformation("User requested to return to database selection");
            DialogResult = false;
            BackToDatabaseSelection = true;
            CloseAction?.Invoke();
        }

        /// <summary>
        /// Makes the confirmed store combination the record the database itself holds.
        /// </summary>
        private async Task WriteConfirmedIdentityToAboutAsync()
        {
            var connectionString = _connectionStringProvider.ActiveConnectionString;
            // With no connection, no store number or no vendor there is nothing to record, so this
            // step is skipped silently.
            if (string.IsNullOrWhiteSpace(connectionString)
                || string.IsNullOrWhiteSpace(StoreNumber)
                || SelectedVendor == null)
            {
                return;
            }

            try
            {
                // The connection is disposed when this scope ends, including when the write
                // throws.
                await using var connection = new SqlConnection(connectionString);
                await AboutIdentityWriter.UpsertIdentityAsync(connection, StoreNumber, SelectedVendor.VendorId);

                _logger.LogInformation("Recorded the confirmed store {StoreNumber} (vendor {VendorId}) in About", StoreNumber, SelectedVendor.VendorId);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so the save that called this method still
                // completes and closes the dialog.
                _logger.LogWarning(ex, "Could not record the confirmed store in About");
            }
        }

        /// <summary>
        /// The order matters: the schema and the settings table are ensured before any setting is
        /// assigned, and the About record is written last. The vendor is stored as the enum type
        /// cast from VendorId. The Rsc and POS values are assigned only when something is selected,
        /// so an empty selection leaves the service's existing values in place.
        /// </summary>
        private async Task SaveCredentialsToDatabaseAsync()
        {
            try
            {
                // Bootstrap the schema before writing settings.
                await EnsureDatabaseSchemaAsync();
                await _applicationSettingsService.EnsureTableExistsAsync();

                _applicationSettingsService.StoreNumber = StoreNumber;
                _applicationSettingsService.StoreName = StoreName;

                if (SelectedVendor != null)
                {
                    _applicationSettingsService.LorraBexVendor = new LorraBexVendor((VendorTypeEnum)SelectedVendor.VendorId);
                }

                if (SelectedRsc != null)
                {
                    _applicationSettingsService.RSC = SelectedRsc.Code;
                }

                if (SelectedPosSystem != null)
                {
                    _applicationSettingsService.PointOfSaleSystem = SelectedPosSystem;
                }

                _logger.LogInformation("Store credentials saved to ApplicationSettingsService");

                // Record the store combination just confirmed with licensing in the database's About row.
                await WriteConfirmedIdentityToAboutAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving credentials to ApplicationSettingsService");
                // The exception is rethrown so ExecuteSaveAsync can show it and keep the dialog
                // open.
                throw;
            }
        }

        /// <summary>
        /// Initializes the schema on the active database using the chosen store, vendor, optional
        /// Rsc code and numeric POS type. A missing connection, vendor or POS system only logs a
        /// warning, and the save continues without a schema bootstrap.
        /// </summary>
        private async Task EnsureDatabaseSchemaAsync()
        {
            var connectionString = _connectionStringProvider.ActiveConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                _logger.LogWarning("EnsureDatabaseSchemaAsync: no active connection string; skipping schema bootstrap");
                return;
            }

            if (SelectedVendor == null || SelectedPosSystem == null)
            {
                _logger.LogWarning("EnsureDatabaseSchemaAsync: vendor or POS not selected; skipping schema bootstrap");
                return;
            }

            try
            {
                await _databaseCreatorService.EnsureDatabaseSchemaInitializedAsync(
                    connectionString,
                    StoreNumber,
                    StoreName,
                    SelectedVendor.VendorId,
                    SelectedVendor.Name,
                    SelectedRsc?.Code,
                    (int)SelectedPosSystem.PointOfSaleSystemType,
                    SelectedPosSystem.PointOfSaleSystemTypeName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "EnsureDatabaseSchemaAsync: failed to bootstrap schema on existing database");
                // Rethrowing aborts the save before any setting is written, because
                // SaveCredentialsToDatabaseAsync calls this method first.
                throw;
            }
        }

        /// <summary>
        /// Returns true only if the load succeeded, no context message is set, the required fields
        /// are filled, validation passes, CloseAction is set, and the save completes with
        /// DialogResult true. Every exception is caught and reported as false.
        /// </summary>
        public async Task<bool> TryAutoValidateAndCloseAsync()
        {
            try
            {
                // Wait for reference data to finish loading; loading is started from the constructor.
                if (!await _loadingComplete.Task)
                {
                    _logger.LogInformation("Auto-validation skipped: reference data loading failed");
                    return false;
                }

                if (!string.IsNullOrEmpty(ContextMessage))
                {
                    _logger.LogInformation("Auto-validation skipped: window opened with specific failure context — user must review and re-validate");
                    return false;
                }

                if (!CanValidate)
                {
                    _logger.LogInformation("Auto-validation skipped: required fields not populated (StoreNumber={StoreNumber}, Vendor={Vendor}, POS={POS})",
                        StoreNumber, SelectedVendor?.VendorId, SelectedPosSystem?.PointOfSaleSystemType);
                    return false;
                }

                _logger.LogInformation("Auto-validation starting: all fields populated, attempting automatic license validation");
                // The validation method is called directly rather than through the command, so the
                // command's CanExecute check is not applied.
                await ExecuteValidateLicenseAsync(null);

                if (!CanSave)
                {
                    _logger.LogInformation("Auto-validation completed but license not valid - user must intervene");
                    return false;
                }

                if (CloseAction == null)
                {
                    _logger.LogWarning("Auto-validation succeeded but CloseAction is null - cannot auto-close");
                    return false;
                }

                _logger.LogInformation("Auto-validation succeeded - auto-saving and closing");
                await ExecuteSaveAsync(null);
                // ExecuteSaveAsync catches its own errors, so a failed save surfaces here as a
                // DialogResult that is still false.
                return DialogResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Auto-validation failed with exception");
                return false;
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Callers raising events for
        /// dependent properties such as CanSave pass the name explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
