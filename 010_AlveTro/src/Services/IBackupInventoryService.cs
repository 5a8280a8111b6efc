using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Lightweight reads from the running app database for issue-ticket backup preview (counts + size).
/// </summary>
public interface IBackupInventoryService
{
    /// <summary>
    /// All pricing strategies with SKU counts.
    /// May be empty on a fresh DB with no strategies yet.
    /// </summary>
    Task<List<BackupItemSummary>> GetPricingStrategySummariesAsync();

    /// <summary>Rounding scheme names, excluding built-in Default / Terminate Only.</summary>
    Task<List<string>> GetNonSystemRoundingSchemeNamesAsync();

    /// <summary>Cost break names.</summary>
    Task<List<string>> GetCostBreakNamesAsync();

    /// <summary>Min/Max strategy names.</summary>
    Task<List<string>> GetMinMaxStrategyNamesAsync();

    /// <summary>Selection box view names.</summary>
    Task<List<string>> GetSelectionBoxViewNamesAsync();

    /// <summary>Column view names.</summary>
    Task<List<string>> GetColumnViewNamesAsync();
}
