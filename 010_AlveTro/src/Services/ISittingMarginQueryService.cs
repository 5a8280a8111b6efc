using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Models;

namespace AlveTro.Services;

/// <summary>
/// Executes the engine's priced-SKU SELECT for the given selection filters and maps each row
/// into a <see cref="ProfitAnalyzerSqlResult"/>.
/// </summary>
public interface ISittingMarginQueryService
{
    /// <summary>
    /// One row per priced SKU; an empty filter dictionary applies no selection restriction.
    /// </summary>
    Task<List<ProfitAnalyzerSqlResult>> GetRowsAsync(
        Dictionary<string, List<string>> selectionFilters,
        CancellationToken cancellationToken = default);
}
