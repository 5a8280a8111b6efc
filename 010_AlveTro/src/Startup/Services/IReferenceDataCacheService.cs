/*
 * Caches three reference lists: vendors, RSCs and point-of-sale systems. Each list has its own
 * asynchronous get and cache pair, and one parameterless synchronous IsCacheValid check covers the
 * cache.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Data.Entities;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Startup.Services;

public interface IReferenceDataCacheService
{
    Task<List<Vendor>> GetCachedVendorsAsync();
    Task<List<Rsc>> GetCachedRscsAsync();
    Task<List<AlveTro.Common.Enums.PointOfSaleSystem>> GetCachedPosSystemsAsync();
    Task CacheVendorsAsync(List<Vendor> vendors);
    Task CacheRscsAsync(List<Rsc> rscs);
    Task CachePosSystemsAsync(List<AlveTro.Common.Enums.PointOfSaleSystem> posSystems);
    bool IsCacheValid();
}
