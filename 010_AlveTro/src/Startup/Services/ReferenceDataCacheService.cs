/*
 * Keeps vendors, RSCs and POS systems as three separate JSON files in a folder under the user's
 * application-data directory. The constructor builds the file paths and creates the folder.
 * IsCacheValid requires all three files to exist and the oldest of their last-write times to be
 * within 30 days. The Get methods only read and deserialize a file, returning null when it is
 * missing or unreadable, and they never check its age. The Cache methods overwrite one file each
 * and skip null or empty lists. All of them log failures instead of throwing, and every read and
 * write shares one set of JSON options.
 */
using AlveTro.Common.Enums;
using AlveTro.Data.Entities.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace AlveTro.Startup.Services;

/// <summary>
/// Service for caching reference data (Vendors, RSCs, POS Systems) locally to reduce network calls.
/// </summary>
public class ReferenceDataCacheService : IReferenceDataCacheService
{
    private readonly ILogger<ReferenceDataCacheService> _logger;
    private readonly string _cacheDirectory;
    private readonly string _vendorsCacheFile;
    private readonly string _rscsCacheFile;
    private readonly string _posSystemsCacheFile;
    /// <summary>
    /// Measured against the oldest of the three files, so one file written 31 days ago makes the
    /// whole cache invalid even if the other two are fresh.
    /// </summary>
    private readonly TimeSpan _cacheValidityPeriod = TimeSpan.FromDays(30);

    /// <summary>
    /// Reads and writes share these options. Case-insensitive property matching lets a file still
    /// bind if its property names differ in casing, while indentation only affects the file's
    /// layout and size.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public ReferenceDataCacheService(ILogger<ReferenceDataCacheService> logger)
    {
        _logger = logger;

        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _cacheDirectory = Path.Combine(appDataPath, "LorraBex", "AlveTro");
        _vendorsCacheFile = Path.Combine(_cacheDirectory, "vendors.json");
        _rscsCacheFile = Path.Combine(_cacheDirectory, "rscs.json");
        _posSystemsCacheFile = Path.Combine(_cacheDirectory, "possystems.json");

        // Ensure cache directory exists
        if (!Directory.Exists(_cacheDirectory))
        {
            // Unlike the other members, this step has no try/catch, so a failure to create the
            // folder propagates out of the constructor.
            Directory.CreateDirectory(_cacheDirectory);
            _logger.LogInformation("Created reference data cache directory: {Directory}", _cacheDirectory);
        }
    }

    public bool IsCacheValid()
    {
        try
        {
            // All three files must exist; a single missing file makes the cache invalid regardless
            // of the others' ages.
            if (!File.Exists(_vendorsCacheFile) ||
                !File.Exists(_rscsCacheFile) ||
                !File.Exists(_posSystemsCacheFile))
            {
                return false;
            }

            // These are local times, which matches the DateTime.Now comparison below. Existence
            // was checked above, so each value is a real write time.
            var vendorsAge = File.GetLastWriteTime(_vendorsCacheFile);
            var rscsAge = File.GetLastWriteTime(_rscsCacheFile);
            var posSystemsAge = File.GetLastWriteTime(_posSystemsCacheFile);

            // Cache is valid if all files are newer than 30 days
            var oldestFile = new[] { vendorsAge, rscsAge, posSystemsAge }.Min();
            // For example, files written 10, 25 and 40 days ago give an oldest age of 40 days,
            // which exceeds 30 and marks the cache invalid. A write time later than now gives a
            // negative age, which still passes the check.
            var cacheAge = DateTime.Now - oldestFile;

            var isValid = cacheAge <= _cacheValidityPeriod;
            _logger.LogInformation("Reference data cache validity check: {IsValid} (age: {Days} days)",
                isValid, cacheAge.TotalDays);

            return isValid;
        }
        catch (Exception ex)
        {
            // Any I/O or access error is reported as an invalid cache rather than thrown.
            _logger.LogWarning(ex, "Error checking cache validity");
            return false;
        }
    }

    public async Task<List<Vendor>?> GetCachedVendorsAsync()
    {
        try
        {
            if (!File.Exists(_vendorsCacheFile))
            {
                _logger.LogInformation("Vendors cache file does not exist");
                return null;
            }

            var json = await File.ReadAllTextAsync(_vendorsCacheFile);
            // Malformed JSON throws and is caught below, returning null. A literal null in the
            // file also yields null, and an empty array yields an empty list.
            var vendors = JsonSerializer.Deserialize<List<Vendor>>(json, _jsonOptions);

            if (vendors != null)
            {
                _logger.LogInformation("Loaded {Count} vendors from cache", vendors.Count);
            }

            return vendors;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading vendors from cache");
            return null;
        }
    }

    /// <summary>
    /// This follows the same pattern as GetCachedVendorsAsync: a missing file, bad JSON or an I/O
    /// error all return null, and the file's age is not checked.
    /// </summary>
    public async Task<List<Rsc>?> GetCachedRscsAsync()
    {
        try
        {
            if (!File.Exists(_rscsCacheFile))
            {
                _logger.LogInformation("RSCs cache file does not exist");
                return null;
            }

            var json = await File.ReadAllTextAsync(_rscsCacheFile);
            var rscs = JsonSerializer.Deserialize<List<Rsc>>(json, _jsonOptions);

            if (rscs != null)
            {
                _logger.LogInformation("Loaded {Count} RSCs from cache", rscs.Count);
            }

            return rscs;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading RSCs from cache");
            return null;
        }
    }

    /// <summary>
    /// This follows the same read pattern for POS systems, with null on a missing file or on any
    /// error.
    /// </summary>
    public async Task<List<PointOfSaleSystem>?> GetCachedPosSystemsAsync()
    {
        try
        {
            if (!File.Exists(_posSystemsCacheFile))
            {
                _logger.LogInformation("POS Systems cache file does not exist");
                return null;
            }

            var json = await File.ReadAllTextAsync(_posSystemsCacheFile);
            var posSystems = JsonSerializer.Deserialize<List<PointOfSaleSystem>>(json, _jsonOptions);

            if (posSystems != null)
            {
                _logger.LogInformation("Loaded {Count} POS systems from cache", posSystems.Count);
            }

            return posSystems;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading POS systems from cache");
            return null;
        }
    }

    public async Task CacheVendorsAsync(List<Vendor> vendors)
    {
        try
        {
            // Skipping an empty list leaves the previous file and its write time untouched, so an
            // empty result never wipes the cache but the old file keeps ageing toward the 30-day
            // limit.
            if (vendors == null || vendors.Count == 0)
            {
                _logger.LogWarning("Cannot cache null or empty vendors list");
                return;
            }

            var json = JsonSerializer.Serialize(vendors, _jsonOptions);
            // The whole file is overwritten and its write time refreshed. Because each file ages
            // independently, refreshing only vendors leaves the RSC and POS files' ages unchanged
            // for IsCacheValid.
            await File.WriteAllTextAsync(_vendorsCacheFile, json);

            _logger.LogInformation("Cached {Count} vendors to {File}", vendors.Count, _vendorsCacheFile);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the caller cannot tell whether the write
            // succeeded. A missing folder surfaces here as a caught exception.
            _logger.LogError(ex, "Error caching vendors");
        }
    }

    public async Task CacheRscsAsync(List<Rsc> rscs)
    {
        try
        {
            if (rscs == null || rscs.Count == 0)
            {
                _logger.LogWarning("Cannot cache null or empty RSCs list");
                return;
            }

            var json = JsonSerializer.Serialize(rscs, _jsonOptions);
            await File.WriteAllTextAsync(_rscsCacheFile, json);

            _logger.LogInformation("Cached {Count} RSCs to {File}", rscs.Count, _rscsCacheFile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error caching RSCs");
        }
    }

    /// <summary>
    /// This method has the same write rules as CacheVendorsAsync: null or empty lists are skipped,
    /// the file is fully overwritten, and errors are only logged.
    /// </summary>
    public async Task CachePosSystemsAsync(List<PointOfSaleSystem> posSystems)
    {
        try
        {
            if (posSystems == null || posSystems.Count == 0)
            {
                _logger.LogWarning("Cannot cache null or empty POS systems list");
                return;
            }

            var json = JsonSerializer.Serialize(posSystems, _jsonOptions);
            await File.WriteAllTextAsync(_posSystemsCacheFile, json);

            _logger.LogInformation("Cached {Count} POS systems to {File}", posSystems.Count, _posSystemsCacheFile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error caching POS systems");
        }
    }
}
