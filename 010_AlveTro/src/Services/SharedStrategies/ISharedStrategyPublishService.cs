using AlveTro.Common.Models;
using AlveTro.Common.Models.SharedStrategy;
using System.Threading.Tasks;

namespace AlveTro.Services.SharedStrategies;

/// <summary>
/// Publishes shared strategy definitions to SharedStrategiesAPI.
/// </summary>
public interface ISharedStrategyPublishService
{
    /// <summary>
    /// Builds a publishable definition from a local strategy string (does not call the API).
    /// </summary>
    /// <param name="strategyName">Local strategy name to package.</param>
    /// <returns>The built definition or an error.</returns>
    Task<Result<SharedStrategyBuildResult>> BuildDefinitionAsync(string strategyName);

    /// <summary>
    /// Publishes or updates a definition on SharedStrategiesAPI.
    /// </summary>
    /// <param name="definition">The full definition envelope.</param>
    /// <returns>Publish result from the API or an error.</returns>
    Task<Result<PublishSharedStrategyResponse>> PublishAsync(SharedStrategyDefinition definition);
}
