using AlveTro.Common.Models;
using AlveTro.Common.Models.SharedStrategy;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services.SharedStrategies;

/// <summary>
/// Installs shared strategy definitions into the local database and tracks their origin.
/// </summary>
public interface ISharedStrategyInstallService
{
    /// <summary>
    /// Gets the origin for a locally installed strategy name, or null if the strategy is not tracked as shared.
    /// </summary>
    Task<SharedStrategyOrigin> GetOriginAsync(string strategyName);

    /// <summary>
    /// Gets all installed shared strategy origins keyed by local strategy name.
    /// </summary>
    Task<Dictionary<string, SharedStrategyOrigin>> GetInstalledOriginsAsync();

    /// <summary>
    /// Determines whether a strategy is a shared strategy (has an origin record).
    /// </summary>
    Task<bool> IsSharedStrategyAsync(string strategyName);

    /// <summary>
    /// Installs a shared strategy definition into the local database.
    /// </summary>
    /// <param name="definition">The definition downloaded from SharedStrategiesAPI.</param>
    /// <param name="localNameOverride">Optional local name to use instead of the definition's name.</param>
    /// <returns>Result containing the install result or an error.</returns>
    Task<Result<SharedStrategyInstallResult>> InstallAsync(
        SharedStrategyDefinition definition,
        string localNameOverride = null);

    /// <summary>
    /// Replaces a locally installed shared strategy with a newer version from a definition.
    /// </summary>
    /// <param name="definition">The new definition from SharedStrategiesAPI.</param>
    /// <param name="localStrategyName">The local strategy name to replace.</param>
    /// <returns>Result containing the install result or an error.</returns>
    Task<Result<SharedStrategyInstallResult>> UpdateAsync(
        SharedStrategyDefinition definition,
        string localStrategyName);

    /// <summary>
    /// Removes shared origin tracking for a strategy (does not delete the strategy row itself).
    /// </summary>
    /// <param name="localStrategyName">Local strategy name.</param>
    /// <returns>True if origin was removed.</returns>
    Task<Result<bool>> RemoveAsync(string localStrategyName);
}
