using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Data.Entities.Models;
using AlveTro.Services;

namespace AlveTro.Startup.Services;

/// <summary>
/// Validates the store and vendor, and loads lookup lists for setup.
/// </summary>
public interface IStoreValidationService
{
    /// <summary>
    /// Null when no store matches the number and vendor.
    /// </summary>
    Task<RSStore?> ValidateStoreAsync(string storeNumber, int vendorId);

    /// <summary>
    /// Business logic §01 §20: looks the store up and reports why, not just whether.
    /// </summary>
    Task<StoreLookupResult> LookupStoreAsync(string storeNumber, int vendorId);
    /// <summary>
    /// Check this before online lookups so the caller can fall back to cached lists.
    /// </summary>
    Task<bool> IsInternetAvailableAsync();
    Task<List<Vendor>> GetVendorsAsync();
    Task<List<Rsc>> GetRSCsAsync();
    Task<List<AlveTro.Common.Enums.PointOfSaleSystem>> GetPointOfSaleSystemsAsync();
}
