/*
 * Backs the database setup dialog, holding the chosen SQL Server instance, authentication details,
 * store details and the selected existing database, and exposing them to the view through change
 * notifications and commands. Setters raise notifications for the values derived from them, and
 * some start background work without waiting, such as loading credentials for a picked database or
 * validating the store number. Proceed closes the dialog with a true result only when a database
 * is selected and its credentials flag is set. Create, restore and demo actions go through a
 * shared navigation loop, which first requires a verified server connection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using AlveTro.Common.Models;
using AlveTro.Common.Enums;
using AlveTro.Data.Entities.Models;
using Microsoft.Extensions.Logging;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Enums;
using AlveTro.Startup.Services;
using AlveTro.ViewModels.Presenters.SqlConfiguration;
using RelayCommand = AlveTro.Startup.Commands.RelayCommand;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// ViewModel for the Database Setup dialog using MVVM pattern.
/// Database connection is handled by this dialog.
/// </summary>
public partial class DatabaseSetupViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Injected services and presenter, assigned once in the constructor and never replaced.
    /// </summary>
    private readonly ILogger<DatabaseSetupViewModel> _logger;
    private readonly ISqlServerScannerService _sqlServerScanner;
    private readonly IStoreValidationService _storeValidationService;
    private readonly IReferenceDataCacheService _referenceDataCache;
    private readonly SqlConfigurationPresenter _sqlConfigurationPresenter;
    private readonly System.IServiceProvider _serviceProvider;
    private readonly AlveTro.Services.AutoUpdate.IAutoUpdateService _autoUpdateService;

    // SQL Server / database credentials cache, keyed by database name
    private readonly Dictionary<string, DatabaseCredentials> _databaseCredentialsCache = [];

    // Store validation state
    private bool _storeNumberIsUnverified;
    /// <summary>
    /// Backing fields for the bound properties below. Some setters write these fields directly to
    /// skip the property's notifications.
    /// </summary>
    private Vendor? _selectedVendor;
    private Rsc? _selectedRsc;
    private PointOfSaleSystem? _selectedPosSystem;
    private bool _isStatusError;
    private bool _isValidating;
    private bool _storeIsValid;
    private DatabaseSetupAction _selectedAction;
    private string? _selectedExistingDatabase;
    private SqlServerInstance? _selectedServer;
    private bool _isScanning;
    private bool _isStoreInfoError;
    private bool _isExistingDatabaseWithCredentials;
    private bool _isBusy;
    private string? _lastLoadedServerName;
    private string? _preSelectedDatabaseName;
    private bool _isInitializedFromConnectionString;
    private bool _noSqlServerFound;
    private bool _hasValidServerConnection;
    private bool _hasSqlServiceInstalled;
    private SsmsDetectionStatus _ssmsStatus = SsmsDetectionStatus.NotInstalled;
    private bool _isFirstRun;
    /// <summary>
    /// Static, so its value is shared by every instance of this view model in the process, not
    /// reset per dialog.
    /// </summary>
    private static bool _diagnosticsAuthorized;

    /// <summary>
    /// Internal rather than private, so other code in the same assembly can read or replace the
    /// list.
    /// </summary>
    internal List<Rsc> _allRscs = [];

    /// <summary>
    /// The host window for this dialog
    /// </summary>
    public Window? HostWindow { get; set; }

    /// <summary>
    /// Receives every dependency, builds the empty collections and commands, then starts loading
    /// reference data. The dialog opens in a busy state.
    /// </summary>
    public DatabaseSetupViewModel(
        ILogger<DatabaseSetupViewModel> logger,
        ISqlServerScannerService sqlServerScanner,
        IStoreValidationService storeValidationService,
        IReferenceDataCacheService referenceDataCache,
        AlveTro.Services.IApiClientService apiClientService,
        AlveTro.Services.AutoUpdate.IAutoUpdateService autoUpdateService,
        SqlConfigurationPresenter sqlConfigurationPresenter,
        System.IServiceProvider serviceProvider)
    {
        _logger = logger;
        _sqlServerScanner = sqlServerScanner;
        _storeValidationService = storeValidationService;
        _referenceDataCache = referenceDataCache;
        _autoUpdateService = autoUpdateService;
        _sqlConfigurationPresenter = sqlConfigurationPresenter;
        _serviceProvider = serviceProvider;

        // Set before the commands exist. The IsBusy setter also asks WPF to re-query command
        // availability, which later disables StartSqlServiceCommand until busy is cleared.
        IsBusy = true;
        BusyMessage = "Initializing...";

        // Writes the field, not the property, so no change events fire and no version or
        // shared-server warning is computed for this default local server. It also means
        // ServerName and CanTestConnection have a non-null server from the start.
        _selectedServer = new SqlServerInstance { ServerName = ".", IsLocal = true };

        // Created before any command or background load can add items, so bindings always see a
        // non-null collection.
        AvailableServers = [];
        Vendors = [];
        PosSystem = [];
        RscList = [];
        ExistingDatabases = [];

        // Commands
        ProceedCommand = new RelayCommand(ExecuteProceed, null);
        // Each async method is wrapped in a lambda so it fits the RelayCommand delegate. A null
        // second argument means the command has no availability predicate.
        CancelCommand = new RelayCommand(ExecuteCancel, null);
        CreateNewDatabaseCommand = new RelayCommand(async param => await ExecuteCreateNewDatabaseAsync(param), null);
        // These predicates depend on IsScanning. Its setter calls
        // CommandManager.InvalidateRequerySuggested so the buttons re-enable when a scan ends.
        ScanLocalCommand = new RelayCommand(async _ => await ExecuteScanLocalAsync(), _ => !IsScanning);
        ScanNetworkCommand = new RelayCommand(async _ => await ExecuteScanNetworkAsync(), _ => !IsScanning);
        ContentRenderedCommand = new RelayCommand(async _ => await OnContentRenderedAsync(), null);
        // Uses the DevExpress AsyncCommand so the handler receives the editor's typed
        // EditValueChangedEventArgs.
        ServerEditValueChangedCommand = new AsyncCommand<EditValueChangedEventArgs>(OnServerEditValueChangedAsync);
        // Availability follows CanTestConnection, which needs a server, and for SQL authentication
        // a non-blank user name and password.
        TestConnectionCommand = new RelayCommand(async _ => await TestConnectionAsync(), _ => CanTestConnection);
        InstallSqlExpressCommand = new RelayCommand(async _ => await InstallSqlExpressAsync(), _ => !IsScanning);
        StartSqlServiceCommand = new RelayCommand(async _ => await StartSqlServiceAsync(), _ => !IsScanning && !IsBusy);
        RestoreBackupCommand = new RelayCommand(async param => await ExecuteRestoreBackupAsync(param), null);
        SupportScriptsCommand = new RelayCommand(_ => ExecuteSupportScripts(), null);
        LaunchDiagnosticsCommand = new RelayCommand(_ => ExecuteLaunchDiagnostics(), null);
        SubmitIssueCommand = new RelayCommand(async param => await ExecuteSubmitIssueAsync(param), null);
        DemoModeCommand = new RelayCommand(async param => await ExecuteDemoModeAsync(param), null);
        CheckForUpdatesCommand = new RelayCommand(async _ => await ExecuteCheckForUpdatesAsync(), null);
        // Install and upgrade share one method. The boolean is false for install and true for
        // upgrade.
        InstallSsmsCommand = new RelayCommand(async param => await ExecuteSsmsScriptAsync(param, false), null);
        UpgradeSsmsCommand = new RelayCommand(async param => await ExecuteSsmsScriptAsync(param, true), null);
        SqlServerSetupCommand = new RelayCommand(async param => await ExecuteSqlServerSetupAsync(param), _ => !IsScanning);

        // Not awaited, so the constructor returns while reference data is still loading.
        LoadReferenceDataAsync();
    }

    /// <summary>
    /// Get-only collections. The view tracks their item changes through ObservableCollection rather
    /// than through property replacement.
    /// </summary>
    public ObservableCollection<Vendor> Vendors { get; }
    public ObservableCollection<Rsc> RscList { get; }
    public ObservableCollection<PointOfSaleSystem> PosSystem { get; }
    public ObservableCollection<string> ExistingDatabases { get; }
    public ObservableCollection<SqlServerInstance> AvailableServers { get; }

    // Commands
    public ICommand ProceedCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CreateNewDatabaseCommand { get; }
    public ICommand ScanLocalCommand { get; }
    public ICommand ScanNetworkCommand { get; }
    public ICommand ContentRenderedCommand { get; }
    public ICommand ServerEditValueChangedCommand { get; }
    public ICommand TestConnectionCommand { get; }
    public ICommand InstallSqlExpressCommand { get; }
    public ICommand StartSqlServiceCommand { get; }
    public ICommand RestoreBackupCommand { get; }
    public ICommand SupportScriptsCommand { get; }
    public ICommand LaunchDiagnosticsCommand { get; }
    public ICommand SubmitIssueCommand { get; }
    public ICommand DemoModeCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand InstallSsmsCommand { get; }
    public ICommand UpgradeSsmsCommand { get; }
    public ICommand SqlServerSetupCommand { get; }

    /// <summary>
    /// Gets the actual server name derived from the canonical SelectedServer instance.
    /// </summary>
    public string ServerName => _selectedServer?.ServerName ?? ".";

    /// <summary>
    /// Gets the friendly display name for the server, falling back to the machine name.
    /// </summary>
    public string ServerNameDisplay => _selectedServer?.DisplayName ?? Environment.MachineName;

    /// <summary>
    /// The currently selected SQL Server instance. This is the canonical source of truth.
    /// </summary>
    public SqlServerInstance? SelectedServer
    {
        // ServerName and ServerNameDisplay are computed from this field, so the setter raises
        // their names too.
        get => _selectedServer;
        set
        {
            // Returning early on an unchanged value avoids recomputing warnings and re-raising
            // notifications.
            if (_selectedServer == value)
                return;

            _selectedServer = value;
            OnPropertyChanged(nameof(SelectedServer));
            OnPropertyChanged(nameof(ServerName));
            OnPropertyChanged(nameof(ServerNameDisplay));
            // Both warnings are rebuilt on every change. A null server yields empty strings from
            // both helpers.
            SelectedServerVersionWarning = GetVersionWarning(_selectedServer?.Version, _selectedServer?.SqlEdition ?? SqlServerEdition.Unknown);
            SharedServerWarning = GetSharedServerWarning(_selectedServer);
        }
    }

    /// <summary>
    /// Builds a warning text from the leading number of a version string. An empty result means no
    /// warning. For example, "15.0.2000.5" with Express gives major 15, then "2019", then the
    /// upgrade suggestion. "16.0.1000.6" returns empty, and "12.0" names the version "v12".
    /// </summary>
    internal static string GetVersionWarning(string? version, SqlServerEdition edition = SqlServerEdition.Unknown)
    {
        // Null or empty versions and Azure editions produce no warning.
        if (string.IsNullOrEmpty(version)) return string.Empty;
        // Azure editions intentionally suppress version-mismatch warnings
        if (edition == SqlServerEdition.Azure) return string.Empty;
        // Split always returns at least one element, so parts[0] exists. A non-numeric first
        // segment makes the method return empty.
        var parts = version.Split('.');
        if (!int.TryParse(parts[0], out var major)) return string.Empty;
        if (major >= 16) return string.Empty; // SQL 2022 or newer
        var name = major switch
        {
            15 => "2019",
            14 => "2017",
            13 => "2016",
            _ => $"v{major}"
        };
        // Standard, Enterprise and Evaluation get the wording for a shared server. Every other
        // edition, including the default Unknown, gets the Express upgrade suggestion.
        return edition is SqlServerEdition.Standard or SqlServerEdition.Enterprise or SqlServerEdition.Evaluation
            ? $"Warning: This SQL Server {name} instance is older than SQL 2022. Contact your IT administrator before upgrading a shared server."
            : $"Warning: SQL Server {name} detected. AlveTro works best with SQL Server 2022. Consider upgrading SQL Server Express for free at microsoft.com.";
    }

    /// <summary>
    /// Returns empty unless the server reports IsSharedServerEdition. Any flagged edition outside
    /// the four listed is described as "full".
    /// </summary>
    internal static string GetSharedServerWarning(SqlServerInstance? server)
    {
        if (server is null || !server.IsSharedServerEdition) return string.Empty;
        var editionName = server.SqlEdition switch
        {
            SqlServerEdition.Standard => "Standard",
            SqlServerEdition.Enterprise => "Enterprise",
            SqlServerEdition.Evaluation => "Evaluation",
            SqlServerEdition.Web => "Web",
            _ => "full"
        };
        // The suggested database name embeds the server's InstanceName as given.
        return $"This is a {editionName} Edition SQL Server that may host other databases. AlveTro will create its own database and will not affect your existing data. Consider naming the database to avoid confusion (e.g., AlveTro3_{server.InstanceName}).";
    }

    /// <summary>
    /// No equality check, so every assignment raises notifications and a command re-query, even
    /// when the value is unchanged.
    /// </summary>
    public bool IsScanning
    {
        get => _isScanning;
        set
        {
            _isScanning = value;
            OnPropertyChanged(nameof(IsScanning));
            OnPropertyChanged(nameof(IsNotScanning));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Inverse flag for bindings that need the opposite of IsScanning. IsScanning's setter raises
    /// it.
    /// </summary>
    public bool IsNotScanning => !IsScanning;

    /// <summary>
    /// Plain notifying flags and texts. Unlike SelectedServer, these setters do not skip unchanged
    /// values.
    /// </summary>
    public bool NoSqlServerFound
    {
        get => _noSqlServerFound;
        set
        {
            _noSqlServerFound = value;
            OnPropertyChanged(nameof(NoSqlServerFound));
        }
    }

    /// <summary>
    /// RunNavigationLoopAsync refuses to open the create, restore or demo screens while this is
    /// false.
    /// </summary>
    public bool HasValidServerConnection
    {
        get => _hasValidServerConnection;
        set
        {
            _hasValidServerConnection = value;
            OnPropertyChanged(nameof(HasValidServerConnection));
        }
    }

    public string SqlServiceStatusMessage
    {
        get => _sqlServiceStatusMessage;
        set
        {
            _sqlServiceStatusMessage = value;
            OnPropertyChanged(nameof(SqlServiceStatusMessage));
        }
    }

    public bool HasSqlServiceInstalled
    {
        get => _hasSqlServiceInstalled;
        set
        {
            _hasSqlServiceInstalled = value;
            OnPropertyChanged(nameof(HasSqlServiceInstalled));
        }
    }

    public string SelectedServerVersionWarning
    {
        get => _selectedServerVersionWarning;
        set
        {
            _selectedServerVersionWarning = value;
            OnPropertyChanged(nameof(SelectedServerVersionWarning));
        }
    }

    public string SharedServerWarning
    {
        get => _sharedServerWarning;
        set
        {
            _sharedServerWarning = value;
            OnPropertyChanged(nameof(SharedServerWarning));
        }
    }

    /// <summary>
    /// The three status flags and ShowSsmsSection read the same field, so all four are raised here.
    /// </summary>
    public SsmsDetectionStatus SsmsStatus
    {
        get => _ssmsStatus;
        set
        {
            _ssmsStatus = value;
            OnPropertyChanged(nameof(SsmsStatus));
            OnPropertyChanged(nameof(SsmsNotInstalled));
            OnPropertyChanged(nameof(SsmsNeedsUpgrade));
            OnPropertyChanged(nameof(SsmsUpToDate));
            OnPropertyChanged(nameof(ShowSsmsSection));
        }
    }

    public bool SsmsNotInstalled => _ssmsStatus == SsmsDetectionStatus.NotInstalled;
    public bool SsmsNeedsUpgrade => _ssmsStatus == SsmsDetectionStatus.NeedsUpgrade;
    public bool SsmsUpToDate => _ssmsStatus == SsmsDetectionStatus.UpToDate;
    /// <summary>
    /// True only on a first run when SSMS is detected in any state other than NotInstalled.
    /// </summary>
    public bool ShowSsmsSection => IsFirstRun && _ssmsStatus != SsmsDetectionStatus.NotInstalled;

    public string SsmsVersionDisplay
    {
        get => _ssmsVersionDisplay;
        set
        {
            _ssmsVersionDisplay = value;
            OnPropertyChanged(nameof(SsmsVersionDisplay));
        }
    }

    /// <summary>
    /// Raises ShowSsmsSection as well, because that flag also depends on IsFirstRun.
    /// </summary>
    public bool IsFirstRun
    {
        get => _isFirstRun;
        set
        {
            _isFirstRun = value;
            OnPropertyChanged(nameof(IsFirstRun));
            OnPropertyChanged(nameof(ShowSsmsSection));
        }
    }

    /// <summary>
    /// Initialised to empty strings so bound text is never null before a value is assigned.
    /// </summary>
    private string _scanStatusMessage = string.Empty;
    private string _databaseConfigStatusMessage = string.Empty;
    private string _storeInfoStatusMessage = string.Empty;
    private string _lastRunDate = string.Empty;
    private string _busyMessage = string.Empty;
    private string _sqlServiceStatusMessage = string.Empty;
    private string _selectedServerVersionWarning = string.Empty;
    private string _sharedServerWarning = string.Empty;
    private string _ssmsVersionDisplay = string.Empty;

    public string ScanStatusMessage
    {
        get => _scanStatusMessage;
        set
        {
            _scanStatusMessage = value;
            OnPropertyChanged(nameof(ScanStatusMessage));
        }
    }

    public string DatabaseConfigStatusMessage
    {
        get => _databaseConfigStatusMessage;
        set
        {
            _databaseConfigStatusMessage = value;
            OnPropertyChanged(nameof(DatabaseConfigStatusMessage));
        }
    }

    public string StoreInfoStatusMessage
    {
        get => _storeInfoStatusMessage;
        set
        {
            _storeInfoStatusMessage = value;
            OnPropertyChanged(nameof(StoreInfoStatusMessage));
        }
    }

    public bool IsStoreInfoError
    {
        get => _isStoreInfoError;
        set
        {
            _isStoreInfoError = value;
            OnPropertyChanged(nameof(IsStoreInfoError));
        }
    }

    /// <summary>
    /// Windows authentication is the default, which makes CanTestConnection true as soon as a
    /// server exists.
    /// </summary>
    private bool _useWindowsAuthentication = true;
    private string _userName = string.Empty;
    private string _password = string.Empty;

    /// <summary>
    /// Raises ShowCredentialFields and CanTestConnection, both of which are derived from this flag.
    /// </summary>
    public bool UseWindowsAuthentication
    {
        get => _useWindowsAuthentication;
        set
        {
            _useWindowsAuthentication = value;
            OnPropertyChanged(nameof(UseWindowsAuthentication));
            OnPropertyChanged(nameof(ShowCredentialFields));
            OnPropertyChanged(nameof(CanTestConnection));
        }
    }

    /// <summary>
    /// User name and password each raise CanTestConnection, because SQL authentication needs both
    /// to be non-blank.
    /// </summary>
    public string UserName
    {
        get => _userName;
        set
        {
            _userName = value;
            OnPropertyChanged(nameof(UserName));
            OnPropertyChanged(nameof(CanTestConnection));
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            _password = value;
            OnPropertyChanged(nameof(Password));
            OnPropertyChanged(nameof(CanTestConnection));
        }
    }

    public bool ShowCredentialFields => !UseWindowsAuthentication;

    /// <summary>
    /// Indicates whether the current credentials are sufficient to test a connection.
    /// </summary>
    public bool CanTestConnection
    {
        // Example: SQL authentication with user "sa" and a whitespace password returns false.
        // Switching to Windows authentication returns true whatever the fields hold.
        get
        {
            if (SelectedServer is null)
                return false;

            if (UseWindowsAuthentication)
                return true;

            return !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password);
        }
    }

    /// <summary>
    /// Changing the selection raises CanProceed and HasSelectedExistingDatabase, which both read
    /// this value.
    /// </summary>
    public string? SelectedExistingDatabase
    {
        get => _selectedExistingDatabase;
        set
        {
            // Reselecting the same database does not start another credentials load.
            if (_selectedExistingDatabase == value)
                return;

            _selectedExistingDatabase = value;
            OnPropertyChanged(nameof(SelectedExistingDatabase));
            OnPropertyChanged(nameof(CanProceed));
            OnPropertyChanged(nameof(HasSelectedExistingDatabase));

            // Null or empty clears the selection without loading anything. Otherwise the load runs
            // unawaited, so the setter returns at once.
            if (!string.IsNullOrEmpty(value))
            {
                // FIRE AND FORGET - This runs in background after selection
                LoadDatabaseCredentialsImmediatelyAsync(value);
            }
        }
    }

    /// <summary>
    /// Returns true when a specific database has been selected from the dropdown.
    /// </summary>
    public bool HasSelectedExistingDatabase => !string.IsNullOrEmpty(SelectedExistingDatabase);

    public string LastRunDate
    {
        get => _lastRunDate;
        set
        {
            _lastRunDate = value;
            OnPropertyChanged(nameof(LastRunDate));
        }
    }


    /// <summary>
    /// Part of CanProceed, so it raises that along with the two store-info flags.
    /// </summary>
    public bool IsExistingDatabaseWithCredentials
    {
        get => _isExistingDatabaseWithCredentials;
        set
        {
            _isExistingDatabaseWithCredentials = value;
            OnPropertyChanged(nameof(IsExistingDatabaseWithCredentials));
            OnPropertyChanged(nameof(CanProceed));
            OnPropertyChanged(nameof(CanEditStoreInfo));
            OnPropertyChanged(nameof(IsStoreInfoReadOnly));
        }
    }

    /// <summary>
    /// Constants, so the store fields stay editable whatever the credentials flag says.
    /// </summary>
    public bool CanEditStoreInfo => true;
    public bool IsStoreInfoReadOnly => false;

    /// <summary>
    /// The command re-query lets StartSqlServiceCommand, whose predicate checks IsBusy, enable or
    /// disable immediately.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            CommandManager.InvalidateRequerySuggested();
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

    private string _databaseName = string.Empty;
    /// <summary>
    /// Set by ExecuteProceed from the chosen existing database just before the dialog closes.
    /// </summary>
    public string DatabaseName
    {
        get => _databaseName;
        set
        {
            _databaseName = value;
            OnPropertyChanged(nameof(DatabaseName));
        }
    }

    private string _storeNumber = string.Empty;
    /// <summary>
    /// The invalidation writes the field, not StoreIsValid, so no StoreIsValid notification fires
    /// here.
    /// </summary>
    public string StoreNumber
    {
        get => _storeNumber;
        set
        {
            _storeNumber = value;
            // Any edit invalidates the last validation at once, before the new one, started
            // without waiting, completes. Repeated keystrokes can leave several validations in
            // flight; only the latest one applies its result.
            _storeIsValid = false;
            OnPropertyChanged(nameof(StoreNumber));
            OnPropertyChanged(nameof(CanProceed));
            // Fire-and-forget validation
            ValidateStoreAsync();
        }
    }

    private string _storeName = string.Empty;
    public string StoreName
    {
        get => _storeName;
        set
        {
            _storeName = value;
            OnPropertyChanged(nameof(StoreName));
        }
    }

    /// <summary>
    /// Raises ShowRscDropdown, rebuilds the RSC list for the new vendor, then invalidates and
    /// re-validates the store the same way a store-number edit does.
    /// </summary>
    public Vendor? SelectedVendor
    {
        get => _selectedVendor;
        set
        {
            _selectedVendor = value;
            OnPropertyChanged(nameof(SelectedVendor));
            OnPropertyChanged(nameof(CanProceed));
            OnPropertyChanged(nameof(ShowRscDropdown));

            // Update RSC list based on selected vendor
            UpdateRscList();

            // Re-validate store when vendor changes
            _storeIsValid = false;
            ValidateStoreAsync();
        }
    }

    /// <summary>
    /// Plain selection with no dependent values.
    /// </summary>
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
            _selectedPosSystem = value;
            OnPropertyChanged(nameof(SelectedPosSystem));
            OnPropertyChanged(nameof(CanProceed));
        }
    }

    /// <summary>
    /// Initial prompt shown before any server or database has been chosen.
    /// </summary>
    private string _statusMessage = "Select a SQL Server and database below.";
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

    public bool IsValidating
    {
        get => _isValidating;
        set
        {
            _isValidating = value;
            OnPropertyChanged(nameof(IsValidating));
        }
    }

    /// <summary>
    /// The public setter notifies CanProceed as well, unlike the direct field writes in StoreNumber
    /// and SelectedVendor.
    /// </summary>
    public bool StoreIsValid
    {
        get => _storeIsValid;
        set
        {
            _storeIsValid = value;
            OnPropertyChanged(nameof(StoreIsValid));
            OnPropertyChanged(nameof(CanProceed));
        }
    }

    /// <summary>
    /// A null vendor gives a null id, which matches neither pattern, so the dropdown is hidden.
    /// </summary>
    public bool ShowRscDropdown => SelectedVendor?.VendorId is 1 or 3;

    /// <summary>
    /// Only the database selection and the credentials flag gate Proceed. Store validity, vendor
    /// and point-of-sale selection are not checked here.
    /// </summary>
    public bool CanProceed =>
        !string.IsNullOrWhiteSpace(SelectedExistingDatabase) &&
        IsExistingDatabaseWithCredentials;

    /// <summary>
    /// The private setter means only Proceed and Cancel in this class change the chosen action.
    /// </summary>
    public DatabaseSetupAction SelectedAction
    {
        get => _selectedAction;
        private set
        {
            _selectedAction = value;
            OnPropertyChanged(nameof(SelectedAction));
        }
    }

    /// <summary>
    /// Copied onto the window by CloseWindow, so it must be set before that call.
    /// </summary>
    public bool DialogResult { get; set; }
    public bool AutoConnectWhenReady { get; set; }
    /// <summary>The server is a SQL Server instance just installed, so it has no databases yet.</summary>
    public bool IsNewInstance { get; set; }

    /// <summary>
    /// ProceedCommand has no availability predicate, so this guard is what stops an incomplete
    /// setup from closing the dialog.
    /// </summary>
    private void ExecuteProceed(object? parameter)
    {
        if (!CanProceed)
        {
            StatusMessage = "Please complete all required fields";
            IsStatusError = true;
            return;
        }

        SelectedAction = DatabaseSetupAction.ConnectExisting;
        // DatabaseName is populated from SelectedExistingDatabase, required for the Connection String to be formed correctly
        DatabaseName = SelectedExistingDatabase ?? string.Empty;
        // Assigned before CloseWindow because that method reads it to set the window's result.
        DialogResult = true;
        CloseWindow(parameter);
    }

    /// <summary>
    /// Records Cancel with a false result, then closes through the same path as Proceed.
    /// </summary>
    private void ExecuteCancel(object? parameter)
    {
        SelectedAction = DatabaseSetupAction.Cancel;
        DialogResult = false;
        CloseWindow(parameter);
    }

    /// <summary>
    /// Does nothing unless the command parameter is a Window. WPF throws InvalidOperationException
    /// when DialogResult is set on a window not shown as a dialog, and that case is logged rather
    /// than rethrown.
    /// </summary>
    private void CloseWindow(object? parameter)
    {
        if (parameter is Window window)
        {
            try
            {
                window.DialogResult = DialogResult;
                _logger.LogInformation("CloseWindow: set window.DialogResult={Result}, window.IsLoaded={IsLoaded}",
                    DialogResult, window.IsLoaded);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex,
                    "CloseWindow: InvalidOperationException setting DialogResult — calling Close() directly. " +
                    "DialogResult={Result}, IsLoaded={IsLoaded}",
                    DialogResult, window.IsLoaded);
            }
            // Runs on both paths, so the window closes even when it was not shown modally.
            window.Close();
        }
    }

    /// <summary>
    /// The three entry points differ only in the first screen handed to the shared loop, and their
    /// result is not used.
    /// </summary>
    private async Task ExecuteCreateNewDatabaseAsync(object? parameter)
    {
        await RunNavigationLoopAsync(DatabaseScreenNavigation.CreateNew, parameter);
    }

    private async Task ExecuteRestoreBackupAsync(object? parameter)
    {
        await RunNavigationLoopAsync(DatabaseScreenNavigation.RestoreBackup, parameter);
    }

    private async Task ExecuteDemoModeAsync(object? parameter)
    {
        await RunNavigationLoopAsync(DatabaseScreenNavigation.DemoDatabase, parameter);
    }

    /// <summary>
    /// Runs a navigation loop starting from the given screen. Back returns to
    /// the database setup screen (this dialog). Cancel/close exits the loop.
    /// </summary>
    private async Task<DatabaseScreenNavigation> RunNavigationLoopAsync(
        DatabaseScreenNavigation startScreen, object? parameter)
    {
        // Without a verified connection, a warning box is shown and None is returned without
        // opening any screen.
        if (!HasValidServerConnection)
        {
            DXMessageBox.Show(
                "Please select a SQL Server instance and verify the connection first.\n\n" +
                "Use the \"Test Connection\" button or select a server from the dropdown to establish a connection.",
                "SQL Server Connection Required",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return DatabaseScreenNavigation.None;
        }

        var ownerWindow = parameter as Window;
        var currentScreen = startScreen;

        // Each screen returns the next screen to show. For example, CreateNew returning
        // RestoreBackup opens the restore screen next. A return of None or ConnectToDatabase ends
        // the loop, and any unlisted value maps to None.
        while (currentScreen is not DatabaseScreenNavigation.None
            and not DatabaseScreenNavigation.ConnectToDatabase)
        {
            currentScreen = currentScreen switch
            {
                DatabaseScreenNavigation.CreateNew => await ShowCreateNewDatabaseAsync(parameter),
                DatabaseScreenNavigation.RestoreBackup => await ShowRestoreBackupAsync(parameter),
                DatabaseScreenNavigation.DemoDatabase => await ShowDemoModeAsync(parameter),
                _ => DatabaseScreenNavigation.None
            };

            // Dialog was closed — stop the loop
            if (ownerWindow is not { IsLoaded: true })
                return currentScreen;
        }

        // Reached when a screen returns None or ConnectToDatabase while the dialog is still open.
        // Both cases return None.
        return DatabaseScreenNavigation.None;
    }

    /// <summary>
    /// CallerMemberName supplies the caller's name when no argument is given, though the setters
    /// here pass names explicitly.
    /// </summary>
    protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Raised by OnPropertyChanged for every bound property change.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
