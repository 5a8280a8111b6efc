using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Reads and saves min/max strategy models. They are stored as JSON in GlobalFileConfig under
/// Section "MINMAXSTRATEGIES", Name "MODELS", one row per model keyed by the model name (the same
/// rows ManageMinMaxStrategiesViewModel edits). Loaded models are cached by name until
/// <see cref="ClearCache()"/> or <see cref="ClearCache(string)"/> is called.
/// </summary>
public class MinMaxService : IMinMaxService
{
    public const string Section = "MINMAXSTRATEGIES";
    public const string Name = "MODELS";

    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly ILogger<MinMaxService> logger;
    /// <summary>
    /// Keys ignore case, so "Alpha" and "alpha" share one cache entry, matching the
    /// case-insensitive de-duplication in ToNames.
    /// </summary>
    private readonly ConcurrentDictionary<string, MinMaxStrategyModel> cache = new(StringComparer.OrdinalIgnoreCase);

    public MinMaxService(IGlobalFileConfigService globalFileConfigService, ILogger<MinMaxService> logger)
    {
        this.globalFileConfigService = globalFileConfigService;
        this.logger = logger;
    }

    public Result<MinMaxStrategyModel?> GetMinMaxStrategyModel(string minMaxStrategyModelName)
    {
        // This check also stops a null name from reaching the dictionary lookup, which would
        // otherwise throw ArgumentNullException.
        if (string.IsNullOrWhiteSpace(minMaxStrategyModelName))
            return Result<MinMaxStrategyModel?>.Failure("No min/max strategy name was given.");

        // A cache hit never touches the file, so rows changed outside this service are not seen
        // until ClearCache runs.
        if (cache.TryGetValue(minMaxStrategyModelName, out var cached))
            return Result<MinMaxStrategyModel?>.Success(cached);

        try
        {
            var item = globalFileConfigService.GetGlobalFileConfigItemPlusJson<MinMaxStrategyModel>(Section, Name, minMaxStrategyModelName);
            return ToResult(minMaxStrategyModelName, item?.Value);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading min/max strategy '{Name}' failed", minMaxStrategyModelName);
            return Result<MinMaxStrategyModel?>.Failure($"Loading min/max strategy '{minMaxStrategyModelName}' failed.", ex);
        }
    }

    public async Task<Result<MinMaxStrategyModel?>> GetMinMaxStrategyModelAsync(string minMaxStrategyModelName)
    {
        if (string.IsNullOrWhiteSpace(minMaxStrategyModelName))
            return Result<MinMaxStrategyModel?>.Failure("No min/max strategy name was given.");

        if (cache.TryGetValue(minMaxStrategyModelName, out var cached))
            return Result<MinMaxStrategyModel?>.Success(cached);

        try
        {
            var item = await globalFileConfigService.GetGlobalFileConfigItemPlusJsonAsync<MinMaxStrategyModel>(Section, Name, minMaxStrategyModelName);
            return ToResult(minMaxStrategyModelName, item?.Value);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading min/max strategy '{Name}' failed", minMaxStrategyModelName);
            return Result<MinMaxStrategyModel?>.Failure($"Loading min/max strategy '{minMaxStrategyModelName}' failed.", ex);
        }
    }

    /// <summary>A missing model is a failure (the start-up migration relies on that).</summary>
    private Result<MinMaxStrategyModel?> ToResult(string name, MinMaxStrategyModel? model)
    {
        if (model == null)
            return Result<MinMaxStrategyModel?>.Failure($"Min/max strategy '{name}' was not found.");

        // Only found models are cached, so a name that was missing is looked up again on the next
        // call.
        cache[name] = model;
        return Result<MinMaxStrategyModel?>.Success(model);
    }

    public async Task<List<string>?> GetMinMaxStrategyModelNamesFromGlobalFileAsync()
    {
        try
        {
            var items = await globalFileConfigService.GetGlobalFileConfigItemListPlusJsonAsync<MinMaxStrategyModel>(Section, Name);
            return ToNames(items);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Listing min/max strategies failed");
            // Null means listing failed, while an empty list means there are no rows, so callers
            // can tell the two apart.
            return null;
        }
    }

    public List<string>? GetMinMaxStrategyModelNamesFromGlobalFile()
    {
        try
        {
            var items = globalFileConfigService.GetGlobalFileConfigItemListPlusJson<MinMaxStrategyModel>(Section, Name);
            return ToNames(items);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Listing min/max strategies failed");
            return null;
        }
    }

    /// <summary>
    /// A row whose JSON has no Name falls back to its config key. Rows with neither are dropped,
    /// and names that differ only in case collapse to one.
    /// </summary>
    private static List<string> ToNames(List<JsonItemResult<MinMaxStrategyModel>>? items) =>
        (items ?? [])
            .Select(i => i.Value?.Name ?? i.Config?.Key)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public Result<MinMaxStrategyModel?> SaveMinMaxStrategyModel(MinMaxStrategyModel model)
    {
        // The null-conditional also rejects a null model, so model is non-null from here on.
        if (string.IsNullOrWhiteSpace(model?.Name))
            return Result<MinMaxStrategyModel?>.Failure("A min/max strategy needs a name to be saved.");

        try
        {
            // The stamp is written to the caller's object before the save, so it stays changed
            // even when the save fails.
            model.LastUpdate = DateTime.Now;
            if (!globalFileConfigService.SetJsonValue(Section, Name, model.Name, model))
                return Result<MinMaxStrategyModel?>.Failure($"Saving min/max strategy '{model.Name}' failed.");
            AfterSave(model);
            return Result<MinMaxStrategyModel?>.Success(model);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Saving min/max strategy '{Name}' failed", model.Name);
            return Result<MinMaxStrategyModel?>.Failure($"Saving min/max strategy '{model.Name}' failed.", ex);
        }
    }

    public async Task<Result<MinMaxStrategyModel?>> SaveMinMaxStrategyModelAsync(MinMaxStrategyModel model)
    {
        if (string.IsNullOrWhiteSpace(model?.Name))
            return Result<MinMaxStrategyModel?>.Failure("A min/max strategy needs a name to be saved.");

        try
        {
            model.LastUpdate = DateTime.Now;
            if (!await globalFileConfigService.SetJsonValueAsync(Section, Name, model.Name, model))
                return Result<MinMaxStrategyModel?>.Failure($"Saving min/max strategy '{model.Name}' failed.");
            AfterSave(model);
            return Result<MinMaxStrategyModel?>.Success(model);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Saving min/max strategy '{Name}' failed", model.Name);
            return Result<MinMaxStrategyModel?>.Failure($"Saving min/max strategy '{model.Name}' failed.", ex);
        }
    }

    private void AfterSave(MinMaxStrategyModel model)
    {
        // The whole section's JSON cache is dropped, so a later name listing includes this row.
        globalFileConfigService.ClearJsonCache(Section, Name);
        // The caller's own instance is cached, so later edits to that object show up in cached
        // reads.
        cache[model.Name!] = model;
    }

    public void ClearCache()
    {
        cache.Clear();
        globalFileConfigService.ClearJsonCache(Section, Name);
    }

    public void ClearCache(string minMaxStrategyModelName)
    {
        // Whitespace-only names are not filtered here and are passed on as they are.
        if (string.IsNullOrEmpty(minMaxStrategyModelName))
            return;
        cache.TryRemove(minMaxStrategyModelName, out _);
        globalFileConfigService.ClearJsonCache(Section, Name, minMaxStrategyModelName);
    }
}
