/*
 * Adapts the MI9 data service to the builder contract: both entry points wrap a load call in a
 * delegate and pass it to RunAsync, which times the load, turns a failed load into a failed
 * result, and otherwise reports the target table name, the imported row total and the elapsed
 * time.
 */
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.DataImport.Services.Mi9;

namespace AlveTro.DataImport.Services.SingleMainTable;

/// <summary>
/// MI9 üçün <see cref="ISingleMainTableBuilder"/>.
/// Mövcud <see cref="Mi9DataService"/> axını işlədilir (Core / Mi9_mainTable).
/// </summary>
public sealed class Mi9SingleMainTableBuilder : ISingleMainTableBuilder
{
    private readonly Mi9DataService _mi9DataService;

    public Mi9SingleMainTableBuilder(Mi9DataService mi9DataService)
    {
        _mi9DataService = mi9DataService;
    }

    public PointOfSaleSystemTypeEnum PosType => PointOfSaleSystemTypeEnum.Mi9;

    public string ProgressSourceName => nameof(Mi9DataService);

    /// <summary>
    /// A full build forwards singleTable, no grain and false as the third load argument, so it
    /// never runs in the additive mode that grain rebuilds use.
    /// </summary>
    public Task<Result<SingleMainTableBuildResult>> BuildAsync(bool singleTable) =>
        RunAsync(singleTable, () => _mi9DataService.LoadMi9DataToStoreGroupTableAsync(singleTable, null, false));

    /// <summary>
    /// Grain rebuild always runs in single-table mode; it is additive (the third load argument)
    /// unless the tables are reset.
    /// </summary>
    public Task<Result<SingleMainTableBuildResult>> RebuildGrainAsync(bool? groupGrain = null, bool resetReportTables = false) =>
        RunAsync(
            singleTable: true,
            () => _mi9DataService.LoadMi9DataToStoreGroupTableAsync(
                true,
                groupGrain,
                !resetReportTables));

    private static async Task<Result<SingleMainTableBuildResult>> RunAsync(
        bool singleTable,
        Func<Task<Result<List<AlveTro.Services.ImportData.Mi9DataToMainTableResult>>>> build)
    {
        // The duration covers the whole awaited load, measured as the UTC clock difference.
        var started = DateTime.UtcNow;
        var result = await build();
        // Keeps the load's own exception when there is one; otherwise it wraps the error message
        // in an InvalidOperationException.
        if (!result.IsSuccess)
            return Result<SingleMainTableBuildResult>.Failure(result.Error ?? new InvalidOperationException(result.ErrorMessage));

        // Sums RecordImported over every returned entry, so entries of 10 and 5 give 15; a null
        // list gives 0. The table name comes from singleTable alone, not from the load's output.
        var rows = result.Value?.Sum(x => x.RecordImported) ?? 0;
        var tableName = singleTable ? "Mi9_mainTable" : SingleMainTablePolicy.StoreGroupMainTableName("Core");
        return Result<SingleMainTableBuildResult>.Success(
            new SingleMainTableBuildResult(tableName, rows, DateTime.UtcNow - started));
    }
}
