using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.DataImport.Services.SingleMainTable;

/// <summary>
/// The POS-source boundary for single-MainTable assembly.
/// </summary>
public interface ISingleMainTableBuilder
{
    PointOfSaleSystemTypeEnum PosType { get; }
    string ProgressSourceName { get; }
    /// <summary>
    /// singleTable chooses one combined table over per-store tables.
    /// </summary>
    Task<Result<SingleMainTableBuildResult>> BuildAsync(bool singleTable);
    Task<Result<SingleMainTableBuildResult>> RebuildGrainAsync(bool groupGrain);
}

/// <summary>
/// Resolves the single-MainTable builder for a POS type.
/// </summary>
public interface ISingleMainTableBuilderResolver
{
    /// <summary>
    /// One builder is resolved per POS type.
    /// </summary>
    ISingleMainTableBuilder ForPos(PointOfSaleSystemTypeEnum posType);
}
