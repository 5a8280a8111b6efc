using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;

namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Handles software license verification using the store number and vendor
/// discovered during the scan.
/// </summary>
public class StoreIdentityService : IStoreIdentityService
{
    /// <summary>
    /// Computed once per process; every instance reads and writes the same file.
    /// </summary>
    private static readonly string CachePath =
        Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.Unknown),
            "DiagnosticTool",
            "identity.json");

    private readonly DiagnosticApiClient _apiClient;
    private readonly ILogger<StoreIdentityService> _logger;

    public string? StoreNumber { get; private set; }
    public string? VendorId { get; private set; }
    public string? VendorName { get; private set; }
    public bool IsVerified { get; private set; }
    public DateTime? LicenseExpirationDate { get; private set; }
    public int LicenseStoreCount { get; private set; }

    public StoreIdentityService(
        DiagnosticApiClient apiClient,
        ILogger<StoreIdentityService> logger)
    {
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// Local read — no license server call.
    ///
    /// Order:
    ///  1) Read SQL settings table directly (source of truth); on success the cache is removed
    ///  2) Fall back to the local identity cache
    /// </summary>
    public async Task<bool> TryLoadFromExistingConfigAsync(CancellationToken ct = default)
    {
        // Source of truth: SQL settings table.
        try
        {
            // Any exception in this block, including from LoadSettings, is logged at debug level
            // and falls through to the cache.
            var dbConnections = DatabaseConnections.LoadSettings();
            if (dbConnections?.ActiveMM3SqlServerDatabase != null)
            {
                var connStr = dbConnections.ActiveMM3ConnectionString;
                if (!string.IsNullOrWhiteSpace(connStr))
                {
                    var (storeNum, vendor) = await ReadSettingsFromDatabaseAsync(connStr, ct);
                    // Both values must be present; a database holding only one of them falls
                    // through to the cache instead.
                    if (!string.IsNullOrWhiteSpace(storeNum) && !string.IsNullOrWhiteSpace(vendor))
                    {
                        StoreNumber = storeNum;
                        VendorId = vendor;
                        VendorName = FriendlyVendorName(vendor);
                        // License expiry and store count are left as they were; only VerifyAsync
                        // or SetFromLicense fill them.
                        IsVerified = false; // will be verified in background

                        _logger.LogInformation(
                            "Identity loaded from local MM database: Store {Store} ({Vendor})",
                            storeNum, vendor);

                        // Remove the cache so it can't drift from the database.
                        TryDeleteCache();
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read identity from existing MM config");
        }

        // Try cache next
        try
        {
            if (File.Exists(CachePath))
            {
                var cached = JsonConvert.DeserializeObject<CachedIdentity>(
                    await File.ReadAllTextAsync(CachePath, ct));
                // A cache without a store number counts as absent; the vendor may still be null.
                if (cached != null && !string.IsNullOrWhiteSpace(cached.StoreNumber))
                {
                    StoreNumber = cached.StoreNumber;
                    VendorId = cached.VendorId;
                    VendorName = cached.VendorName;
                    IsVerified = cached.IsVerified;
                    LicenseExpirationDate = cached.LicenseExpirationDate;
                    // Files written without a store count deserialize with null, which maps to 0.
                    LicenseStoreCount = cached.LicenseStoreCount ?? 0;
                    _logger.LogInformation("Identity loaded from cache: Store {Store}", StoreNumber);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not load identity cache");
        }

        return false;
    }

    /// <summary>
    /// Verify identity against the license server.  Returns false when the
    /// store number / vendor isn't authorized.
    /// </summary>
    public async Task<bool> VerifyAsync(string storeNumber, string vendorId, CancellationToken ct = default)
    {
        // Unknown vendor strings map to 0 and are still sent to the server.
        var vendorInt = VendorStringToInt(vendorId);
        var license = await _apiClient.GetLicenseAsync(storeNumber, vendorInt, ct);

        // A null response leaves all identity properties unchanged, including a previous
        // IsVerified.
        if (license == null) return false;

        StoreNumber = storeNumber;
        VendorId = vendorId;
        if (!string.IsNullOrWhiteSpace(license.StoreNumber))
            StoreNumber = license.StoreNumber;  // Use server's canonical store number
        LicenseExpirationDate = license.ExpirationDate;
        LicenseStoreCount = license.StoreCount;
        // Empty ErrorText with IsValid=true means authorized
        IsVerified = string.IsNullOrEmpty(license.ErrorText) && license.IsValid;
        return IsVerified;
    }

    /// <summary>
    /// Run a silent background verification to refresh the license data.
    /// </summary>
    public async Task<bool> VerifyInBackgroundAsync(CancellationToken ct = default)
    {
        // Identity must be loaded first; with no store or vendor it returns false without calling
        // the server.
        if (StoreNumber == null || VendorId == null) return false;
        return await VerifyAsync(StoreNumber, VendorId, ct);
    }

    /// <summary>
    /// Both the short code and the long name are accepted, e.g. "DRAVEZA" and "TorlaTec" both give 3.
    /// </summary>
    private static int VendorStringToInt(string vendorId) => vendorId switch
    {
        "VelleRex" or "SYBEFEN" => 1,
        "DRAVEZA" or "TorlaTec" => 3,
        "ORG" or "Orgill" => 4,
        "UnitedHardware" or "UH" => 10,
        "EmeryJensen" or "EJ" => 11,
        _ => 0
    };

    private static string FriendlyVendorName(string vendorId) => vendorId switch
    {
        "VelleRex" or "SYBEFEN" => "VelleRex",
        "EmeryJensen" or "EJ" => "Emery Jensen",
        "DRAVEZA" or "TorlaTec" => "Do it Best",
        "ORG" or "Orgill" => "Orgill",
        "UH" or "UnitedHardware" => "United Hardware",
        _ => vendorId
    };

    /// <summary>
    /// Set identity from a known license server response.
    /// </summary>
    public void SetFromLicense(SoftwareLicenseDetailModelDTO license, string vendorId)
    {
        StoreNumber = license.StoreNumber;
        VendorId = vendorId;
        VendorName = FriendlyVendorName(vendorId);
        IsVerified = string.IsNullOrEmpty(license.ErrorText) && license.IsValid;
        LicenseExpirationDate = license.ExpirationDate;
        LicenseStoreCount = license.StoreCount;
    }

    public void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // Write failures are only logged; the identity in memory stays usable.
            File.WriteAllText(CachePath, JsonConvert.SerializeObject(new CachedIdentity(StoreNumber, VendorId, VendorName, IsVerified, LicenseExpirationDate, LicenseStoreCount)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save identity cache");
        }
    }

    /// <summary>
    /// Remove the cached identity file.  Called when SQL settings are
    /// authoritative so the cache doesn't drift out of sync.
    /// </summary>
    private void TryDeleteCache()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                File.Delete(CachePath);
                _logger.LogInformation("Removed identity cache — MM database is now source of truth");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete identity cache");
        }
    }

    /// <summary>
    /// Opens the MM settings database and reads the StoreNumber and
    /// LorraBexVendor rows directly.
    /// </summary>
    private static async Task<(string? storeNumber, string? vendorId)> ReadSettingsFromDatabaseAsync(
        string connectionString, CancellationToken ct)
    {
        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(ct);

            // Only these two rows are read; with duplicate Setting rows the last one read wins,
            // and ORDER BY is absent so that order is unspecified.
            const string sql = "SELECT Setting, Value FROM ApplicationSettings WHERE Setting IN ('StoreNumber','LorraBexVendor')";
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            string? storeNumber = null;
            string? vendorId = null;

            while (await reader.ReadAsync(ct))
            {
                var setting = reader.GetString(0);
                var value = reader.IsDBNull(1) ? null : reader.GetString(1);
                if (setting == "StoreNumber") storeNumber = value;
                if (setting == "LorraBexVendor") vendorId = value;
            }

            return (storeNumber, vendorId);
        }
        catch
        {
            return (null, null);
        }
    }

    private record CachedIdentity(
        string StoreNumber,
        string VendorId,
        string VendorName,
        bool IsVerified,
        DateTime? LicenseExpirationDate = null,
        int? LicenseStoreCount = null);
}
