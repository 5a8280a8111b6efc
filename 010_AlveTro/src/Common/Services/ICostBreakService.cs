using AlveTro.ViewModels;

namespace AlveTro.Common.Services;

/// <summary>
/// Service for managing CostBreak JSON files stored locally in AppData.
/// Handles caching and file I/O for CostBreak configurations.
/// </summary>
public interface ICostBreakService
{
    /// <summary>
    /// Cleanup the Global CostBreakConfig.json file to remove extension and extra lines
    /// </summary>
    Task<bool> DoCostBreakGlobalFileConfigCleanup();

    /// <summary>
    /// Get a specific CostBreak JSON model (from cache if available)
    /// </summary>
    CostBreakJSONModel? GetCostBreakJSONModel(string costBreakName);

    /// <summary>
    /// Get a specific CostBreak JSON model asynchronously (from cache if available)
    /// </summary>
    Task<CostBreakJSONModel?> GetCostBreakJSONModelAsync(string costBreakName);

    /// <summary>
    /// Get all CostBreak JSON models (from cache if available)
    /// </summary>
    List<CostBreakJSONModel> GetCostBreakJSONModels();

    /// <summary>
    /// Get all CostBreak JSON models asynchronously (from cache if available)
    /// </summary>
    Task<List<CostBreakJSONModel>> GetCostBreakJSONModelsAsync();

    /// <summary>
    /// Get all CostBreak names from Global file
    /// </summary>
    List<string> GetCostBreakNamesFromGlobalFile();

    /// <summary>
    /// Get all CostBreak names from Global file asynchronously
    /// </summary>
    Task<List<string>> GetCostBreakNamesFromGlobalFileAsync();

    /// <summary>
    /// Load CostBreak model by re-reading JSON file from AppData
    /// </summary>
    Task UpdateCostBreakNamesAsync();

    /// <summary>
    /// Save a CostBreak model to local AppData JSON file
    /// </summary>
    Task<bool> SaveCostBreakAsync(string costBreakName, CostBreakJSONModel model);

    /// <summary>
    /// Delete a CostBreak file from local AppData
    /// </summary>
    Task<bool> DeleteCostBreakAsync(string costBreakName);

    /// <summary>
    /// Invalidate the cached names to force refresh on next access
    /// </summary>
    void InvalidateNamesCache();
}
