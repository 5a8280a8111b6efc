#nullable disable warnings

using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Data.Entities.Models;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Enums;
using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// View model for Create New Database dialog
/// </summary>
public class CreateNewDatabaseViewModel : INotifyPropertyChanged
{
    private readonly ILogger<CreateNewDatabaseViewModel> _logger;
    private readonly IStoreValidationService _storeValidationService;
    private readonly IReferenceDataCacheService _referenceDataCache;
    private readonly AlveTro.Services.IApiClientService _apiClientService;
    /// <summary>
    /// Starts empty, so name checks made before InitializeAsync find no conflicts.
    /// </summary>
    private IReadOnlyList<string> _existingDatabases = Array.Empty<string>();
    private List<Rsc> _allRscs = new();

    public CreateNewDatabaseViewModel(
        ILogger<CreateNewDatabaseViewModel> logger,
        IStoreValidationService storeValidationService,
        IReferenceDataCacheService referenceDataCache,
        AlveTro.Services.IApiClientService apiClientService)
    {
        _logger = logger;
        _storeValidationService = storeValidationService;
        _referenceDataCache = referenceDataCache;
        _apiClientService = apiClientService;
        
        Vendors = new ObservableCollection<Vendor>();
        PosSystem = new ObservableCollection<PointOfSaleSystem>();
        RscList = new ObservableCollection<Rsc>();
        // The OK button is enabled through this predicate. Setters that feed CanProceed call
        // CommandManager.InvalidateRequerySuggested so WPF re-evaluates it.
        OkCommand = new RelayCommand(ExecuteOk, _ => CanProceed);
        CancelCommand = new RelayCommand(ExecuteCancel);
        // Disabled while a check runs and after success, so a validated license cannot be
        // re-checked until a reset clears LicenseValidated.
        ValidateLicenseCommand = new AsyncRelayCommand(ExecuteValidateLicenseAsync, _ => CanValidateLicense);
        
        // Navigation commands for welcome screen buttons
        NavigateToConnectCommand = new RelayCommand(p => NavigateAndClose(DatabaseScreenNavigation.ConnectToDatabase, p));
        // Each navigation button records its target and closes the dialog through the same path as
        // Cancel.
        NavigateToRestoreCommand = new RelayCommand(p => NavigateAndClose(DatabaseScreenNavigation.RestoreBackup, p));
        NavigateToDemoCommand = new RelayCommand(p => NavigateAndClose(DatabaseScreenNavigation.DemoDatabase, p));
    }

    /// <summary>
    /// Initialize from WelcomeScreen data
    /// </summary>
    public async Task InitializeAsync(string serverName, bool useWindowsAuth, string userName, 
        string password, IReadOnlyList<string> existingDatabases,
        string preStoreNumber = null, string preStoreName = null,
        int? preVendorId = null, string preRscCode = null, int? prePosSystemId = null)
    {
        _useWindowsAuthentication = useWindowsAuth;
        _existingDatabases = existingDatabases;
        
        // Show busy indicator while loading data
        IsBusy = true;
        BusyMessage = "Loading reference data...";
        
        try
        {
            // Load reference data (vendors, POS systems) from API
            await LoadReferenceDataAsync();
            
            // Apply preserved selections AFTER data is loaded
            if (preVendorId.HasValue)
                SelectedVendor = Vendors.FirstOrDefault(v => v.VendorId == preVendorId.Value);
            // Applied after the vendor because setting SelectedVendor auto-selects the first RSC;
            // this overrides that default. The code comparison ignores case.
            if (!string.IsNullOrWhiteSpace(preRscCode))
                SelectedRsc = RscList.FirstOrDefault(r => r.Code.Equals(preRscCode, StringComparison.OrdinalIgnoreCase));
            if (prePosSystemId.HasValue)
            {
                // The stored integer is cast straight to the enum and matched by
                // PointOfSaleSystemType, not by list position.
                var posType = (Common.Enums.PointOfSaleSystemTypeEnum)prePosSystemId.Value;
                SelectedPosSystem = PosSystem.FirstOrDefault(p => p.PointOfSaleSystemType == posType);
            }
            // Each of these setters starts a store lookup and name regeneration. A StoreName set
            // here can still be replaced when that lookup completes.
            if (!string.IsNullOrWhiteSpace(preStoreNumber))
                StoreNumber = preStoreNumber;
            if (!string.IsNullOrWhiteSpace(preStoreName))
                StoreName = preStoreName;
            
            // Reads existingDatabases.Count, so a null list throws here, and the catch below only
            // logs it.
            _logger.LogInformation("CreateNewDatabaseViewModel initialized for server {Server} with {DbCount} existing databases", 
                serverName, existingDatabases.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing CreateNewDatabaseViewModel");
        }
        finally
        {
            // Runs on success and failure alike. IsBusy is shared with the store and license
            // checks, so whichever of them finishes first clears the indicator.
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    #region Properties

    /// <summary>
    /// Available vendors from API
    /// </summary>
    public ObservableCollection<Vendor> Vendors { get; }
    
    /// <summary>
    /// Available POS systems (full enum from API)
    /// </summary>
    public ObservableCollection<PointOfSaleSystem> PosSystem { get; }

    /// <summary>
    /// Available RSC options filtered by selected vendor
    /// </summary>
    public ObservableCollection<Rsc> RscList { get; }

    /// <summary>
    /// Command to execute OK
    /// </summary>
    public ICommand OkCommand { get; }

    /// <summary>
    /// Command to cancel
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Command to validate license
    /// </summary>
    public ICommand ValidateLicenseCommand { get; }

    /// <summary>
    /// Command to navigate to Connect to an Existing Database screen
    /// </summary>
    public ICommand NavigateToConnectCommand { get; }

    /// <summary>
    /// Command to navigate to Restore From Backup screen
    /// </summary>
    public ICommand NavigateToRestoreCommand { get; }

    /// <summary>
    /// Command to navigate to Load Demo Database screen
    /// </summary>
    public ICommand NavigateToDemoCommand { get; }

    /// <summary>
    /// Dialog result - true if user clicked OK and database was created
    /// </summary>
    public bool DialogResult { get; private set; }
    
    /// <summary>
    /// The navigation target requested by the user (for welcome screen buttons)
    /// </summary>
    public DatabaseScreenNavigation NavigationRequest { get; private set; }
    
    /// <summary>
    /// True when launched from the application startup welcome screen.
    /// </summary>
    public bool IsStartupFlow { get; set; }
    
    /// <summary>
    /// Command to view support scripts
    /// </summary>
    public ICommand SupportScriptsCommand { get; set; }
    
    /// <summary>
    /// Command to launch diagnostics
    /// </summary>
    public ICommand LaunchDiagnosticsCommand { get; set; }
    
    /// <summary>
    /// Command to submit issue
    /// </summary>
    public ICommand SubmitIssueCommand { get; set; }

    /// <summary>
    /// Defaults to true until InitializeAsync supplies the real mode; ExecuteOk uses it only to
    /// decide whether to log a warning.
    /// </summary>
    private bool _useWindowsAuthentication = true;
    
    private string _databaseName = string.Empty;
    private bool _isManuallyEditingDatabaseName = false;

    /// <summary>
    /// Database name field (editable)
    /// </summary>
    public string DatabaseName
    {
        get => _databaseName;
        set
        {
            // A change only counts as a manual edit when the value differs and no auto-generation
            // is running. Once the flag is set, nothing shown clears it, so later field changes
            // stop regenerating the name for the rest of the dialog.
            if (value != _databaseName && !_isAutoGeneratingDatabaseName)
            {
                _isManuallyEditingDatabaseName = true;
            }
            _databaseName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanProceed));
            CheckDatabaseNameAvailability();
        }
    }

    /// <summary>
    /// Message about database name availability
    /// </summary>
    private string _databaseNameAvailabilityMessage = string.Empty;
    public string DatabaseNameAvailabilityMessage
    {
        get => _databaseNameAvailabilityMessage;
        set { _databaseNameAvailabilityMessage = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Indicates if the database name is available
    /// </summary>
    private bool _isDatabaseNameAvailable = false;
    public bool IsDatabaseNameAvailable_
    {
        get => _isDatabaseNameAvailable;
        set
        {
            _isDatabaseNameAvailable = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanProceed));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Indicates if there's an error with the database name
    /// </summary>
    public bool IsDatabaseNameError => !string.IsNullOrEmpty(DatabaseNameAvailabilityMessage) && !IsDatabaseNameAvailable_;

    private string _storeNumber = string.Empty;
    
    /// <summary>
    /// Store Number field - required for API validation
    /// Changing this after validation will reset StoreIsValid
    /// </summary>
    public string StoreNumber
    {
        get => _storeNumber;
        set
        {
            _storeNumber = value;
            // This writes the backing field directly, so no StoreIsValid notification is raised
            // here. The StoreIsValid property setter in ValidateStoreAsync raises the
            // notifications once the lookup settles.
            _storeIsValid = false; // Reset validation when store number changes
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanProceed));
            
            // Reset license validation when store number changes
            ResetLicenseValidation();
            
            // Trigger store validation to look up store name from API
            ValidateStoreAsync();
            
            // Auto-generate database name if not manually edited
            if (!_isManuallyEditingDatabaseName)
            {
                // The name is generated immediately from the current StoreName. When the lookup
                // later sets StoreName, that setter regenerates the name again.
                GenerateDatabaseName();
            }
        }
    }

    private string _storeName = string.Empty;
    
    /// <summary>
    /// Store Name field - required for database name generation
    /// </summary>
    public string StoreName
    {
        get => _storeName;
        set
        {
            _storeName = value;
            OnPropertyChanged();
            
            // Auto-generate database name if not manually edited
            if (!_isManuallyEditingDatabaseName)
            {
                GenerateDatabaseName();
            }
        }
    }

    private Vendor _selectedVendor;
    
    /// <summary>
    /// Selected Vendor - changing this after validation will reset StoreIsValid
    /// </summary>
    public Vendor SelectedVendor
    {
        get => _selectedVendor;
        set
        {
            _selectedVendor = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanProceed));
            OnPropertyChanged(nameof(ShowRscDropdown));
            
            // Filter RSC list based on selected vendor (Ftp Only/Coop only)
            UpdateRscList();
            
            _storeIsValid = false; // Reset validation when vendor changes
            
            // Reset license validation when vendor changes
            ResetLicenseValidation();
            
            // Trigger store validation immediately when vendor changes
            ValidateStoreAsync();
            
            // Auto-generate database name if not manually edited
            if (!_isManuallyEditingDatabaseName)
            {
                GenerateDatabaseName();
            }
        }
    }

    private Rsc _selectedRsc;
    
    /// <summary>
    /// Selected RSC (FTP Only/Coop vendors only) - sub-category/RSC code from API
    /// </summary>
    public Rsc SelectedRsc
    {
        get => _selectedRsc;
        set
        {
            _selectedRsc = value;
            OnPropertyChanged();
        }
    }

    private PointOfSaleSystem _selectedPosSystem;
    
    /// <summary>
    /// Selected POS System from API - changing this resets license validation
    /// </summary>
    public PointOfSaleSystem SelectedPosSystem
    {
        get => _selectedPosSystem;
        set
        {
            _selectedPosSystem = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanProceed));
            
            // Reset license validation when POS system changes
            ResetLicenseValidation();
            
            // Auto-generate database name if not manually edited
            if (!_isManuallyEditingDatabaseName)
            {
                GenerateDatabaseName();
            }
        }
    }

    private bool _storeIsValid;
    
    /// <summary>
    /// Indicates if store number is valid
    /// </summary>
    public bool StoreIsValid 
    { 
        get => _storeIsValid; 
        set 
        { 
            _storeIsValid = value; 
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanProceed));
            OnPropertyChanged(nameof(CanValidateLicense));
            CommandManager.InvalidateRequerySuggested();
        } 
    }

    /// <summary>
    /// Show RSC dropdown only for specific vendors (Ftp Only = 1, Coop = 3)
    /// </summary>
    public bool ShowRscDropdown => SelectedVendor != null &&
                                 (SelectedVendor.VendorId == 1 || SelectedVendor.VendorId == 3);

    private bool _isValidating;
    private int _storeValidationVersion;
    
    /// <summary>
    /// Indicates if store validation is in progress
    /// </summary>
    public bool IsValidating
    {
        get => _isValidating;
        set { _isValidating = value; OnPropertyChanged(); }
    }

    private bool _isBusy;
    /// <summary>
    /// Indicates if the view model is busy and operations should be disabled
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; OnPropertyChanged(); }
    }

    private string _busyMessage = string.Empty;
    /// <summary>
    /// Message to display when the view model is busy
    /// </summary>
    public string BusyMessage
    {
        get => _busyMessage;
        set { _busyMessage = value; OnPropertyChanged(); }
    }

    private string _storeInfoStatusMessage = string.Empty;
    /// <summary>
    /// Status message for store validation from API
    /// </summary>
    public string StoreInfoStatusMessage
    {
        get => _storeInfoStatusMessage;
        set { _storeInfoStatusMessage = value; OnPropertyChanged(); }
    }

    private bool _isStoreInfoError;
    /// <summary>
    /// Indicates if there's an error in store validation
    /// </summary>
    public bool IsStoreInfoError
    {
        get => _isStoreInfoError;
        set { _isStoreInfoError = value; OnPropertyChanged(); }
    }
    
    /// <summary>
    /// Indicates if OK button should be enabled (all required fields filled, name available and license validated)
    /// </summary>
    public bool CanProceed => !string.IsNullOrWhiteSpace(DatabaseName) &&
                          !string.IsNullOrWhiteSpace(StoreNumber) &&
                          SelectedVendor != null &&
                          SelectedPosSystem != null && (int)SelectedPosSystem.PointOfSaleSystemType > 0 &&
                          IsDatabaseNameAvailable_ &&
                          LicenseValidated;

    private bool _licenseValidated;
    
    /// <summary>
    /// Indicates if license has been validated for the current store/vendor/rsc combination
    /// </summary>
    public bool LicenseValidated
    {
        get => _licenseValidated;
        set
        {
            _licenseValidated = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanProceed));
            OnPropertyChanged(nameof(CanValidateLicense));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private bool _isValidatingLicense;
    
    /// <summary>
    /// Indicates if license validation is in progress
    /// </summary>
    public bool IsValidatingLicense
    {
        get => _isValidatingLicense;
        set
        {
            _isValidatingLicense = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanValidateLicense));
        }
    }

    private SoftwareLicenseDetailModelDTO _validatedLicense;
    
    /// <summary>
    /// Validated license details from API
    /// </summary>
    public SoftwareLicenseDetailModelDTO ValidatedLicense
    {
        get => _validatedLicense;
        set
        {
            _validatedLicense = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LicenseExpirationDisplay));
        }
    }

    private string _licenseStatusMessage = string.Empty;
    
    /// <summary>
    /// Status message for license validation
    /// </summary>
    public string LicenseStatusMessage
    {
        get => _licenseStatusMessage;
        set { _licenseStatusMessage = value; OnPropertyChanged(); }
    }

    private bool _isLicenseError;
    
    /// <summary>
    /// Indicates if there's an error in license validation
    /// </summary>
    public bool IsLicenseError
    {
        get => _isLicenseError;
        set { _isLicenseError = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Display text for license expiration date
    /// </summary>
    public string LicenseExpirationDisplay => ValidatedLicense != null 
        ? $"Expires: {ValidatedLicense.ExpirationDate:MM/dd/yyyy}"
        : string.Empty;

    /// <summary>
    /// Indicates if license validation can be performed
    /// </summary>
    public bool CanValidateLicense =>
        !string.IsNullOrWhiteSpace(StoreNumber) &&
        StoreNumber.All(char.IsDigit) &&
        SelectedVendor != null &&
        SelectedPosSystem != null && (int)SelectedPosSystem.PointOfSaleSystemType > 0 &&
        !IsValidatingLicense &&
        !LicenseValidated;

    #endregion

    #region Commands Execution

    private void ExecuteOk(object parameter)
    {
        // Re-checked here because the command can be invoked even when the button state is stale.
        if (!CanProceed) return;
        
        if (!_useWindowsAuthentication)
        {
            // SQL authentication is allowed and only logged. DialogResult is still set to true.
            _logger.LogWarning("User creating database with SQL Server Authentication");
        }
        
        DialogResult = true;
        CloseWindow(parameter);
    }
    
    private void ExecuteCancel(object parameter)
    {
        DialogResult = false;
        CloseWindow(parameter);
    }
    
    /// <summary>
    /// Navigates to a welcome screen action and closes the dialog.
    /// </summary>
    private void NavigateAndClose(DatabaseScreenNavigation target, object parameter)
    {
        // Set before closing so the caller can read the target once ShowDialog returns.
        NavigationRequest = target;
        DialogResult = false;
        CloseWindow(parameter);
    }
    
    private static void CloseWindow(object parameter)
    {
        // A parameter that is not a Window changes only the view model's result and leaves the
        // window open.
        if (parameter is Window window)
        {
            window.DialogResult = true;
            window.Close();
        }
    }

    /// <summary>
    /// Validates store number from API when it changes or vendor changes
    /// </summary>
    private async void ValidateStoreAsync()
    {
        var version = ++_storeValidationVersion;
        // Only validate if we have required fields
        if (string.IsNullOrWhiteSpace(StoreNumber) || SelectedVendor == null)
        {
            StoreIsValid = false;
            StoreInfoStatusMessage = string.Empty;
            return;
        }

        IsBusy = true;
        BusyMessage = "Validating store information from API...";
        IsValidating = true;
        StoreInfoStatusMessage = "Validating store information from API...";
        IsStoreInfoError = false;

        try
        {
            // Check if store number is valid format (only digits)
            if (string.IsNullOrWhiteSpace(StoreNumber) || !StoreNumber.All(char.IsDigit))
            {
                StoreIsValid = false;
                StoreInfoStatusMessage = "Store number must contain only digits";
                IsStoreInfoError = true;
                return;
            }

            // Check if Internet is available
            var internetAvailable = await _storeValidationService.IsInternetAvailableAsync();
            if (version != _storeValidationVersion) return;
            if (!internetAvailable)
            {
                // Offline: allow store with a generic name
                StoreIsValid = true;
                StoreName = $"Store {StoreNumber}";
                StoreInfoStatusMessage = "Offline - using store number without API validation";
                IsStoreInfoError = false;
                _logger.LogWarning("Internet not available, allowing store {StoreNumber} without API validation", StoreNumber);
                return;
            }

            // Look up the store against the API for the selected vendor, so we can
            // tell "not found" apart from "API unreachable" and handle each differently
            var lookup = await _storeValidationService.LookupStoreAsync(StoreNumber, SelectedVendor.VendorId);
            if (version != _storeValidationVersion) return;

            // A returned store wins regardless of Outcome. A null Name falls back to the same
            // "Store {number}" placeholder used offline.
            if (lookup.Store is { } validStore)
            {
                StoreIsValid = true;
                StoreName = validStore.Name ?? $"Store {StoreNumber}";
                StoreInfoStatusMessage = $"Store {StoreNumber} validated: {StoreName}";
                IsStoreInfoError = false;
                _logger.LogInformation("Store {StoreNumber} validated successfully: {StoreName}",
                    StoreNumber, StoreName);
            }
            else if (lookup.Outcome == AlveTro.Services.StoreLookupOutcome.Unreachable)
            {
                // We have internet but couldn't reach the directory - don't block the
                // user; keep their store number and let them continue without the lookup
                StoreIsValid = true;
                StoreName = $"Store {StoreNumber}";
                StoreInfoStatusMessage = "Couldn't reach LorraBex - using store number without API validation";
                IsStoreInfoError = false;
                _logger.LogWarning("LorraBex did not answer; allowing store {StoreNumber} without API validation",
                    StoreNumber);
            }
            else
            {
                StoreIsValid = false;
                StoreInfoStatusMessage = $"Store {StoreNumber} not found in system for {SelectedVendor.Name}";
                IsStoreInfoError = true;
                _logger.LogWarning("Store {StoreNumber} not found for vendor {VendorId}", StoreNumber, SelectedVendor.VendorId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating store {StoreNumber}", StoreNumber);
            if (version != _storeValidationVersion) return;
            // On error, still allow with store number but warn user
            StoreIsValid = true;
            StoreName = $"Store {StoreNumber}";
            StoreInfoStatusMessage = $"Validation error - using store number: {ex.Message}";
            IsStoreInfoError = false;
        }
        finally
        {
            // Always clears the busy and validating flags, including on the early returns for bad
            // format and offline.
            IsValidating = false;
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    /// <summary>
    /// Generates database name dynamically from current field values
    /// </summary>
    private void GenerateDatabaseName()
    {
        // A name is produced only when store number, vendor and a POS type above zero are all
        // present. Otherwise the existing DatabaseName is kept as it is.
        if (!string.IsNullOrWhiteSpace(StoreNumber) && 
            SelectedVendor != null && 
            SelectedPosSystem != null && (int)SelectedPosSystem.PointOfSaleSystemType > 0)
        {
            // Clean store name to ensure SQL Server compatibility
            var cleanStoreName = CleanNameForDatabase(StoreName);
            // Client Requirements: format {Vendor}_{StoreCode}_{StoreName}_{POSSystem}
            var cleanVendorName = CleanNameForDatabase(SelectedVendor.NameShort);
            var cleanPosSystemName = CleanNameForDatabase(SelectedPosSystem.DisplayName);
            
            // Example: NameShort "AB", store "1234", store name "Joe's Market #5", POS DisplayName
            // "Reg Pro" give "AB_1234_JoesMarket5_RegPro".
            var baseDatabaseName = $"{cleanVendorName}_{StoreNumber}_{cleanStoreName}_{cleanPosSystemName}";
            
            // Check if this name exists and add suffix only if needed
            var finalDatabaseName = GetAvailableDatabaseName(baseDatabaseName);
            
            // Raise the flag around the assignment so the DatabaseName setter treats this write as
            // generated, not typed. The finally lowers it even if a handler of the change
            // notification throws; otherwise every later user edit would be taken as generated.
            _isAutoGeneratingDatabaseName = true;
            try
            {
                DatabaseName = finalDatabaseName;
            }
            finally
            {
                _isAutoGeneratingDatabaseName = false;
            }
            _logger.LogInformation("Generated database name: {DatabaseName} (base: {BaseName})", finalDatabaseName, baseDatabaseName);
        }
    }

    private bool _isAutoGeneratingDatabaseName = false;

    /// <summary>
    /// Gets an available database name by testing the base name first.
    /// Appends a suffix only if the name is already taken.
    /// </summary>
    private string GetAvailableDatabaseName(string baseName)
    {
        // Uniqueness is checked against the list captured at InitializeAsync, not re-queried from
        // the server.
        string result = Common.Helper.DatabaseNameBuilder.MakeUnique(baseName, _existingDatabases);
        if (result != baseName)
            _logger.LogInformation("Base name '{BaseName}' exists, using '{Available}'", baseName, result);
        return result;
    }

    /// <summary>
    /// Cleans a name to be safe for SQL Server database names
    /// </summary>
    private static string CleanNameForDatabase(string name)
    {
        // A null, empty or whitespace part becomes the literal "Unknown", so the generated name
        // never has an empty segment.
        if (string.IsNullOrWhiteSpace(name)) return "Unknown";
            
        // Remove invalid characters and replace with safe equivalents
        var cleaned = new string(name.Where(c => char.IsLetterOrDigit(c)).ToArray());
        
        // Ensure it's not too long (SQL Server max is 128, leave room for suffix and safety)
        if (cleaned.Length > 20) // Max 20 for "Store_1234_" + suffix + buffer
        {
            // Each part is capped at 20 characters, so three cleaned parts plus the store number
            // and separators stay far below 128. A 25-letter name keeps only its first 20 letters.
            cleaned = cleaned.Substring(0, 20);
        }
        
        return cleaned;
    }

    /// <summary>
    /// Checks if a database name is available (not already used)
    /// </summary>
    private bool IsDatabaseNameAvailable(string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
            return false;

        // Check against existing databases passed in via _existingDatabases
        return !_existingDatabases.Any(db => db.Equals(databaseName, StringComparison.OrdinalIgnoreCase));
    }
    
    /// <summary>
    /// Checks database name availability and updates the validation message
    /// </summary>
    private void CheckDatabaseNameAvailability()
    {
        if (string.IsNullOrWhiteSpace(DatabaseName))
        {
            DatabaseNameAvailabilityMessage = string.Empty;
            IsDatabaseNameAvailable_ = false;
            return;
        }

        // Don't validate if it's just a placeholder message
        if (DatabaseName.StartsWith("Must Enter", StringComparison.OrdinalIgnoreCase))
        {
            DatabaseNameAvailabilityMessage = string.Empty;
            IsDatabaseNameAvailable_ = false;
            return;
        }

        var isAvailable = IsDatabaseNameAvailable(DatabaseName);
        // Set before the message, so the IsDatabaseNameAvailable_ setter re-queries commands
        // before the text changes. IsDatabaseNameError is computed and raises no change
        // notification of its own.
        IsDatabaseNameAvailable_ = isAvailable;
        
        if (isAvailable)
        {
            DatabaseNameAvailabilityMessage = $"Database name '{DatabaseName}' is available";
        }
        else
        {
            DatabaseNameAvailabilityMessage = $"Database name '{DatabaseName}' already exists on this server";
        }
        
        _logger.LogInformation("Database name '{DatabaseName}' availability: {Available}", DatabaseName, isAvailable);
    }
    #endregion

    #region License Validation

    /// <summary>
    /// Validates license from AlveTro.Api - validates the selected store against license
    /// </summary>
    private async Task ExecuteValidateLicenseAsync(object parameter)
    {
        IsValidatingLicense = true;
        IsBusy = true;
        BusyMessage = "Validating license...";
        LicenseStatusMessage = "Checking license...";
        IsLicenseError = false;

        try
        {
            _logger.LogInformation("Validating license for store {StoreNumber} with vendor {VendorId}",
                StoreNumber, SelectedVendor?.VendorId);
            
            // Check if Internet is available for API calls
            var internetAvailable = await _storeValidationService.IsInternetAvailableAsync();
            if (!internetAvailable)
            {
                LicenseStatusMessage = "No internet connection. License validation requires internet access.";
                IsLicenseError = true;
                LicenseValidated = false;
                return;
            }

            var licenseRequest = new ApplicationLicenseRequestModel
            {
                StoreNumber = StoreNumber,
                VendorId = SelectedVendor.VendorId,
                PCGUID = Guid.NewGuid().ToString(),
                PCName = Environment.MachineName,
                RSApplicationId = "MM", // AlveTro application ID
                ValuesDictionary = new Dictionary<string, string>
                {
                    { "MACHINENAME", Environment.MachineName },
                    { "MMLEVEL", "3" }
                }
            };

            // The API call is wrapped separately so transport failures give a licensing-server
            // message. The outer catch covers everything else.
            SoftwareLicenseDetailModelDTO license;
            try
            {
                license = await _apiClientService.GetApplicationLicenseAsync(licenseRequest);
            }
            catch (Exception ex)
            {
                // Log the full exception details
                _logger.LogError(ex, "Exception calling GetApplicationLicenseAsync for store {StoreNumber}", StoreNumber);
                LicenseStatusMessage = $"Error contacting licensing server: {ex.Message}";
                IsLicenseError = true;
                LicenseValidated = false;
                return;
            }
            
            if (license == null)
            {
                LicenseStatusMessage = "Unable to contact licensing server. Please try again.";
                IsLicenseError = true;
                LicenseValidated = false;
                return;
            }

            // Log all license response details for debugging
            _logger.LogInformation(
                "Received license response - ErrorText: {ErrorText}, ExpirationDate: {ExpDate}, IsValid: {IsValid}",
                license.ErrorText ?? "(none)", license.ExpirationDate, license.IsValid);

            // Check for explicit API error message first
            if (!string.IsNullOrEmpty(license.ErrorText))
            {
                // Parse and show user-friendly error messages
                LicenseStatusMessage = GetUserFriendlyLicenseError(license.ErrorText, license);
                IsLicenseError = true;
                LicenseValidated = false;
                return;
            }
            
            // Double-check for expired license even if API didn't set proper status
            if (license.ExpirationDate < DateTime.Now.Date)
            {
                LicenseStatusMessage = $"License expired on {license.ExpirationDate:MMMM dd, yyyy}. Please contact LorraBex support to renew.";
                IsLicenseError = true;
                LicenseValidated = false;
                return;
            }
            
            // Validate license status
            if (license.IsValid)
            {
                // Set before LicenseValidated so LicenseExpirationDisplay is ready when the flag
                // notifies.
                ValidatedLicense = license;
                LicenseValidated = true;
                LicenseStatusMessage = $"License validated! Expires: {license.ExpirationDate:MM/dd/yyyy}";
                IsLicenseError = false;
                
                _logger.LogInformation("License validated successfully for store {StoreNumber} - Expires: {ExpirationDate}", 
                    StoreNumber, license.ExpirationDate);
            }
            else
            {
                // Provide user-friendly status messages
                LicenseStatusMessage = license.LicenseStatus switch
                {
                    "EXPIRED" => $"License has expired ({license.ExpirationDate:MM/dd/yyyy}). Please contact LorraBex support.",
                    "CONNECT" => "License validation requires a connection update. Please try again.",
                    _ => $"License is not valid. Status: {license.LicenseStatus}"
                };
                IsLicenseError = true;
                LicenseValidated = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating license for store {StoreNumber}", StoreNumber);
            LicenseStatusMessage = $"Validation error: {ex.Message}";
            IsLicenseError = true;
            LicenseValidated = false;
        }
        finally
        {
            IsValidatingLicense = false;
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    /// <summary>
    /// Converts technical API error messages to user-friendly messages
    /// </summary>
    private string GetUserFriendlyLicenseError(string errorText, SoftwareLicenseDetailModelDTO license)
    {
        if (string.IsNullOrEmpty(errorText))
            return "An unknown license error occurred.";

        // Parse common error patterns and provide helpful messages
        var lowerError = errorText.ToLowerInvariant();

        // Invalid Vendor ID
        if (lowerError.Contains("invalid vendorid"))
        {
            return $"The vendor ID ({SelectedVendor?.VendorId}) is not recognized. Please select a valid vendor or contact LorraBex support.";
        }

        // Store not found
        if (lowerError.Contains("store") && lowerError.Contains("not found"))
        {
            return $"Store {StoreNumber} was not found for {SelectedVendor?.Name ?? "this vendor"}. Please verify your store number or contact LorraBex support.";
        }

        // Invalid Organization
        if (lowerError.Contains("invalid organization"))
        {
            return $"The organization for store {StoreNumber} is not properly configured. Please contact LorraBex support.";
        }

        // Invalid Application
        if (lowerError.Contains("rsapplicationid") && lowerError.Contains("invalid"))
        {
            return "The application ID is not recognized. Please contact LorraBex support.";
        }

        // No license found
        if (lowerError.Contains("no") && lowerError.Contains("application license found"))
        {
            return $"No AlveTro license was found for store {StoreNumber}. Please contact LorraBex support to set up your license.";
        }

        // PC not in license range
        if (lowerError.Contains("is not licensed"))
        {
            return $"Store {StoreNumber} is not included in your license agreement. Please contact LorraBex support.";
        }

        // License expired
        if (lowerError.Contains("expired"))
        {
            var expiredDate = license.ExpirationDate.ToString("MMMM dd, yyyy");
            return $"Your license expired on {expiredDate}. Please contact LorraBex support to renew.";
        }

        // License inactive
        if (lowerError.Contains("inactive") || lowerError.Contains("suspended") || lowerError.Contains("disabled"))
        {
            return "Your license is currently inactive or suspended. Please contact LorraBex support.";
        }

        // PC count exceeded
        if (lowerError.Contains("pc count") || lowerError.Contains("device limit"))
        {
            // Shows the count from the response as is. A zero PCCount shows as "(0)".
            var maxPcs = license.PCCount;
            return $"The maximum number of devices ({maxPcs}) for this license has been reached. Please contact LorraBex support.";
        }

        // Default: return the original error message
        return $"License validation failed: {errorText}";
    }

    /// <summary>
    /// Resets license validation status - called when store info changes
    /// </summary>
    private void ResetLicenseValidation()
    {
        // Clears status only when a license was validated, so a pending error message stays until
        // the next check.
        if (LicenseValidated)
        {
            LicenseValidated = false;
            ValidatedLicense = null;
            LicenseStatusMessage = string.Empty;
            IsLicenseError = false;
            _logger.LogInformation("License validation reset due to store info change");
        }
        // Always raised because CanValidateLicense depends on the store number, vendor and POS,
        // which have just changed.
        OnPropertyChanged(nameof(CanValidateLicense));
    }
    #endregion

    #region Reference Data Loading

    /// <summary>
    /// Loads vendors, POS systems and RSCs from AlveTro.Api
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        try
        {
            _logger.LogInformation("Loading reference data for Create New Database dialog...");
            
            var internetAvailable = await _storeValidationService.IsInternetAvailableAsync();
            
            if (internetAvailable)
            {
                // Load fresh data from API in parallel
                var vendorTask = LoadVendorsAsync();
                // The three loaders fill separate collections, and each swallows its own errors,
                // so WhenAll does not fault when one of them fails.
                var posTask = LoadPosSystemsAsync();
                var rscTask = LoadAllRSCsAsync();
                
                await Task.WhenAll(vendorTask, posTask, rscTask);
                
                // Cache the fresh data
                if (Vendors.Any() || PosSystem.Any() || _allRscs.Any())
                {
                    await Task.WhenAll(
                        _referenceDataCache.CacheVendorsAsync(Vendors.ToList()),
                        _referenceDataCache.CacheRscsAsync(_allRscs),
                        _referenceDataCache.CachePosSystemsAsync(PosSystem.ToList())
                    );
                }
            }
            
            // Fall back to cached data if API failed or no data
            if (!Vendors.Any() || !PosSystem.Any() || !_allRscs.Any())
            {
                await LoadReferenceDataFromCacheAsync();
            }
            
            // Fall back to hardcoded enums if API and cache failed
            if (!Vendors.Any())
            {
                // The built-in vendor list is the last resort, skipping MyInfo and NotSet. RSCs
                // have no built-in fallback, so RscList can stay empty offline without a cache.
                foreach (VendorTypeEnum vendorType in Enum.GetValues(typeof(VendorTypeEnum)))
                {
                    if (vendorType == VendorTypeEnum.MyInfo || vendorType == VendorTypeEnum.NotSet)
                        continue;
                        
                    var lorraBexVendor = new LorraBexVendor(vendorType);
                    Vendors.Add(new Vendor 
                    { 
                        VendorId = lorraBexVendor.VendorId,
                        Name = lorraBexVendor.Name, 
                        NameShort = lorraBexVendor.NameShort,
                        NameLong = lorraBexVendor.Name
                    });
                }
            }
            
            if (!PosSystem.Any())
            {
                foreach (PointOfSaleSystemTypeEnum posType in Enum.GetValues(typeof(PointOfSaleSystemTypeEnum)))
                {
                    // RegisterView and NotSet are never offered from the built-in list.
                    if (posType == PointOfSaleSystemTypeEnum.RegisterView || posType == PointOfSaleSystemTypeEnum.NotSet)
                        continue;
                        
                    PosSystem.Add(new PointOfSaleSystem(posType));
                }
            }
        }
        catch (Exception ex)
        {
            // Failures here are only logged. InitializeAsync still applies selections to whatever
            // was loaded.
            _logger.LogError(ex, "Error loading reference data");
        }
    }
    
    /// <summary>
    /// Loads reference data from cache
    /// </summary>
    private async Task LoadReferenceDataFromCacheAsync()
    {
        var cachedVendors = await _referenceDataCache.GetCachedVendorsAsync();
        var cachedRscs = await _referenceDataCache.GetCachedRscsAsync();
        var cachedPosSystems = await _referenceDataCache.GetCachedPosSystemsAsync();
        
        // Each list is filled from the cache only if it is still empty. Soft-deleted entries (with
        // DeleteDate set) are dropped, matching the API loaders.
        if (!Vendors.Any() && cachedVendors != null && cachedVendors.Any())
        {
            Vendors.Clear();
            foreach (var vendor in cachedVendors.Where(v => !v.DeleteDate.HasValue).OrderBy(v => v.VendorId))
            {
                Vendors.Add(vendor);
            }
        }
        
        if (!_allRscs.Any() && cachedRscs != null && cachedRscs.Any())
        {
            _allRscs.Clear();
            // RSCs are kept sorted by vendor, then code. UpdateRscList sorts again by code within
            // a vendor.
            foreach (var rsc in cachedRscs.Where(r => !r.DeleteDate.HasValue).OrderBy(r => r.VendorId).ThenBy(x => x.Code))
            {
                _allRscs.Add(rsc);
            }
        }
        
        if (!PosSystem.Any() && cachedPosSystems != null && cachedPosSystems.Any())
        {
            PosSystem.Clear();
            foreach (var pos in cachedPosSystems.OrderBy(p => p.DisplayName))
            {
                PosSystem.Add(pos);
            }
        }
    }

    /// <summary>
    /// Loads vendors from API
    /// </summary>
    private async Task LoadVendorsAsync()
    {
        try
        {
            var vendors = await _storeValidationService.GetVendorsAsync();
            
            // A null or empty result leaves the existing items untouched rather than clearing
            // them, so the cache or built-in fallback can detect the gap.
            if (vendors != null && vendors.Any())
            {
                // Clear existing items and populate from API
                Vendors.Clear();
                foreach (var vendor in vendors.Where(v => !v.DeleteDate.HasValue).OrderBy(v => v.VendorId))
                {
                    Vendors.Add(vendor);
                }
                
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading vendors from API");
        }
    }

    /// <summary>
    /// Loads POS systems from API
    /// </summary>
    private async Task LoadPosSystemsAsync()
    {
        try
        {
            var posLocations = await _storeValidationService.GetPointOfSaleSystemsAsync();
            
            // Ordered by DisplayName, unlike vendors, which are ordered by id. POS entries carry
            // no delete filter.
            if (posLocations != null && posLocations.Any())
            {
                // Clear existing items and populate from API
                PosSystem.Clear();
                foreach (var posLocation in posLocations.OrderBy(p => p.DisplayName))
                {
                    PosSystem.Add(posLocation);
                }
                
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading POS systems from API");
        }
    }

    /// <summary>
    /// Loads all RSCs from API
    /// </summary>
    private async Task LoadAllRSCsAsync()
    {
        try
        {
            var rscs = await _storeValidationService.GetRSCsAsync();
            
            // A null or empty result keeps _allRscs as it was, which the caller treats as a failed
            // load.
            if (rscs != null && rscs.Any())
            {
                // Store all RSCs for filtering later
                _allRscs.Clear();
                foreach (var rsc in rscs.Where(r => !r.DeleteDate.HasValue).OrderBy(r => r.VendorId).ThenBy(x => x.Code))
                {
                    _allRscs.Add(rsc);
                }
                
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading RSCs from API");
        }
    }

    /// <summary>
    /// Updates visible RSC list based on selected vendor
    /// </summary>
    private void UpdateRscList()
    {
        // Cleared before the vendor check, so deselecting a vendor empties the list. SelectedRsc
        // keeps its previous value in that case.
        RscList.Clear();
        
        // Only show RSC options if a vendor is selected
        if (SelectedVendor == null)
        {
            return;
        }
        
        // Filter RSCs by selected vendor
        var filteredRscs = _allRscs
            .Where(r => r.VendorId == SelectedVendor.VendorId)
            .OrderBy(r => r.Code)
            .ToList();
        
        foreach (var rsc in filteredRscs)
        {
            RscList.Add(rsc);
        }
        
        // Auto-select the first item in the list
        if (RscList.Any())
        {
            // The first RSC by code is auto-selected. The SelectedRsc setter does not reset the
            // license or regenerate the name.
            SelectedRsc = RscList[0];
        }
        else
        {
            SelectedRsc = null;
        }
        
        // The collection instance never changes. This extra notification only prompts bindings
        // that listen for the property itself.
        OnPropertyChanged(nameof(RscList));
    }
    #endregion

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
