using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.ViewModels;
using AlveTro.Startup.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;

namespace AlveTro.Startup.Services;

/// <summary>
/// Service for validating software licenses during application startup
/// Integrates with existing ApiClientService and splash screen progress
/// </summary>
public class LicenseValidationService : ILicenseValidationService
{
    #region Fields

    private const string ValidationStateSettingKey = "LicenseValidationState";
    private readonly ILogger<LicenseValidationService> _logger;
    private readonly IApiClientService _apiClientService;
    private readonly IConnectionStringProvider _connectionStringProvider;
    private readonly IServiceProvider _serviceProvider;
    private readonly ApplicationSettingsService _applicationSettingsService;
    private readonly ILicenseIntegrityService _licenseIntegrityService;
    private readonly IConfiguration _configuration;
    private readonly IDemoModeService _demoModeService;

    // Splash screen ViewModel for progress updates
    private SplashScreenNewViewModel _splashViewModel;

    // Cached SQL Server version metadata used to enrich license telemetry.
    // Cleared on a database change so the next telemetry call re-probes the real one.
    private SQLServerVersionResult _sqlServerVersion;

    /// <summary>
    /// The fire-and-forget background license validation spawned by the latest
    /// <see cref="ValidateLicenseAsync"/>. It still writes
    /// <c>ApplicationSettingsService.ApplicationLicense</c> when it completes; callers that
    /// need that write to be done before they proceed await
    /// <see cref="WaitForPendingValidationAsync"/> rather than racing it.
    /// </summary>
    private Task _pendingBackgroundValidation;

    // Database the connection provider last reported, and a counter bumped on every
    // change of database so work started for an older database can discard itself.
    private string _lastConnectionKey;
    private int _databaseGeneration;

    // Database the license was last confirmed against online (loaded lazily from file).
    private string _onlineValidatedDatabaseKey;
    private bool _onlineValidatedDatabaseKeyLoaded;

    private readonly object _databaseChangeLock = new object();

    #endregion

    #region Event

    /// <summary>
    /// Event raised when license status changes during background validation.
    /// Allows MainWindow to respond to mid-session license expiration or invalidation.
    /// </summary>
    public event EventHandler<LicenseStatusChangedEventArgs> LicenseStatusChanged;

    #endregion

    #region Constructor

    public LicenseValidationService(
        ILogger<LicenseValidationService> logger,
        IApiClientService apiClientService,
        IConnectionStringProvider connectionStringProvider,
        IServiceProvider serviceProvider,
        ApplicationSettingsService applicationSettingsService,
        ILicenseIntegrityService licenseIntegrityService,
        IConfiguration configuration,
        IDemoModeService demoModeService)
    {
        _logger = logger;
        _apiClientService = apiClientService;
        _connectionStringProvider = connectionStringProvider;
        _serviceProvider = serviceProvider;
        _applicationSettingsService = applicationSettingsService;
        _licenseIntegrityService = licenseIntegrityService;
        _configuration = configuration;
        _demoModeService = demoModeService;

        // The constructor seeds the last key so that the first ConnectionStringChanged event for
        // the already-active database is treated as a duplicate and clears nothing. A connection
        // string that is unavailable at construction gives a null key.
        _lastConnectionKey = LicenseDatabaseKeyPolicy.ConnectionKey(SafeActiveConnectionString());
        _connectionStringProvider.ConnectionStringChanged += OnConnectionStringChanged;
    }

    /// <summary>
    /// Reading the active connection string can throw before a database has been chosen. Callers
    /// treat null as "unknown database".
    /// </summary>
    private string SafeActiveConnectionString()
    {
        try
        {
            return _connectionStringProvider.ActiveConnectionString;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Active connection string not available yet");
            return null;
        }
    }

    // =====================================================
    // DATABASE CHANGE HANDLING
    // =====================================================

    /// <summary>
    /// Called when the user switches SQL Server databases mid-session. Each database is
    /// its own store and its own license, so cached license state — in ApplicationSettingsService,
    /// the API token cache, and the API client's per-session caches — must be re-derived from
    /// the new database. The next license information request then goes to the license
    /// service.
    /// </summary>
    private void OnConnectionStringChanged(object sender, string newConnectionString)
    {
        // The connection provider may raise this again for the SAME database.
        // Only a change of effective database clears — and the generation token lets
        // background validations in flight for the old database discard themselves.
        string newKey = LicenseDatabaseKeyPolicy.ConnectionKey(newConnectionString);
        // The comparison and the increment happen together under the lock. Two change
        // notifications for the same key therefore bump the generation only once. The cache
        // clearing runs outside the lock because it deletes a file and calls other services.
        lock (_databaseChangeLock)
        {
            if (string.Equals(newKey, _lastConnectionKey, StringComparison.Ordinal))
            {
                return;
            }

            _lastConnectionKey = newKey;
            _databaseGeneration++;
        }

        // This runs only for a real change of effective database. Repeated notifications for the
        // same key return early above and leave the confirmed-online marker, the token and the
        // offline mode untouched.
        ClearCachedLicenseForDatabaseChange(newKey);
    }

    private void ClearCachedLicenseForDatabaseChange(string newConnectionKey)
    {
        try
        {
            _logger.LogInformation(
                "Database changed to {Database} - cached license cleared; the next license check goes to the license service",
                newConnectionKey ?? "(unknown)");

            // The online verdict was for the old database. Both caches go: the memory
            // copy and the file (which outlives the process).
            ForgetOnlineValidatedDatabase();

            // SQL Server version metadata is per-database; re-probe on the next telemetry call.
            _sqlServerVersion = null;

            // GetService returns null when no token manager is registered, and the call is then
            // skipped.
            _serviceProvider.GetService<IApiTokenManager>()?.InvalidateToken();
            // Offline license mode is cleared so that the new database is not treated as offline
            // on the strength of the old one.
            _applicationSettingsService.SetOfflineLicenseMode(false, 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Clearing cached license state after a database change failed");
        }
    }

    // =====================================================
    // PER-DATABASE LICENSE PROOF
    // =====================================================
    // One marker file in the application's common data folder naming the database
    // the license was last confirmed against online.

    private const string OnlineValidatedDatabaseFileName = "LicenseOnlineValidatedDatabase.txt";

    private string OnlineValidatedDatabaseFilePath =>
        System.IO.Path.Combine(
            AlveTro.Common.Helper.PathHelper.GetCommonApplicationDataLorraBexApplicationPath(AlveTro.Common.Enums.LorraBexApplicationType.AlveTro),
            OnlineValidatedDatabaseFileName);

    private string GetOnlineValidatedDatabaseKey()
    {
        lock (_databaseChangeLock)
        {
            // The loaded flag is set before the read. A failed read is not retried on every call;
            // the key stays null, which means online validation is required, until it is forgotten
            // or a new one is remembered.
            if (!_onlineValidatedDatabaseKeyLoaded)
            {
                _onlineValidatedDatabaseKeyLoaded = true;
                try
                {
                    var path = OnlineValidatedDatabaseFilePath;
                    _onlineValidatedDatabaseKey = System.IO.File.Exists(path)
                        ? System.IO.File.ReadAllText(path).Trim()
                        : null;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not read {File}", OnlineValidatedDatabaseFileName);
                    _onlineValidatedDatabaseKey = null;
                }
            }
            return _onlineValidatedDatabaseKey;
        }
    }

    /// <summary>
    /// The memory copy is cleared and marked as loaded. A later GetOnlineValidatedDatabaseKey then
    /// returns null instead of re-reading a file that may have failed to delete.
    /// </summary>
    private void ForgetOnlineValidatedDatabase()
    {
        lock (_databaseChangeLock)
        {
            _onlineValidatedDatabaseKey = null;
            _onlineValidatedDatabaseKeyLoaded = true;
        }
        try
        {
            // File.Delete does not throw when the file is missing, so clearing with nothing
            // recorded is harmless.
            System.IO.File.Delete(OnlineValidatedDatabaseFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete {File}", OnlineValidatedDatabaseFileName);
        }
    }

    private void RememberOnlineValidatedDatabase(string databaseKey, int generation)
    {
        if (databaseKey == null)
        {
            return;
        }
        lock (_databaseChangeLock)
        {
            // Switched databases while the check was in flight: the verdict was for
            // the old one, so it must not stamp the new one.
            if (generation != _databaseGeneration)
            {
                return;
            }
            _onlineValidatedDatabaseKey = databaseKey;
            _onlineValidatedDatabaseKeyLoaded = true;
        }
        try
        {
            // If the write fails, the in-memory key still holds for this process. The next process
            // start will require an online check again.
            System.IO.File.WriteAllText(OnlineValidatedDatabaseFilePath, databaseKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record the online-validated database in {File}", OnlineValidatedDatabaseFileName);
        }
    }

    private async Task<string> GetCurrentDatabaseKeyAsync()
    {
        var connectionString = SafeActiveConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }
        try
        {
            await using var connection = new SqlConnection(connectionString);
            // The key combines the connection string with the database's create_date. A database
            // dropped and recreated under the same name gets a new key, and needs a fresh online
            // check.
            var createDate = await connection.ExecuteScalarAsync<DateTime?>(
                "SELECT create_date FROM sys.databases WHERE database_id = DB_ID()");
            // A null create_date, meaning no matching row, is still passed to DatabaseKey. What
            // key results from that is for that policy to decide.
            return LicenseDatabaseKeyPolicy.DatabaseKey(connectionString, createDate);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the database identity for the license check");
            return null;
        }
    }

    private int CurrentDatabaseGeneration
    {
        get { lock (_databaseChangeLock) { return _databaseGeneration; } }
    }

    private bool StillSameDatabase(int generation, string work)
    {
        if (generation == CurrentDatabaseGeneration)
        {
            return true;
        }
        _logger.LogInformation("{Work} discarded - the database changed while it was running", work);
        return false;
    }

    /// <summary>
    /// Set the splash screen ViewModel for progress updates
    /// </summary>
    public void SetSplashViewModel(SplashScreenNewViewModel splashViewModel)
    {
        _splashViewModel = splashViewModel;
    }

    /// <summary>
    /// Update splash screen status message on UI thread
    /// </summary>
    private void UpdateSplashStatus(string message)
    {
        try
        {
            if (_splashViewModel != null)
            {
                // Dispatcher.Invoke blocks the caller until the UI thread applies the text. Any
                // failure, including having no application at all, is ignored.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    _splashViewModel.CurrentStepText = message;
                });
            }
        }
        catch
        {
            // Ignore errors updating splash - not critical
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Validate the software license during application startup.
    /// Uses cached license for instant startup, then validates in background.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateLicenseAsync()
    {
        _logger.LogInformation("Starting license validation...");

        try
        {
            // DEMO MODE: bypass license validation entirely and synthesize a demo license in
            // memory for this session only.
            if (_demoModeService.IsInDemoMode)
            {
                _logger.LogInformation("Demo mode active — bypassing license validation, issuing demo license");

                var demoLicense = new SoftwareLicenseDetailModelDTO
                {
                    StoreNumber = "99999",
                    VendorID = (int)AlveTro.Common.Enums.VendorTypeEnum.NotSet,
                    ExpirationDate = DateTime.Today.AddDays(7),
                    StoreCount = 1,
                    PCCount = 1,
                    LastUpdated = DateTime.Now,
                    LastUpdatedFromAPI = DateTime.Now
                };
                _applicationSettingsService.SetApplicationLicenseForSessionOnly(
                    new AlveTro.Common.Models.ApplicationLicenseSettings
                    {
                        StoreNumber = demoLicense.StoreNumber,
                        VendorID = demoLicense.VendorID,
                        ExpirationDate = demoLicense.ExpirationDate,
                        StoreCount = demoLicense.StoreCount,
                        PCCount = demoLicense.PCCount,
                        LastUpdated = demoLicense.LastUpdated,
                        LastUpdatedFromAPI = demoLicense.LastUpdatedFromAPI
                    });
                return LicenseValidationResult.Success(demoLicense);
            }

            // Ensure persisted settings are loaded from database before accessing ApplicationLicense.
            await _applicationSettingsService.EnsureInitializedAsync();

            // One-time configuration fix-up for stores that stored the old MySQL driver choice.
            if (MySqlConnectorDefault.Migrate(_applicationSettingsService))
            {
                _logger.LogInformation("MySQL driver: moved stored UseMySqlConnector=False to the new default (MySqlConnector)");
            }
            // Move a transitioned store that had been left on the old vendor settings,
            // and reset the main table freshness marker.
            if (PriceLevelModelExtensions.MigrateTransitionedObriToStore(_applicationSettingsService))
            {
                _logger.LogWarning("Moved this store from Primary Vendor Do it Best + Price Levels ObriTo to ObriTo, transitioned");
                // The freshness marker is reset only when the vendor migration actually moved the
                // store.
                await MainTableFreshnessMarker.ResetMainTableFreshnessMarkerAsync(_applicationSettingsService);
            }

            // The identity check comes before the database key and the cached-license decisions.
            // It can restore StoreNumber and the vendor in settings, and dbStoreNumber and the
            // credentials below must see the restored values.
            var identityContradiction = await CheckIdentityAgainstDatabaseAsync();
            if (identityContradiction != null)
            {
                return identityContradiction;
            }

            // The generation is captured before any awaits. The background tasks and
            // RememberOnlineValidatedDatabase compare against this value, so they can tell that
            // the database was switched during their own work.
            var databaseGeneration = CurrentDatabaseGeneration;
            var databaseKey = await GetCurrentDatabaseKeyAsync();
            // Offline shortcut allowed only when this database has had an online check.
            var onlineCheckRequired = !LicenseDatabaseKeyPolicy.CachedLicenseTrusted(
                databaseKey, GetOnlineValidatedDatabaseKey());
            if (onlineCheckRequired)
            {
                _logger.LogInformation(
                    "No online license check yet for database {Database} - not using the cached license",
                    databaseKey ?? "(unknown)");
            }
            var cachedLicense = _applicationSettingsService.ApplicationLicense;
            var dbStoreNumber = _applicationSettingsService.StoreNumber;

            // Treat a license that belongs to a different store than the one configured
            // in this database as no license at all.
            if (cachedLicense != null
                && !string.IsNullOrEmpty(cachedLicense.StoreNumber)
                && !string.IsNullOrEmpty(dbStoreNumber)
                && !string.Equals(cachedLicense.StoreNumber, dbStoreNumber, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning(
                    "Cached license store '{CachedStore}' does not match database store '{DbStore}' — discarding cached license and forcing full validation",
                    cachedLicense.StoreNumber, dbStoreNumber);
                cachedLicense = null;
            }

            // This is the only instant-start path. It needs a confirmed-online database, a cached
            // license for this store and IsValid all at once. The returned result comes from the
            // cache; the refresh that follows may later replace ApplicationLicense.
            if (!onlineCheckRequired && cachedLicense != null && cachedLicense.IsValid)
            {
                _logger.LogInformation(
                    "Using cached license for instant startup - Store: {StoreNumber}, Expires: {ExpirationDate}",
                    cachedLicense.StoreNumber,
                    cachedLicense.ExpirationDate);

                // Convert cached license to DTO for result and trigger background refresh
                var licenseDTO = ConvertToLicenseDTO(cachedLicense);

                // Fire and forget background validation - refreshes license data
                _pendingBackgroundValidation = ValidateAndRefreshLicenseInBackgroundAsync(databaseGeneration);

                return LicenseValidationResult.Success(licenseDTO);
            }

            // No valid cached license - need to validate against server
            if (cachedLicense != null)
            {
                _logger.LogInformation("Cached license is expired (expires: {ExpirationDate}) - attempting auto-validation", cachedLicense.ExpirationDate);
            }
            else
            {
                _logger.LogInformation("No cached license found - attempting auto-validation with stored credentials");
            }

            var storeNumber = _applicationSettingsService.StoreNumber;
            var vendorId = _applicationSettingsService.PrimaryVendorId;

            if (string.IsNullOrEmpty(storeNumber))
            {
                _logger.LogWarning("Store number not found in settings - cannot auto-validate, configuration required");
                return LicenseValidationResult.FailMissingStoreNumber();
            }

            // A vendor ID of 0 means no vendor is set.
            if (vendorId == 0)
            {
                _logger.LogWarning("Vendor ID not found in settings (VendorType={VendorType}) - cannot auto-validate, configuration required", _applicationSettingsService.PrimaryVendorType);
                return LicenseValidationResult.FailMissingVendor();
            }

            _logger.LogInformation("Found stored credentials - Store: {StoreNumber}, Vendor: {VendorId} ({VendorName})",
                storeNumber, vendorId, _applicationSettingsService.PrimaryVendorNameShort);

            // Update splash status
            UpdateSplashStatus($"Validating license for store {storeNumber}...");

            // Use the auto-detected/stored credentials
            var credentials = (StoreNumber: storeNumber, VendorId: vendorId);

            // Check if we can validate offline first (fast path - no network needed).
            // Only offline-eligible when this database has had an online check.
            var offlineResult = await AttemptOfflineValidationAsync();
            // The offline check runs even when an online check is required. Its result is reused
            // below as a fallback if the service cannot answer, and it is also returned when there
            // is no internet connection.
            if (offlineResult.IsValid && !onlineCheckRequired)
            {
                _logger.LogInformation("License validated offline - skipping network call for faster startup");
                _pendingBackgroundValidation = RefreshLicenseInBackgroundAsync(credentials, databaseGeneration);
                return offlineResult;
            }

            // No valid cached state - check if we have internet for auto-validation
            var hasInternet = await _apiClientService.InternetConnectionIsAvailableAsync();
            
            // With no internet, the offline result is returned even when onlineCheckRequired is
            // true, so it may well be a success. In that case the database still never becomes
            // confirmed online until a later run reaches the service.
            if (!hasInternet)
            {
                _logger.LogWarning("No internet connection available - offline validation also failed ({Reason})", offlineResult.FailureReason);
                return offlineResult;
            }

            // Internet available and no valid cached license - contact API for auto-validation
            _logger.LogInformation("Internet available - contacting license server for auto-validation");
            UpdateSplashStatus("Contacting license server...");

            var licenseRequestModel = new ApplicationLicenseRequestModel
            {
                StoreNumber = credentials.StoreNumber,
                VendorId = credentials.VendorId,
                PCGUID = GetPCGUID(),
                PCName = Environment.MachineName,
                RSApplicationId = "MM",
                ValuesDictionary = await GetMachineValuesDictionaryAsync()
            };

            _logger.LogInformation("Calling license API for store {StoreNumber}",credentials.StoreNumber);
            
            var licenseResult =await _apiClientService.GetApplicationLicenseAsync(licenseRequestModel);
            // This fallback applies only when the online check was forced by an unconfirmed
            // database and the offline state for this database still passes. A null answer or a
            // service-side failure then keeps the session running instead of failing startup. A
            // real rejection from the service still falls through to ProcessLicenseResponse below.
            if (onlineCheckRequired && offlineResult.IsValid &&
                (licenseResult == null || IsServiceSideFailure(licenseResult)))
            {
                // The service could not answer, and the offline state for this
                // database is valid - keep using it.
                _logger.LogWarning("License service gave no answer after the database change - using this database's offline license state");
                return offlineResult;
            }
            // The generation was captured before the database key was read. If the user switched
            // databases while the request was in flight, the answer belongs to the old store, so
            // nothing is saved and nothing is remembered. The caller gets a retryable ApiError
            // rather than a verdict for the wrong database.
            if (!StillSameDatabase(databaseGeneration, "License check"))
            {
                // This check's answer is for the old database.
                return LicenseValidationResult.Fail(LicenseFailureReason.ApiError,
                    "The database changed while the license was being checked. Please try again.");
            }

            var result = ProcessLicenseResponse(licenseResult, credentials.StoreNumber, credentials.VendorId);
            if (result.IsValid)
            {
                // The database is stamped as confirmed online only after ProcessLicenseResponse
                // has accepted and saved the license. RememberOnlineValidatedDatabase re-checks
                // the generation under the lock, so a switch after this point still cannot stamp
                // the new database. A null databaseKey, meaning the identity could not be read, is
                // never recorded.
                RememberOnlineValidatedDatabase(databaseKey, databaseGeneration);
                _logger.LogInformation("Auto-validation succeeded - license valid until {ExpirationDate}, StoreCount: {StoreCount}",
                    licenseResult?.ExpirationDate, licenseResult?.StoreCount);
                UpdateSplashStatus($"License validated - Expires: {licenseResult?.ExpirationDate:MM/dd/yyyy}");

                // Save offline validation state for future offline startups
                if (licenseResult != null)
                {
                    await UpdateOfflineValidationStateAsync(licenseResult);
                }

                // Pre-fetch API token in background (non-blocking, non-fatal)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var apiTokenManager = _serviceProvider.GetService<IApiTokenManager>();
                        if (apiTokenManager != null)
                        {
                            await apiTokenManager.GetTokenAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Initial API token acquisition failed (non-fatal)");
                    }
                });
            }
            else
            {
                _logger.LogWarning("Auto-validation failed - Reason: {Reason}, Error: {Error}, API ErrorText: {ErrorText}",
                    result.FailureReason, result.ErrorMessage, licenseResult?.ErrorText);

                // Clear offline state if the server explicitly rejected
                if (ShouldClearOfflineState(result.FailureReason))
                {
                    // The offline state is cleared only for explicit rejections, as decided by
                    // ShouldClearOfflineState.
                    await ClearValidationStateAsync();
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any unexpected exception falls back to the offline check. Its result is returned
            // only when it succeeds, even if the database was never confirmed online.
            _logger.LogError(ex, "License validation failed with exception - attempting offline validation");

            var offlineResult = await AttemptOfflineValidationAsync();
            
            if (offlineResult.IsValid)
            {
                return offlineResult;
            }

            return LicenseValidationResult.Fail(
                LicenseFailureReason.ApiError,
                "Unexpected error: " + ex.Message);
        }
    }

    /// <summary>
    /// Performs background license validation after using cached license
    /// Non-blocking - app is already started with cached license
    /// </summary>
    private async Task ValidateAndRefreshLicenseInBackgroundAsync(int databaseGeneration)
    {
        try
        {
            // Wait a few seconds to not interfere with startup performance
            await Task.Delay(5000);

            var storeNumber = _applicationSettingsService.StoreNumber;
            var vendorId = _applicationSettingsService.PrimaryVendorId;

            if (string.IsNullOrEmpty(storeNumber) || vendorId == 0)
            {
                _logger.LogWarning("Background validation skipped - missing credentials");
                return;
            }

            var credentials = (StoreNumber: storeNumber, VendorId: vendorId);

            // Check internet availability
            var hasInternet = await _apiClientService.InternetConnectionIsAvailableAsync();
            if (!hasInternet)
            {
                _logger.LogDebug("No internet connection - skipping background license validation");
                return;
            }

            var licenseRequestModel = new ApplicationLicenseRequestModel
            {
                StoreNumber = credentials.StoreNumber,
                VendorId = credentials.VendorId,
                PCGUID = GetPCGUID(),
                PCName = Environment.MachineName,
                RSApplicationId = "MM",
                ValuesDictionary = await GetMachineValuesDictionaryAsync()
            };

            _logger.LogDebug("Background license validation starting for store {StoreNumber}", credentials.StoreNumber);

            var licenseResult = await _apiClientService.GetApplicationLicenseAsync(licenseRequestModel);

            // The generation is checked after the network call and before any write, so a response
            // for an older database is dropped without touching settings.
            if (!StillSameDatabase(databaseGeneration, "Background license validation"))
            {
                return;
            }

            // Only a response with no error text is saved. An expired license is saved too, so
            // that ApplicationLicense reflects the expiry before the event tells MainWindow to
            // suspend.
            if (licenseResult != null && string.IsNullOrEmpty(licenseResult.ErrorText))
            {
                 // A response for a different store is withheld and the cached license kept.
                 if (!SaveLicenseToSettings(licenseResult, credentials.StoreNumber, credentials.VendorId))
                 {
                     return;
                 }

                 // The comparison uses dates only: a license that expires today is still valid
                 // today. For example, an ExpirationDate of midnight today against a Date of today
                 // passes.
                 var isValidLicense = licenseResult.ExpirationDate >= DateTime.Now.Date;

                await UpdateOfflineValidationStateAsync(licenseResult);

                 if (isValidLicense)
                 {
                    _logger.LogInformation(
                        "Background license validation completed - license is valid until {ExpirationDate}",
                        licenseResult.ExpirationDate);
                 }
                 else
                 {
                    _logger.LogWarning(
                        "Background license validation completed - license is EXPIRED (expired: {ExpirationDate})",
                        licenseResult.ExpirationDate);

                    // Notify MainWindow about mid-session expiration so it can
                    // suspend the UI and show the In-App Purchase modal.
                    NotifyLicenseExpired(licenseResult);
                 }
             }
             else if (licenseResult == null)
             {
                 // No answer from the licensing service: the license is not known to be
                 // invalid, so the cached license is kept.
                _logger.LogWarning(
                    "Background license validation could not reach the licensing service - keeping the cached license");

                NotifyLicenseServiceUnavailable();
             }
             else if (IsServiceSideFailure(licenseResult))
             {
                _logger.LogWarning(
                    "Background license validation could not get an answer — the licensing service reported an internal failure: {Error}",
                    licenseResult.ErrorText);

                NotifyLicenseServiceUnavailable();
             }
             else
             {
                _logger.LogWarning(
                    "Background license validation received invalid response: {Error}", licenseResult.ErrorText);

                NotifyLicenseValidationFailed(licenseResult.ErrorText);
             }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Background license validation failed - will retry on next startup");
        }
    }

    /// <summary>
    /// Performs background license refresh after using cached license
    /// Non-blocking - app is already started with cached license
    /// </summary>
    private async Task RefreshLicenseInBackgroundAsync((string StoreNumber, int VendorId) credentials, int databaseGeneration)
    {
        try
        {
            // Wait a few seconds to not interfere with startup performance
            await Task.Delay(5000);

            // Check internet availability
            var hasInternet = await _apiClientService.InternetConnectionIsAvailableAsync();
            if (!hasInternet)
            {
                _logger.LogDebug("No internet connection - skipping background license refresh");
                return;
            }

            var licenseRequestModel = new ApplicationLicenseRequestModel
            {
                StoreNumber = credentials.StoreNumber,
                VendorId = credentials.VendorId,
                PCGUID = GetPCGUID(),
                PCName = Environment.MachineName,
                RSApplicationId = "MM",
                ValuesDictionary = await GetMachineValuesDictionaryAsync()
            };

            _logger.LogDebug("Background license refresh starting for store {StoreNumber}", credentials.StoreNumber);

            var licenseResult = await _apiClientService.GetApplicationLicenseAsync(licenseRequestModel);

            if (!StillSameDatabase(databaseGeneration, "Background license refresh"))
            {
                return;
            }

            // This refresh only saves on a clean response and logs every other outcome. It raises
            // no status event, unlike ValidateAndRefreshLicenseInBackgroundAsync.
            if (licenseResult != null && string.IsNullOrEmpty(licenseResult.ErrorText))
            {
                if (SaveLicenseToSettings(licenseResult, credentials.StoreNumber, credentials.VendorId))
                {
                    await UpdateOfflineValidationStateAsync(licenseResult);
                    _logger.LogInformation("Background license refresh completed successfully");
                }
            }
            else
            {
                _logger.LogWarning("Background license refresh received invalid response: {Error}", licenseResult?.ErrorText ?? "null response");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Background license refresh failed - will retry on next startup");
        }
    }

    /// <summary>
    /// Kick off a fire-and-forget push of the store's settings to the license service and
    /// refresh of the validated license from its answer. Does not wait on the task.
    /// No-op when store credentials aren't resolved yet.
    /// </summary>
    public void RefreshLicenseSettingsInBackground()
    {
        var storeNumber = _applicationSettingsService.StoreNumber;
        var vendorId = _applicationSettingsService.PrimaryVendorId;

        if (string.IsNullOrEmpty(storeNumber) || vendorId == 0)
        {
            _logger.LogDebug("RefreshLicenseSettingsInBackground skipped — missing store credentials");
            return;
        }

        // The generation is captured now, before the push starts. A database switch during the
        // push makes it discard its answer.
        _ = PushSettingsInBackgroundAsync((StoreNumber: storeNumber, VendorId: vendorId), CurrentDatabaseGeneration);
    }

    /// <summary>
    /// Await the fire-and-forget background license validation spawned
    /// by the latest <see cref="ValidateLicenseAsync"/>, if one is still in
    /// flight, so its <c>ApplicationSettingsService.ApplicationLicense</c> write
    /// is done before the caller proceeds.
    ///
    /// Bounded: waits at most <paramref name="timeout"/>. A missing or already
    /// completed task returns immediately.
    /// </summary>
    public async Task WaitForPendingValidationAsync(TimeSpan timeout)
    {
        // The field is read once into a local, so a validation started concurrently cannot swap
        // the task between the null check and the wait.
        var pending = _pendingBackgroundValidation;
        if (pending == null || pending.IsCompleted)
        {
            return;
        }

        try
        {
            // A timeout only stops the waiting. The background task keeps running and may still
            // write ApplicationLicense later.
            var finished = await AlveTro.Common.Helper.TaskTimeoutHelper
                .WaitOrTimeoutAsync(pending, timeout).ConfigureAwait(false);
            if (!finished)
            {
                _logger.LogDebug(
                    "Background license validation still running after {Timeout}s — not waiting further",
                    timeout.TotalSeconds);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Waiting on background license validation failed");
        }
    }

    /// <summary>
    /// Push the store's current settings (the values dictionary built from the machine,
    /// version and POS values used for validation) to the license service and save the
    /// license it returns. Fire-and-forget: never blocks the validation or startup path.
    /// </summary>
    private async Task PushSettingsInBackgroundAsync((string StoreNumber, int VendorId) credentials, int databaseGeneration)
    {
        try
        {
            var hasInternet = await _apiClientService.InternetConnectionIsAvailableAsync();
            if (!hasInternet)
            {
                _logger.LogDebug("No internet connection — skipping settings push to server");
                return;
            }

            var licenseRequestModel = new ApplicationLicenseRequestModel
            {
                StoreNumber = credentials.StoreNumber,
                VendorId = credentials.VendorId,
                PCGUID = GetPCGUID(),
                PCName = Environment.MachineName,
                RSApplicationId = "MM",
                ValuesDictionary = await GetMachineValuesDictionaryAsync()
            };

            _logger.LogInformation(
                "Pushing store settings to server for store {StoreNumber} (RSC: {RSC}, POS: {POS})",
                credentials.StoreNumber,
                licenseRequestModel.ValuesDictionary.GetValueOrDefault("RSC", "n/a"),
                licenseRequestModel.ValuesDictionary.GetValueOrDefault("PointOfSaleSystemTypeName", "n/a"));

            var licenseResult = await _apiClientService.GetApplicationLicenseAsync(licenseRequestModel);

            if (!StillSameDatabase(databaseGeneration, "Settings push"))
            {
                return;
            }

            if (licenseResult != null && string.IsNullOrEmpty(licenseResult.ErrorText))
            {
                // A response for a different store than requested is withheld and the
                // cached license kept.
                if (SaveLicenseToSettings(licenseResult, credentials.StoreNumber, credentials.VendorId))
                {
                    await UpdateOfflineValidationStateAsync(licenseResult);
                    _logger.LogInformation("Settings push completed successfully");
                }
            }
            else
            {
                _logger.LogWarning(
                    "Settings push received invalid response: {Error}",
                    licenseResult?.ErrorText ?? "null response");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Settings push failed (non-fatal) — will sync on next startup");
        }
    }

    /// <summary>
    /// Show the store configuration window for manual configuration
    /// </summary>
    public async Task<LicenseConfigurationResult> ShowLicenseConfigurationWindowAsync(
        LicenseValidationResult failedResult = null)
    {
        // HIDE SPLASH SCREEN first - we're showing needed config to the user
        _splashViewModel?.HideSplash();

        // The generation is captured before the dialog opens. If the user switches databases from
        // inside the dialog, the license it validated is not recorded as confirmed for the new
        // database.
        var databaseGeneration = CurrentDatabaseGeneration;

        try
        {
            _logger.LogInformation("Showing store configuration window...");

            // Get context message based on failure reason
            string contextMessage = failedResult?.FailureReason switch
            {
                LicenseFailureReason.LicenseExpired 
                    => $"License check failed for store {failedResult.LicenseDetails?.StoreNumber ?? "unknown"} — expiration date on file is {failedResult.LicenseDetails?.ExpirationDate:MMMM dd, yyyy}. If your license is current, your store number below may be incorrect. Correct it and click Validate.",
                LicenseFailureReason.NoLicenseFound 
                    => "No license was found for this store number. Please verify your store information below.",
                LicenseFailureReason.InvalidStoreOrVendor 
                    => "Your store number could not be verified. Please check your store configuration below.",
                LicenseFailureReason.OfflineGracePeriodExpired
                    => "Your offline grace period has expired. An internet connection is required to re-validate your license.",
                _ => failedResult?.GetUserFriendlyMessage()
            };

            // Show dialog on UI thread
            var result = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var window = new StoreConfigurationWindow(
                    _serviceProvider as IServiceProvider,
                    contextMessage,
                    failedResult?.SuggestedStoreNumber,
                    failedResult?.SuggestedVendorId ?? 0);
                window.Owner = Application.Current.MainWindow;
                var dialogResult = window.ShowDialog();
                var resultViewModel = window.DataContext as StoreConfigurationViewModel;

                // Check if user wants to return to database selection
                if (resultViewModel?.BackToDatabaseSelection == true)
                {
                    // Going back to database selection is checked before the dialog result, so it
                    // wins even if the dialog also returned true.
                    return new LicenseConfigurationResult { Success = false, Cancelled = false, BackToDatabaseSelection = true };
                }

                if (dialogResult == true)
                {
                    return new LicenseConfigurationResult
                    {
                        Success = true,
                        StoreNumber = resultViewModel?.StoreNumber,
                        VendorId = resultViewModel?.SelectedVendor?.VendorId ?? 0,
                        RscCode = resultViewModel?.SelectedRsc?.Code,
                        PosType = resultViewModel?.SelectedPosSystem?.PointOfSaleSystemTypeName,
                        LicenseDetails = resultViewModel?.ValidatedLicense
                    };
                }

                return new LicenseConfigurationResult { Success = false, Cancelled = true };
            });

            if (result.Success)
            {
                _logger.LogInformation(
                    "Store configuration completed - Store: {StoreNumber}, Vendor: {VendorId}",
                    result.StoreNumber,
                    result.VendorId);

                // The user just configured the store and the service vouched for it — record
                // this database as validated online.
                if (result.LicenseDetails != null
                    && SaveLicenseToSettings(result.LicenseDetails, result.StoreNumber, result.VendorId))
                {
                    var configuredDatabaseKey = await GetCurrentDatabaseKeyAsync();
                    RememberOnlineValidatedDatabase(configuredDatabaseKey, databaseGeneration);
                }

                // Update ApplicationSettingsService with configured values
                // This ensures the app knows about the store configuration
                UpdateStoreSettingsFromConfiguration(result);

                // Re-show splash screen for final startup progress
                _splashViewModel?.ShowSplash();
            }
            else if (result.BackToDatabaseSelection)
            {
                _logger.LogInformation("User requested to return to database selection");
            }
            else
            {
                _logger.LogInformation("Store configuration cancelled by user");
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing store configuration window");
            return new LicenseConfigurationResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    #endregion

    #region Private Methods - License Processing

    /// <summary>
    /// Process license response from API
    /// </summary>
    private LicenseValidationResult ProcessLicenseResponse(
        SoftwareLicenseDetailModelDTO license,
        string requestedStoreNumber,
        int requestedVendorId)
    {
        if (license == null)
        {
            _logger.LogWarning("License API returned null response");
            return LicenseValidationResult.Fail(
                LicenseFailureReason.ApiError,
                "The licensing server did not respond. Please try again.");
        }

        // Error text is classified by substring. Service failures are checked first so that a
        // service message mentioning "store" is not reported as a bad store number. Text matching
        // none of the patterns becomes ApiError.
        if (!string.IsNullOrEmpty(license.ErrorText))
        {
            _logger.LogWarning("License API returned error: {ErrorText}", license.ErrorText);
            
            // Service-side failures get their own reason: this is NOT a
            // store-number problem.
            if (IsServiceSideFailure(license))
            {
                return LicenseValidationResult.Fail(
                    LicenseFailureReason.ApiError,
                    "The licensing server could not complete the request. Your existing license remains in effect.",
                    license);
            }

            // The text must contain "not found" together with either "store" or "vendor". For
            // example, "Store 123 not found" maps to InvalidStoreOrVendor, while "Vendor inactive"
            // falls through.
            if ((license.ErrorText.Contains("store", StringComparison.OrdinalIgnoreCase) ||
                 license.ErrorText.Contains("vendor", StringComparison.OrdinalIgnoreCase)) &&
                license.ErrorText.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseValidationResult.Fail(
                    LicenseFailureReason.InvalidStoreOrVendor,
                    license.ErrorText,
                    license);
            }

            if (license.ErrorText.Contains("no license", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseValidationResult.Fail(
                    LicenseFailureReason.NoLicenseFound,
                    license.ErrorText,
                    license);
            }

            return LicenseValidationResult.Fail(
                LicenseFailureReason.ApiError,
                license.ErrorText,
                license);
        }

        // Check expiration
        if (license.ExpirationDate < DateTime.Now.Date)
        {
            _logger.LogWarning("License expired on {ExpirationDate}", license.ExpirationDate);
            return LicenseValidationResult.Fail(
                LicenseFailureReason.LicenseExpired,
                $"License expired on {license.ExpirationDate:MM/dd/yyyy}",
                license);
        }

        // Check license status
        if (!license.IsValid)
        {
            _logger.LogWarning("License is not valid - Status: {LicenseStatus}", license.LicenseStatus);
            return LicenseValidationResult.Fail(
                LicenseFailureReason.InvalidLicenseState,
                $"License status: {license.LicenseStatus}",
                license);
        }

        _logger.LogInformation(
            "License validated successfully - Expires: {ExpirationDate}, StoreCount: {StoreCount}",
            license.ExpirationDate,
            license.StoreCount);

        // The license that passed here may be for a different store than the one this
        // validation was asked about. If it is, it is not saved.
        if (!SaveLicenseToSettings(license, requestedStoreNumber, requestedVendorId))
        {
            return LicenseValidationResult.Fail(
                LicenseFailureReason.ApiError,
                "The licensing server answered for a different store. Your existing license remains in effect.",
                license);
        }

        return LicenseValidationResult.Success(license);
    }

    /// <summary>
    /// Update ApplicationSettingsService with values from configuration window
    /// Called after user completes manual store configuration
    /// </summary>
    private void UpdateStoreSettingsFromConfiguration(LicenseConfigurationResult result)
    {
        try
        {
            // Update store number in settings
            if (!string.IsNullOrEmpty(result.StoreNumber))
            {
                _applicationSettingsService.StoreNumber = result.StoreNumber;
                _logger.LogInformation("Updated ApplicationSettingsService.StoreNumber to '{StoreNumber}'", result.StoreNumber);
            }

            // Update vendor ID
            if (result.VendorId > 0)
            {
                // VendorId is cast straight to VendorTypeEnum. Only positive IDs reach this line.
                _applicationSettingsService.LorraBexVendor = new LorraBexVendor((VendorTypeEnum)result.VendorId);
                _logger.LogInformation("Updated ApplicationSettingsService.LorraBexVendor to {Vendor}", result.VendorId);
            }

            // Update POS system
            if (!string.IsNullOrEmpty(result.PosType))
            {
                _applicationSettingsService.PointOfSaleSystem = AlveTro.Common.Enums.PointOfSale.SystemType(result.PosType);
                _logger.LogInformation("Updated ApplicationSettingsService.PointOfSaleSystem to '{PosType}'", result.PosType);
            }

            // Verify the settings are now valid
            _logger.LogInformation(
                "ApplicationSettingsService updated - HasValidBasicInformationSettings: {Valid}",
                _applicationSettingsService.HasValidBasicInformationSettings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update ApplicationSettingsService with store settings");
        }
    }

    /// <summary>
    /// Save validated license to ApplicationSettingsService
    /// </summary>
    private bool SaveLicenseToSettings(
        SoftwareLicenseDetailModelDTO webLicense,
        string requestedStoreNumber,
        int requestedVendorId)
    {
        try
        {
            // Store identity guard: a response that describes a different store than the
            // one requested is rejected and the existing license kept.
            if (!StoreIdentityRepairPolicy.DescribesRequestedStore(requestedStoreNumber, webLicense.StoreNumber))
            {
                _logger.LogError(
                    "License response REJECTED - asked the licensing service for store '{RequestedStore}' but it answered for store '{ReturnedStore}' (vendor {VendorId}, org {OrgId}). Keeping the existing license; this installation's store identity is unchanged.",
                    requestedStoreNumber, webLicense.StoreNumber, webLicense.VendorID, webLicense.OrganizationId);
                return false;
            }

            // Create ApplicationLicenseSettings from API response
            var applicationLicense = new ApplicationLicenseSettings
            {
                StoreNumber = webLicense.StoreNumber ?? string.Empty,
                VendorID = webLicense.VendorID,
                ExpirationDate = webLicense.ExpirationDate,
                LastUpdated = DateTime.Now,
                StoreCount = webLicense.StoreCount,
                PCCount = webLicense.PCCount,
                LastUpdatedFromAPI = DateTime.Now,
                LicenseStatusId = webLicense.LicenseStatusId,
                IsDemoStatus = webLicense.IsDemoStatus,
                ApplicationVersionDetail = new ApplicationVersionSetting
                {
                    ReleaseDate = webLicense.ApplicationVersionDetail?.CreateDate ?? DateTime.MinValue,
                    Version = webLicense.ApplicationVersionDetail?.Version ?? "NA"
                },
                // The server's feature-option list replaces the cached one.
                Options = webLicense.Options?.Select(o => new ApplicationLicenseOption
                {
                    OptionName = o?.OptionName ?? "UnknownOption",
                    OptionValue = o?.OptionValue ?? "No Value"
                }).ToList() ?? []
            };

            // Save to ApplicationSettingsService
            _applicationSettingsService.ApplicationLicense = applicationLicense;

            // Adopting the organization comes after the license write, and only for a response
            // that has already passed the store guard above.
            AdoptOrganizationIfConfirmed(webLicense, requestedStoreNumber, requestedVendorId);

            _logger.LogInformation(
                "License saved to ApplicationSettingsService - Store: {StoreNumber}, Vendor: {VendorId}, Org: {OrgId}, Expires: {ExpirationDate}",
                applicationLicense.StoreNumber,
                webLicense.VendorID,
                webLicense.OrganizationId,
                applicationLicense.ExpirationDate);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save license to ApplicationSettingsService");
            return false;
        }
    }

    /// <summary>
    /// Adopt the licence's organization only when the response is the licence for
    /// the store this validation asked about. The org adopted is always the one named
    /// by the licence being saved.
    /// </summary>
    private void AdoptOrganizationIfConfirmed(
        SoftwareLicenseDetailModelDTO webLicense,
        string requestedStoreNumber,
        int requestedVendorId)
    {
        var previousOrganizationId = _applicationSettingsService.OrganizationSettings?.OrganizationId;
        // The decision belongs entirely to StoreIdentityRepairPolicy, which gets the requested and
        // returned store and vendor plus the current organization. The previous ID is read before
        // the overwrite so the log can tell a change from a first assignment.
        if (!StoreIdentityRepairPolicy.ShouldAdoptOrganization(
            requestedStoreNumber,
            (VendorTypeEnum)requestedVendorId,
            webLicense.StoreNumber,
            (VendorTypeEnum)webLicense.VendorID,
            webLicense.OrganizationId,
            previousOrganizationId))
        {
            return;
        }

            _applicationSettingsService.OrganizationSettings = new OrganizationSettings
            {
                OrganizationId = webLicense.OrganizationId
            };
            // A previous ID that is null or not positive counts as having no organization, and is
            // logged at Information rather than as a change.
            if (previousOrganizationId.HasValue && previousOrganizationId.Value > 0)
            {
                _logger.LogWarning(
                    "Organization changed from {OldOrganizationId} to {NewOrganizationId}: the licensing service confirmed store {StoreNumber} (vendor {VendorId}) belongs to it.",
                    previousOrganizationId, webLicense.OrganizationId, webLicense.StoreNumber, webLicense.VendorID);
            }
            else
            {
                _logger.LogInformation(
                    "Organization set to {OrganizationId} from the confirmed licence for store {StoreNumber}.",
                    webLicense.OrganizationId, webLicense.StoreNumber);
            }
    }

    /// <summary>
    /// Confirm the configured vendor against the one recorded in this database's own
    /// About table. When they contradict, the identity is restored, repaired or aligned
    /// where the policy allows it; otherwise the contradiction is returned as a failure
    /// before the licensing service is asked.
    /// </summary>
    private async Task<LicenseValidationResult> CheckIdentityAgainstDatabaseAsync()
    {
        var configuredVendor = _applicationSettingsService.LorraBexVendor?.VendorType ?? VendorTypeEnum.NotSet;
        // With no configured vendor there is nothing to compare against About, so validation
        // continues unchanged.
        if (configuredVendor == VendorTypeEnum.NotSet)
        {
            // No configured identity: nothing to check.
            return null;
        }

        // This reads ActiveConnectionString directly, unlike SafeActiveConnectionString. A throw
        // here is caught by the catch below only because it falls inside the try, so the read is
        // kept inside the try.
        var connectionString = _connectionStringProvider.ActiveConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            await using var connection = new SqlConnection(connectionString);
            var aboutVendor = await connection.QueryFirstOrDefaultAsync<string>(
                "SELECT TOP 1 [Value] FROM About WHERE [Setting] = 'PrimaryVendorId'");
            var databaseVendor = StoreIdentityRepairPolicy.ParseDatabaseVendor(aboutVendor);

            // A later About query runs only when the vendors contradict. The common agreeing case
            // costs one query.
            if (!StoreIdentityRepairPolicy.IdentityContradictsDatabase(configuredVendor, databaseVendor))
            {
                return null;
            }

            var databaseStoreNumber = await connection.QueryFirstOrDefaultAsync<string>(
                "SELECT TOP 1 [Value] FROM About WHERE [Setting] = 'StoreNumber'");
            var configuredStoreNumber = _applicationSettingsService.StoreNumber;

            // Restore is evaluated before repair.
            if (StoreIdentityRepairPolicy.ShouldRestoreStampedIdentity(
                    configuredStoreNumber, configuredVendor,
                    databaseStoreNumber, databaseVendor))
            {
                // Trim is applied only to the value written into settings. The policy above was
                // given the untrimmed value.
                var restoredStoreNumber = databaseStoreNumber.Trim();
                _applicationSettingsService.StoreNumber = restoredStoreNumber;
                _applicationSettingsService.LorraBexVendor = new LorraBexVendor(databaseVendor);
                _logger.LogWarning(
                    "Store identity RESTORED: settings carried {ConfiguredVendor} store {ConfiguredStore}, the identity a removed licensing route gave failed-over requests (MM-1459), but this database was set up for {DatabaseVendor} store {DatabaseStore}. Restored the database's own store; the licence check that follows confirms it and its organization.",
                    configuredVendor, configuredStoreNumber, databaseVendor, restoredStoreNumber);
                return null;
            }

            if (StoreIdentityRepairPolicy.ShouldRepairStampedDatabaseIdentity(
                configuredStoreNumber, configuredVendor,
                databaseStoreNumber, databaseVendor))
            {
                // Repair the database's About from the configured identity.
                await AlveTro.Services.AboutIdentityWriter
                    .UpsertIdentityAsync(connection, configuredStoreNumber, (int)configuredVendor);
                _logger.LogWarning(
                    "Store identity REPAIRED: this database's About carried {DatabaseVendor} store {DatabaseStore}, the identity a removed licensing route gave failed-over requests (MM-1459), while the settings name {ConfiguredVendor} store {ConfiguredStore}. Rewrote About from the settings; validation continues on the store this install has been running as.",
                    databaseVendor, databaseStoreNumber, configuredVendor, configuredStoreNumber);
                return null;
            }

            if (StoreIdentityRepairPolicy.ShouldAlignDravezaCatalogFamilyIdentity(
                configuredStoreNumber, configuredVendor,
                databaseStoreNumber, databaseVendor))
            {
                await AlveTro.Services.AboutIdentityWriter
                    .UpsertIdentityAsync(connection, configuredStoreNumber, (int)configuredVendor);
                _logger.LogWarning(
                    "Store identity ALIGNED: this database's About said {DatabaseVendor} store {DatabaseStore}; the settings say {ConfiguredVendor} store {ConfiguredStore}. ObriTo and Do it Best share the member number, so About was rewritten from the settings.",
                    databaseVendor, databaseStoreNumber, configuredVendor, configuredStoreNumber);
                return null;
            }

            // None of the policies allowed an automatic change, so nothing is written. The failure
            // returned here stops ValidateLicenseAsync before the licensing service is contacted.
            _logger.LogError(
                "Store identity contradicts this database: settings say {ConfiguredVendor} store {ConfiguredStore}, but About says {DatabaseVendor} store {DatabaseStore}. Asking the user to confirm the store; nothing has been changed.",
                configuredVendor, configuredStoreNumber, databaseVendor, databaseStoreNumber);
            return LicenseValidationResult.FailIdentityContradictsDatabase(
                configuredStoreNumber, configuredVendor, databaseStoreNumber, databaseVendor);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not read About to check the store identity; continuing license validation");
            return null;
        }
    }

    /// <summary>
    /// Get PC GUID for license tracking
    /// </summary>
private string GetPCGUID()
    {
        // Order: this instance's own settings first, then the machine-level
        // environment variable, then a transient value.
        try
        {
            // Instance-first, consistent with every other PCGUID consumer.
            string pcValue = _applicationSettingsService.PCGUID;
            // The instance setting comes first, then the machine variable MM_PCGUID. A blank value
            // at either level falls through to the next.
            if (!string.IsNullOrWhiteSpace(pcValue))
            {
                return pcValue;
            }

            // Machine-wide PC identifier.
            string machineGuid = Environment.GetEnvironmentVariable("MM_PCGUID", EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(machineGuid))
            {
                return machineGuid;
            }

            // No identity source exists anywhere - use a transient value and say so.
            _logger.LogWarning("No persisted PC identifier is available - this request will register as a new PC against the store's licence");
            // A fresh GUID on each call means every request can register as a different PC.
            return Guid.NewGuid().ToString();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the persistent PC identifier - using a transient one for this request");
            return Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// Read SQL Server version metadata for license telemetry. Cached after the first
    /// successful call this session, and cleared again on a database change (see
    /// <see cref="OnConnectionStringChanged"/>) so the next call re-probes the new database.
    /// Returns null if the database version can't be read — logged at Debug, never blocks
    /// license validation.
    /// </summary>
    private async Task<SQLServerVersionResult> GetSqlServerVersionForTelemetryAsync()
    {
        // A failed probe leaves the cache null, so the next call tries again. Only a successful
        // result is cached until the next database change.
        if (_sqlServerVersion != null)
        {
            return _sqlServerVersion;
        }

        if (!_connectionStringProvider.HasValidConnectionString)
        {
            return null;
        }

        var connectionString = _connectionStringProvider.ActiveConnectionString;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return null;
        }

        try
        {
            // The probe is limited to 10 seconds so telemetry cannot hold up a license request.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            _sqlServerVersion = await _connectionStringProvider.GetSQLServerVersionDetails(
                connectionString,
                AlveTro.DataImport.Helpers.MeltaNex.GetSQLServerVersionDetailsSql(),
                cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read SQL Server version for run telemetry.");
        }

        return _sqlServerVersion;
    }

    /// <summary>
    /// Get machine hardware and OS values for license tracking.
    /// Enriched with environment facts (OS version, user, processor count, app version),
    /// memory and processor name, store settings and SQL Server version details.
    /// </summary>
    private async Task<Dictionary<string, string>> GetMachineValuesDictionaryAsync()
    {
        // These entries are always present. The optional ones below are added only when a value
        // exists, so the service may receive some keys and not others.
        var values = new Dictionary<string, string>
        {
            { "MACHINENAME", Environment.MachineName },
            { "OSVERSION", Environment.OSVersion.ToString() },
            { "IS64BITOPERATINGSYSTEM", Environment.Is64BitOperatingSystem.ToString() },
            { "USERNAME", Environment.UserName },
            { "PROCESSORCOUNT", Environment.ProcessorCount.ToString() },
            { "MMLEVEL", "3" },
            { "PROGRAMVERSION", AlveTro.Common.AlveTroVersionSettings.SystemVersion.ToString() },
            { "PROGRAMVERSIONDISPLAY", AlveTro.Common.AlveTroVersionSettings.ProgramVersionSemVer },
            { "LAUNCHSOURCE", AlveTro.Common.LaunchContext.Source.ToString() }
        };

        // Memory and processor name are the stable machine fingerprint.
        var totalMemoryKb = MachineSpecReader.TryGetTotalMemoryKb();
        if (totalMemoryKb.HasValue)
        {
            values["OS_TotalVisibleMemorySize"] =
                totalMemoryKb.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        var cpuName = MachineSpecReader.TryGetProcessorName();
        if (cpuName != null)
        {
            values["PROC_Name"] = cpuName;
        }

        var job = AlveTro.Common.LaunchContext.Job;
        if (!string.IsNullOrWhiteSpace(job))
        {
            values["LAUNCHJOB"] = job;
        }

        // Client-reported store dimensions.
        var rsc = _applicationSettingsService.RSC;
        if (!string.IsNullOrWhiteSpace(rsc))
        {
            values["RSC"] = rsc;
        }

        var posTypeName = _applicationSettingsService.PointOfSaleSystemTypeName;
        // "Unknown" is left out so that an unset POS is not reported as a system type.
        if (!string.IsNullOrWhiteSpace(posTypeName) && posTypeName != "Unknown")
        {
            values["PointOfSaleSystemTypeName"] = posTypeName;
        }

        values["VENDORTYPE"] = _applicationSettingsService.PrimaryVendorType.ToString();

        // Which ObriTo branch this store is on.
        if (_applicationSettingsService.PrimaryVendorType == VendorTypeEnum.ObriTo)
        {
            values["OBRITOSTORE"] = PriceLevelModelExtensions.IsObriToTransitioned(_applicationSettingsService)
                ? "Transitioned" : "Pre-transition";
        }

        // External MySQL presence and the driver in use.
        if (_applicationSettingsService.GetValue<bool>(ApplicationSettingKey.UseMySQLDatabase, false))
        {
            values["MYSQL_DRIVER"] = MySqlConnectionFactory.DescribeProvider(
                _applicationSettingsService.GetValue<bool>(ApplicationSettingKey.UseMySqlConnector, defaultValue: true));
        }

        // SQL Server version/edition for server-side product-adoption analytics.
        var sqlServerVersion = await GetSqlServerVersionForTelemetryAsync();
        if (sqlServerVersion != null)
        {
            values["SQL_MAJORVERSION"] = sqlServerVersion.MajorVersion ?? string.Empty;
            values["SQL_EDITION"] = sqlServerVersion.Edition ?? string.Empty;
            values["SQL_PRODUCTLEVEL"] = sqlServerVersion.ProductLevel ?? string.Empty;
            values["SQL_PRODUCTVERSION"] = sqlServerVersion.ProductVersion ?? string.Empty;
            // ProductVersionBase is sent as its integer value, formatted with the invariant
            // culture.
            values["SQL_PRODUCTVERSIONBASE"] = ((int)sqlServerVersion.ProductVersionBase).ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (sqlServerVersion.EngineEdition > 0)
            {
                values["SQL_ENGINEEDITION"] = sqlServerVersion.EngineEdition.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // The size is sent only when it is known and positive.
            if (sqlServerVersion.DatabaseSizeBytes is { } databaseSizeBytes && databaseSizeBytes > 0)
            {
                values["SQL_DATABASESIZEBYTES"] = databaseSizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return values;
    }

    #endregion

    #region Offline Validation

    /// <summary>
    /// Attempt offline validation using cached license and tamper detection
    /// </summary>
    private async Task<LicenseValidationResult> AttemptOfflineValidationAsync()
    {
        try
        {
            var cachedLicense = _applicationSettingsService.ApplicationLicense;
            var validationState = await GetValidationStateAsync();

            if (cachedLicense == null)
            {
                _logger.LogWarning("No cached license found for offline validation");
                return LicenseValidationResult.Fail(
                    LicenseFailureReason.NoLicenseFound,
                    "No cached license found. Please connect to the internet.");
            }

            // The cached license is checked first. Without a validation state the license alone is
            // not enough, because the integrity service needs the state to judge tampering and the
            // grace period.
            if (validationState == null)
            {
                _logger.LogWarning("No validation state found for offline validation");
                return LicenseValidationResult.Fail(
                    LicenseFailureReason.NoInternetConnection,
                    "No previous validation found. Please connect to the internet to validate your license.");
            }

            var offlineResult = _licenseIntegrityService.ValidateOffline(validationState, cachedLicense);

            if (offlineResult.IsValid)
            {
                // Update last seen time (updates system uptime reference)
                var updatedState = _licenseIntegrityService.UpdateLastApplicationStart(validationState);
                if (updatedState != null)
                {
                    await SaveValidationStateAsync(updatedState);
                }

                _logger.LogInformation(
                    "Offline validation successful. {DaysRemaining} days until online validation required.",
                    offlineResult.GracePeriodDaysRemaining);

                return LicenseValidationResult.SuccessOffline(
                    ConvertToLicenseDTO(cachedLicense),
                    offlineResult.GracePeriodDaysRemaining);
            }

            return MapOfflineFailureToResult(offlineResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Offline validation failed with exception");
            return LicenseValidationResult.Fail(
                LicenseFailureReason.ApiError,
                "License validation failed. Please connect to the internet.");
        }
    }

    /// <summary>
    /// Update offline validation state after successful online validation
    /// </summary>
    private async Task UpdateOfflineValidationStateAsync(SoftwareLicenseDetailModelDTO webLicense)
    {
        try
        {
            var existingState = await GetValidationStateAsync();

            var license = new ApplicationLicenseSettings
            {
                StoreNumber = webLicense.StoreNumber ?? string.Empty,
                VendorID = webLicense.VendorID,
                ExpirationDate = webLicense.ExpirationDate,
                StoreCount = webLicense.StoreCount,
                PCCount = webLicense.PCCount
            };

            // The server's LastUpdatedFromAPI is preferred as the reference time. Only when it is
            // the default value is the local UTC clock used.
            var serverTime = webLicense.LastUpdatedFromAPI != default
                ? webLicense.LastUpdatedFromAPI
                : DateTime.UtcNow;

            var updatedState = _licenseIntegrityService.UpdateAfterOnlineValidation(
                existingState,
                license,
                serverTime);

            await SaveValidationStateAsync(updatedState);

            // This log uses a fixed 30 days from now. The integrity service decides the actual
            // grace period.
            _logger.LogInformation(
                "Offline validation state updated. Next online validation required by {Date:d}",
                DateTime.UtcNow.AddDays(30));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update offline validation state");
        }
    }

    /// <summary>
    /// Get license validation state from settings
    /// </summary>
    private async Task<AlveTro.Common.Models.LicenseValidationState> GetValidationStateAsync()
    {
        try
        {
            return await _applicationSettingsService.GetJsonAsync<AlveTro.Common.Models.LicenseValidationState>(ValidationStateSettingKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error retrieving license validation state");
            return null;
        }
    }

    /// <summary>
    /// Save license validation state to settings
    /// </summary>
    private async Task SaveValidationStateAsync(AlveTro.Common.Models.LicenseValidationState state)
    {
        try
        {
            await _applicationSettingsService.SetJsonAsync(ValidationStateSettingKey, state);
            _logger.LogDebug("License validation state saved successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving license validation state");
        }
    }

    /// <summary>
    /// Clear validation state (for cache busting)
    /// </summary>
    private async Task ClearValidationStateAsync()
    {
        try
        {
            // Writing null under the key is how the state is cleared. GetValidationStateAsync then
            // yields null, and offline validation fails until the next online success.
            await _applicationSettingsService.SetJsonAsync<AlveTro.Common.Models.LicenseValidationState>(
                ValidationStateSettingKey, null);
            _logger.LogInformation("License validation state cleared due to API rejection");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing license validation state");
        }
    }

    /// <summary>
    /// Determine if validation state should be cleared based on failure reason.
    /// Only clear when the server explicitly rejects the license.
    /// </summary>
    private static bool ShouldClearOfflineState(LicenseFailureReason? reason)
    {
        // Only reasons that mean the service actually rejected the license clear the offline
        // state. ApiError, no internet and the offline failures leave it in place, so a transient
        // outage does not end offline use.
        return reason switch
        {
            LicenseFailureReason.LicenseExpired => true,
            LicenseFailureReason.InvalidLicenseState => true,
            LicenseFailureReason.InvalidStoreOrVendor => true,
            LicenseFailureReason.NoLicenseFound => true,
            _ => false
        };
    }

    /// <summary>
    /// Map offline validation result to license validation result
    /// </summary>
    private LicenseValidationResult MapOfflineFailureToResult(OfflineValidationResult offlineResult)
    {
        // A missing validation state maps to NoInternetConnection, because only an online
        // validation can create one. Any reason not listed here becomes ApiError.
        var failureReason = offlineResult.FailureReason switch
        {
            OfflineValidationFailureReason.TamperingDetected => LicenseFailureReason.TamperingDetected,
            OfflineValidationFailureReason.ClockManipulation => LicenseFailureReason.ClockManipulationDetected,
            OfflineValidationFailureReason.GracePeriodExpired => LicenseFailureReason.OfflineGracePeriodExpired,
            OfflineValidationFailureReason.LicenseMismatch => LicenseFailureReason.LicenseMismatch,
            OfflineValidationFailureReason.LicenseExpired => LicenseFailureReason.LicenseExpired,
            OfflineValidationFailureReason.NoValidationState => LicenseFailureReason.NoInternetConnection,
            _ => LicenseFailureReason.ApiError
        };

            return LicenseValidationResult.Fail(failureReason, offlineResult.Message);
    }

    /// <summary>
    /// Convert cached ApplicationLicenseSettings to SoftwareLicenseDetailModelDTO,
    /// carrying the cached license's options through.
    /// </summary>
    private SoftwareLicenseDetailModelDTO ConvertToLicenseDTO(ApplicationLicenseSettings license)
    {
        return new SoftwareLicenseDetailModelDTO
        {
            StoreNumber = license.StoreNumber,
            VendorID = license.VendorID,
            ExpirationDate = license.ExpirationDate,
            StoreCount = license.StoreCount,
            PCCount = license.PCCount,
            LastUpdatedFromAPI = license.LastUpdatedFromAPI,
            Options = license.Options?
                .Select(o => new SoftwareLicenseOptionModelDTO
                {
                    OptionName = o.OptionName,
                    OptionValue = o.OptionValue
                })
                .ToList() ?? []
        };
    }

    /// <summary>
    /// Phrases in a license response that mark a failure of the licensing service,
    /// not an invalid license for the store.
    /// </summary>
    private static readonly string[] _serviceFailureMarkers = [
        "Error processing license request",
        "Internal server error"];

    /// <summary>
    /// True when the license answer reports a service-side failure: either flagged as a
    /// service error or carrying one of the service failure phrases in its error text.
    /// </summary>
    private static bool IsServiceSideFailure(SoftwareLicenseDetailModelDTO license)
    {
        // A null license is not a service failure here. Callers test for null separately where a
        // missing answer matters.
        if (license == null)
        {
            return false;
        }

        if (license.IsServiceError)
        {
            return true;
        }

        if (string.IsNullOrEmpty(license.ErrorText))
        {
            return false;
        }

        // The markers are matched case-insensitively anywhere in the error text.
        return _serviceFailureMarkers.Any(marker => license.ErrorText.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Notify listeners that a license has expired (e.g., discovered during background validation).
    /// MainWindow subscribes to this event to suspend UI and show purchase modal.
    /// </summary>
    private void NotifyLicenseExpired(SoftwareLicenseDetailModelDTO license)
    {
        LicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
        {
            IsExpired = true,
            IsInvalid = false,
            Message = $"Your license expired on {license.ExpirationDate:MM/dd/yyyy}. Please renew your license.",
            ExpirationDate = license.ExpirationDate
        });
    }

    /// <summary>
    /// Notify listeners that license validation failed with a non-expiration reason.
    /// MainWindow subscribes to this event to show appropriate error UI.
    /// </summary>
    private void NotifyLicenseValidationFailed(string errorMessage)
    {
        LicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
        {
            IsExpired = false,
            IsInvalid = true,
            Message = errorMessage
        });
    }

    /// <summary>
    /// The licensing service could not give an answer during the background refresh.
    /// The license is not known to be invalid, so it is reported as the service being
    /// unavailable rather than as an expired or invalid license.
    /// </summary>
    private void NotifyLicenseServiceUnavailable()
    {
        LicenseStatusChanged?.Invoke(this, new LicenseStatusChangedEventArgs
        {
            IsExpired = false,
            IsInvalid = false,
            IsServiceUnavailable = true,
            Message = "Unable to connect to the Management service. Please retry."
        });
    }

    #endregion
}
