/*
 * Wraps IApiClientService calls made during startup so that failures come back as values instead
 * of exceptions: false for the connectivity check, null for the lists, and a StoreLookupOutcome
 * for store lookups, each with a log entry. The vendor, RSC and point-of-sale fetchers share one
 * pattern: resolve the LorraBex server URL, append an "/api/..." path, fetch a typed list, and
 * return null if the URL is empty or any step throws. ValidateStoreAsync is a thin layer over
 * LookupStoreAsync that keeps only the store.
 */
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models;
using AlveTro.Data.Entities.Models;
using AlveTro.Services;

namespace AlveTro.Startup.Services;

/// <summary>
/// Implementation of IStoreValidationService that uses IApiClientService to validate stores,
/// check internet connectivity and retrieve vendors.
/// </summary>
public class StoreValidationService : IStoreValidationService
{
    readonly ILogger<StoreValidationService> _logger;
    readonly IApiClientService _apiClientService;

    /// <summary>
    /// Both dependencies are required; a null throws ArgumentNullException at construction rather
    /// than failing later inside a call.
    /// </summary>
    public StoreValidationService(
        ILogger<StoreValidationService> logger,
        IApiClientService apiClientService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _apiClientService = apiClientService ?? throw new ArgumentNullException(nameof(apiClientService));
    }

    /// <summary>
    /// Any exception from the check is logged as a warning and reported as false, so callers treat
    /// a failed check the same as no connection.
    /// </summary>
    public async Task<bool> IsInternetAvailableAsync()
    {
        try
        {
            var available = await _apiClientService.InternetConnectionIsAvailableAsync(null, false);
            _logger.LogDebug("Internet connection check result: {IsAvailable}", available);
            return available;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Internet connection check failed");
            return false;
        }
    }

    /// <summary>
    /// Only the store is kept, so NotFound and Unreachable both become null here; callers that must
    /// tell them apart should call LookupStoreAsync.
    /// </summary>
    public async Task<RSStore?> ValidateStoreAsync(string storeNumber, int vendorId)
    {
        var result = await LookupStoreAsync(storeNumber, vendorId);
        return result.Store;
    }

    public async Task<StoreLookupResult> LookupStoreAsync(string storeNumber, int vendorId)
    {
        // A blank or whitespace store number is answered as NotFound without calling the API.
        if (string.IsNullOrWhiteSpace(storeNumber))
        {
            _logger.LogWarning("Store number is null or empty in LookupStoreAsync");
            return new StoreLookupResult(null, StoreLookupOutcome.NotFound);
        }

        try
        {
            _logger.LogInformation("Validating store {StoreNumber} with vendor {VendorId}",
                storeNumber, vendorId);

            // The API result is returned unchanged; the branches below only choose the log
            // message.
            var result = await _apiClientService.LookupStoreAsync(storeNumber, vendorId);

            if (result.Store != null)
            {
                _logger.LogInformation(
                    "Successfully validated store {StoreNumber}: {StoreName}",
                    storeNumber, result.Store.Name);
            }
            else if (result.Outcome == StoreLookupOutcome.Unreachable)
            {
                _logger.LogWarning(
                    "Store {StoreNumber} could not be validated: LorraBex did not answer",
                    storeNumber);
            }
            else
            {
                _logger.LogWarning(
                    "Store {StoreNumber} not found for vendor {VendorId}",
                    storeNumber, vendorId);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception maps to Unreachable rather than NotFound, so callers can separate a
            // transport failure from a store that does not exist.
            _logger.LogError(ex, "Error validating store {StoreNumber}", storeNumber);
            // An exception is a transport failure (timeout, DNS, TLS, and so on)
            return new StoreLookupResult(null, StoreLookupOutcome.Unreachable);
        }
    }

    /// <summary>
    /// Returns null when the server URL cannot be resolved or any call throws; a null from
    /// GetObjectAsync is also passed through, and it is not logged as an error.
    /// </summary>
    public async Task<List<Vendor>?> GetVendorsAsync()
    {
        try
        {
            // We need the LorraBex server URL from ApiClientService
            var lorrabexUrl = await _apiClientService.GetLorraBexServerUrlAsync(false);
            if (string.IsNullOrEmpty(lorrabexUrl))
            {
                _logger.LogWarning("Unable to determine server URL for GetVendorsAsync");
                return null;
            }

            // The path is appended directly to the resolved URL, e.g. a server URL S gives
            // "S/api/Vendors".
            var apiUrl = $"{lorrabexUrl}/api/Vendors";

            _logger.LogInformation("Fetching vendors from API");

            var vendors = await _apiClientService.GetObjectAsync<List<Vendor>>(apiUrl, 10);

            if (vendors != null)
            {
                _logger.LogInformation("Successfully fetched {Count} vendors", vendors.Count);
            }

            return vendors;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching vendors from API");
            return null;
        }
    }

    /// <summary>
    /// Same flow as GetVendorsAsync, against the "/api/RSCs" endpoint and deserialized as a list of
    /// Rsc.
    /// </summary>
    public async Task<List<Rsc>?> GetRSCsAsync()
    {
       try
        {
            var lorrabexUrl = await _apiClientService.GetLorraBexServerUrlAsync(false);
            if (string.IsNullOrEmpty(lorrabexUrl))
            {
                _logger.LogWarning("Unable to determine server URL for GetRSCsAsync");
                return null;
            }

            var apiUrl = $"{lorrabexUrl}/api/RSCs";

            _logger.LogInformation("Fetching RSCs from API");

            var RSCs = await _apiClientService.GetObjectAsync<List<Rsc>>(apiUrl, 10);

            if (RSCs != null)
            {
                _logger.LogInformation("Successfully fetched {Count} RSCs", RSCs.Count);
            }

            return RSCs;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching RSCs from API");
            return null;
        }
    }

    /// <summary>
    /// Same flow as GetVendorsAsync, against "/api/PointOfSaleSystems" and deserialized as a list
    /// of PointOfSaleSystem.
    /// </summary>
    public async Task<List<AlveTro.Common.Enums.PointOfSaleSystem>?> GetPointOfSaleSystemsAsync()
    {
        try
        {
            var lorrabexUrl = await _apiClientService.GetLorraBexServerUrlAsync(false);
            if (string.IsNullOrEmpty(lorrabexUrl))
            {
                _logger.LogWarning("Unable to determine server URL for GetPointOfSaleSystemsAsync");
                return null;
            }

            var apiUrl = $"{lorrabexUrl}/api/PointOfSaleSystems";

            _logger.LogInformation("Fetching POS Systems from API");

            var posSystems = await _apiClientService.GetObjectAsync<List<AlveTro.Common.Enums.PointOfSaleSystem>>(apiUrl, 10);

            if (posSystems != null)
            {
                _logger.LogInformation("Successfully fetched {Count} POS systems", posSystems.Count);
            }

            return posSystems;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching POS systems from API");
            return null;
        }
    }
}
