using System.Threading.Tasks;
using System.Collections.Generic;
using AlveTro.Common.Helper;
using AlveTro.Models;

namespace AlveTro.Services;

/// <summary>
/// Custom SKU groups attached to pricing strategies, looked up by strategy name and saved with a
/// step number.
/// </summary>
public interface ICustomGroupsService
{
    /// <summary>
    /// Returns all group settings rows for one strategy name, or an empty list when it has none.
    /// </summary>
    Task<List<CustomGroupSettingsModel>> GetCustomGroupSettingsAsync(string strategyName);
    Task SaveCustomGroupSettingsAsync(CustomGroupSettingsModel settings);
    Task DeleteCustomGroupSettingsAsync(int groupId);
    /// <summary>
    /// Group counts keyed by strategy name; a strategy with no groups may be absent rather than
    /// listed with 0.
    /// </summary>
    Task<Dictionary<string, int>> GetGroupCountsByStrategyAsync();

    /// <summary>
    /// Gets all groups for a strategy with their SKU counts.
    /// </summary>
    Task<List<GroupSummary>> GetGroupsWithSkuCountsAsync(string strategyName);

    /// <summary>
    /// Copies a group to another strategy.
    /// </summary>
    /// <param name="sourceGroupId">Source group to copy</param>
    /// <param name="targetStrategy">Target strategy name</param>
    /// <param name="newName">Name for copied group</param>
    /// <param name="stepNumber">Step number for new group</param>
    /// <returns>ID of newly created group</returns>
    Task<int> CopyGroupToStrategyAsync(int sourceGroupId, string targetStrategy, string newName, int stepNumber);

    /// <summary>
    /// Returns every SKU assigned to a custom group for the given strategy.
    /// </summary>
    Task<List<GroupSkuRow>> GetGroupSkuRowsAsync(string strategyName);

    /// <summary>
    /// Removes one SKU's association to a single group.
    /// </summary>
    Task RemoveSkuFromGroupAsync(int groupId, string sku);
}
