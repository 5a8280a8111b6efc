using AlveTro.Common.Enums;

namespace AlveTro.DataImport.Services.SingleMainTable;

/// <summary>
/// POS növünə görə single main table yaratma/yenidən qurma (BL).
/// </summary>
public interface ISingleMainTableBuilder
{
    /// <summary>Bu builder hansı POS ailəsi üçündür (PointOfSaleSystemType).</summary>
    PointOfSaleSystemTypeEnum PosType { get; }

    /// <summary>
    /// Proses üçün source adı.
    /// Məs.: MI9 → <c>Mi9DataService</c>.
    /// </summary>
    string ProgressSourceName { get; }

    /// <summary>
    /// Single-table axını. <paramref name="singleTable"/> = true, tam build.
    /// </summary>
    Task<AlveTro.Common.Models.Result<SingleMainTableBuildResult>> BuildAsync(bool singleTable);

    /// <summary>
    /// Grain rebuild. Without <paramref name="groupGrain"/> the application setting picks the grain;
    /// <paramref name="resetReportTables"/> recreates the table instead of replacing only this grain.
    /// </summary>
    Task<AlveTro.Common.Models.Result<SingleMainTableBuildResult>> RebuildGrainAsync(bool? groupGrain = null, bool resetReportTables = false);
}
