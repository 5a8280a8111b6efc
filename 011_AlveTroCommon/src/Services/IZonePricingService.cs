using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Services;

/// <summary>
/// Provides zone-based pricing matchups.
/// Zone pricing relies on Sybefen_StoreDeptZone rows and MatchUpStrDeptLvl1 section records loaded into
/// GlobalFileConfig.
/// </summary>
public interface IZonePricingService
{
    /// <summary>
    /// Returns the zone matchup inventory table (Sybefen_StoreDeptZone).
    /// </summary>
    Task<List<Sybefen_StoreDeptZone>> GetSybefen_StoreDepartmentZonesAsync();

    /// <summary>
    /// Retrieves the MatchUpStrDeptLvl1 store/department mapping entries stored in GlobalFileConfig.
    /// </summary>
    List<GlobalFileConfig> GetStoreMatchUps();
    /// <summary>
    /// Async form of GetStoreMatchUps, returning the same rows.
    /// </summary>
    Task<List<GlobalFileConfig>> GetStoreMatchUpsAsync();
}
