using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.Import;

/// <summary>
/// Says which step owns the per-store main tables for a POS system: the file ingest itself
/// (it drops, builds and fills "{mapping}_{store}_mainTable" per store), or the rebuild that runs
/// after the import.
/// </summary>
public static class PosMainTableOwnershipPolicy
{
    /// <summary>
    /// True for the BisTrack family and the legacy controller POS, whose ingest builds each
    /// store's main table (with the RSC gate); every other POS leaves it to the rebuild.
    /// </summary>
    public static bool IngestBuildsMainTable(PointOfSaleSystemTypeEnum posType) => posType switch
    {
        PointOfSaleSystemTypeEnum.BisTrack => true,
        PointOfSaleSystemTypeEnum.BisTrackPrimary => true,
        PointOfSaleSystemTypeEnum.BisTrackDraveza6828 => true,
        PointOfSaleSystemTypeEnum.LegacyControllerPos => true,
        _ => false
    };
}
