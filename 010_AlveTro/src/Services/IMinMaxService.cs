/*
 * Declares loading and saving a MinMaxStrategyModel by name, each in a synchronous and an
 * asynchronous form. It also reads the model names from the global file and clears cached models.
 */
using AlveTro.Common.Models;
using AlveTro.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface IMinMaxService
{
    // Get methods
    Result<MinMaxStrategyModel?> GetMinMaxStrategyModel(string minMaxStrategyModelName);
    Task<Result<MinMaxStrategyModel?>> GetMinMaxStrategyModelAsync(string minMaxStrategyModelName);

    Task<List<string>?> GetMinMaxStrategyModelNamesFromGlobalFileAsync();
    List<string>? GetMinMaxStrategyModelNamesFromGlobalFile();

    // Save methods
    Result<MinMaxStrategyModel?> SaveMinMaxStrategyModel(MinMaxStrategyModel model);
    Task<Result<MinMaxStrategyModel?>> SaveMinMaxStrategyModelAsync(MinMaxStrategyModel model);

    // Cache management
    void ClearCache();
    /// <summary>
    /// This overload is scoped to one model name, alongside the parameterless ClearCache above.
    /// </summary>
    void ClearCache(string minMaxStrategyModelName);
}
