namespace AlveTro.Startup.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Services;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Models;
using AlveTro.Startup.Services;

/// <summary>
/// One hosted page in the startup screen's SQL tools panel.
/// </summary>
public sealed class SqlToolsPage
{
    /// <summary>Navigation key of the page.</summary>
    public required string Key { get; init; }

    /// <summary>Page title shown in the panel header.</summary>
    public required string Title { get; init; }

    /// <summary>Optional line shown under the title.</summary>
    public string SubTitle { get; init; } = string.Empty;

    /// <summary>Header background accent colour.</summary>
    public string Accent { get; init; } = "#1565C0";

    /// <summary>Subtitle foreground colour.</summary>
    public string SubTitleForeground { get; init; } = "#B3E5FC";

    /// <summary>The page content model.</summary>
    public required object Content { get; init; }

    /// <summary>Optional callback run when the panel closes.</summary>
    public Func<Task>? OnClosedAsync { get; init; }
    /// <summary>Whether the page header shows the internal Back button so the user can return to the tiles.</summary>
    public bool AllowBack { get; init; } = true;
}

/// <summary>
/// A LorraBex vendor offered in the store-identity combo.
/// </summary>
public sealed class StoreIdentityVendor
{
    /// <summary>RS vendor id.</summary>
    public required int VendorId { get; init; }

    /// <summary>Full vendor display name.</summary>
    public required string Name { get; init; }

    /// <summary>Short vendor name.</summary>
    public required string NameShort { get; init; }

    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>
/// Store identity panel: the store number and vendor entered by the user are
/// verified against LorraBex, and can be pre-filled from the most recently
/// used database.
/// </summary>
public class StartupStoreIdentityViewModel : INotifyPropertyChanged
{
    private readonly ILogger<StartupStoreIdentityViewModel> _logger;
    private readonly IApiTokenManager _tokenManager;
    private readonly IStoreValidationService _storeValidationService;
    private string _storeNumber = string.Empty;
    private StoreIdentityVendor? _selectedVendor;
    private string _statusMessage = string.Empty;
    private bool _isStatusError;
    private bool _isVerifying;
    private bool _isVerified;
    private string? _verifiedStoreName;

    /// <summary>Creates the view model.</summary>
    public StartupStoreIdentityViewModel(
        ILogger<StartupStoreIdentityViewModel> logger,
        IApiTokenManager tokenManager,
        IStoreValidationService storeValidationService)
    {
        _logger = logger;
        _tokenManager = tokenManager;
        _storeValidationService = storeValidationService;
        LoadVendors();
        // CanVerify is evaluated each time WPF requeries the command, so the button follows
        // StoreNumber, SelectedVendor and IsVerifying.
        VerifyCommand = new AsyncRelayCommand(_ => VerifyAsync(), _ => CanVerify);
    }

    /// <summary>Raised when a property value changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Collection of vendors relevant to issue reporting.</summary>
    public ObservableCollection<StoreIdentityVendor> Vendors { get; } = new();

    /// <summary>Command that verifies the store number and vendor.</summary>
    public System.Windows.Input.ICommand VerifyCommand { get; }

    /// <summary>Store number typed by the user.</summary>
    public string StoreNumber
    {
        get => _storeNumber;
        set
        {
            _storeNumber = value;
            // Any edit to the store number invalidates an earlier confirmation and its status
            // line.
            ResetVerification();
            OnPropertyChanged();
        }
    }

    /// <summary>Vendor selected by the user.</summary>
    public StoreIdentityVendor? SelectedVendor
    {
        get => _selectedVendor;
        set
        {
            _selectedVendor = value;
            // Changing the vendor invalidates an earlier confirmation in the same way as editing
            // the store number.
            ResetVerification();
            OnPropertyChanged();
        }
    }

    /// <summary>Status line shown under the form.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set { _statusMessage = value; OnPropertyChanged(); }
    }

    /// <summary>Whether the status line reports a failure.</summary>
    public bool IsStatusError
    {
        get => _isStatusError;
        private set { _isStatusError = value; OnPropertyChanged(); }
    }

    /// <summary>True while the verification is running.</summary>
    public bool IsVerifying
    {
        get => _isVerifying;
        private set { _isVerifying = value; OnPropertyChanged(); }
    }

    /// <summary>True once the store number and vendor check out.</summary>
    public bool IsVerified
    {
        get => _isVerified;
        private set { _isVerified = value; OnPropertyChanged(); }
    }

    /// <summary>Whether the verify button is enabled.</summary>
    public bool CanVerify => !IsVerifying && !string.IsNullOrWhiteSpace(StoreNumber) && SelectedVendor != null;

    /// <summary>
    /// True when the user confirmed the entered identity.
    /// </summary>
    public bool Confirmed { get; set; }

    /// <summary>Builds the capture context from the entered store identity.</summary>
    public StartupIssueContext BuildContext(string serverName, string errorMessage) => new()
    {
        StoreNumber = StoreNumber.Trim(),
        StoreName = _verifiedStoreName,
        VendorName = SelectedVendor?.Name,
        VendorId = SelectedVendor?.VendorId ?? 0,
        ServerName = serverName,
        ErrorMessage = errorMessage
    };

    /// <summary>
    /// Pre-fills the store number and vendor from the most recently used database,
    /// when its name follows the standard convention.
    /// </summary>
    /// <param name="connectionsFilePath">The connections file (JSON), with a top-level SqlServers list.</param>
    public void PrefillFromLastDatabase(string connectionsFilePath)
    {
        try
        {
            // Missing file, missing SqlServers, a database with no usable name or an unparseable
            // name all leave the form untouched; any other failure, such as malformed JSON or a
            // non-array list, is caught below and only logged as a warning.
            if (!File.Exists(connectionsFilePath)) return;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(connectionsFilePath));
            if (!document.RootElement.TryGetProperty("SqlServers", out JsonElement servers)) return;

            string? databaseName = null;
            DateTime latest = DateTime.MinValue;
            bool foundActive = false;
            foreach (JsonElement server in servers.EnumerateArray())
            {
                if (!server.TryGetProperty("SqlServerDatabases", out JsonElement databases)) continue;
                foreach (JsonElement database in databases.EnumerateArray())
                {
                    if (!database.TryGetProperty("DatabaseName", out JsonElement nameElement)) continue;
                    string? name = nameElement.GetString();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // The first database flagged Active wins outright and stops the date
                    // comparison; until one is found, the one with the latest LastConnected is
                    // kept. For example, dates 1 May and 3 May with no active flag pick the 3 May
                    // one, but an Active entry seen later still replaces it.
                    if (database.TryGetProperty("Active", out JsonElement active) &&
                        active.ValueKind == JsonValueKind.True && !foundActive)
                    {
                        databaseName = name;
                        foundActive = true;
                    }
                    else if (!foundActive && database.TryGetProperty("LastConnected", out JsonElement last) &&
                             last.TryGetDateTime(out DateTime value) && value > latest)
                    {
                        latest = value;
                        databaseName = name;
                    }
                }
            }

            string? vendorShort = null;
            string? storeNumber = null;
            // Both out values stay null unless the name parses, so storeNumber is only
            // dereferenced after a successful parse.
            if (!DatabaseNameBuilder.TryParseStoreDatabaseName(databaseName, out vendorShort, out storeNumber)) return;

            // Setting through the properties runs ResetVerification, so a prefill clears any
            // earlier verified state. A vendor short name not in the list leaves SelectedVendor
            // null, which keeps Verify disabled.
            StoreNumber = storeNumber!;
            SelectedVendor = Vendors.FirstOrDefault(v =>
                string.Equals(v.NameShort, vendorShort, StringComparison.OrdinalIgnoreCase));

            _logger.LogInformation(
                "Pre-filled startup identity from database name {DatabaseName}: store {StoreNumber} vendor {Vendor}",
                databaseName, storeNumber, vendorShort);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not pre-fill store identity from {Path}", connectionsFilePath);
        }
    }

    private async Task VerifyAsync()
    {
        // The vendor is checked again because the command can be invoked after the selection
        // changed; this also gives the compiler a non-null SelectedVendor below.
        if (!CanVerify || SelectedVendor == null) return;

        StoreIdentityVendor vendor = SelectedVendor;
        string enteredStore = StoreNumber;
        IsVerifying = true;
        IsStatusError = false;
        StatusMessage = "Checking with LorraBex...";
        try
        {
            string store = StoreNumber.Trim();
            // The identity must be set before the token refresh, which is what actually tests the
            // store number and vendor; an empty token is treated as a rejection.
            _tokenManager.SetStartupIdentity(store, SelectedVendor.VendorId);

            if (string.IsNullOrEmpty(await _tokenManager.RefreshTokenAsync()))
            {
                // The identity is cleared on every failure path so a rejected store number is not
                // left on the token manager.
                _tokenManager.SetStartupIdentity(null, 0);
                // Connectivity is checked only after a failed refresh, to tell a wrong store or
                // vendor apart from being offline.
                bool connected = await _storeValidationService.IsInternetAvailableAsync();
                IsStatusError = true;
                StatusMessage = connected
                    ? vendor.Name + " store " + store + " was not recognised. Check the store number and vendor."
                    : "No internet connection. An issue can only be submitted while this computer is online.";
                return;
            }

            // The store record only supplies a display name; a null record still counts as
            // verified, and the status line then omits the name.
            var store_record = await _storeValidationService.ValidateStoreAsync(store, vendor.VendorId);
            // The entry changed while the check ran, so this result no longer applies.
            if (!ReferenceEquals(vendor, SelectedVendor) || StoreNumber != enteredStore) return;
            _verifiedStoreName = store_record?.Name;
            IsVerified = true;
            StatusMessage = string.IsNullOrWhiteSpace(_verifiedStoreName)
                ? $"Confirmed: {vendor.Name} store {store}."
                : $"Confirmed: {vendor.Name} store {store} — {_verifiedStoreName}.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify startup store identity");
            _tokenManager.SetStartupIdentity(null, 0);
            IsStatusError = true;
            StatusMessage = "Could not check the store number: " + ex.Message;
        }
        finally
        {
            IsVerifying = false;
            // Forces WPF to requery CanExecute, since CanVerify depends on IsVerifying but raises
            // no change notification of its own.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    private void LoadVendors()
    {
        foreach (VendorTypeEnum vendorType in Enum.GetValues<VendorTypeEnum>())
        {
            // None and IT are not store vendors, and a vendor type whose LorraBexVendor has id 0 is
            // skipped as well, so every listed vendor has a non-zero id.
            if (vendorType == VendorTypeEnum.None || vendorType == VendorTypeEnum.IT) continue;

            LorraBexVendor systemVendor = new(vendorType);
            if (systemVendor.VendorId == 0) continue;

            Vendors.Add(new StoreIdentityVendor
            {
                VendorId = systemVendor.VendorId,
                Name = systemVendor.Name,
                NameShort = systemVendor.NameShort
            });
        }
    }

    private void ResetVerification()
    {
        // Skips raising change notifications when there is nothing to clear, such as on every
        // keystroke before the first check.
        if (!IsVerified && string.IsNullOrEmpty(StatusMessage)) return;

        IsVerified = false;
        _verifiedStoreName = null;
        StatusMessage = string.Empty;
        IsStatusError = false;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
