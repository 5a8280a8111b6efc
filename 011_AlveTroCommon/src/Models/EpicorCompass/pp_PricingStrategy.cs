/*
 * Describes a pricing strategy through int? codes for adjustment type, source and rounding, a
 * decimal Value, optional flags, and competitor and store references.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_PricingStrategy
{
    public int StrategyID { get; set; }

    public string StrategyName { get; set; } = null!;

    /// <summary>
    /// AdjustmentType, Source and RoundingOptions are bare int? codes, and their allowed values are
    /// not defined in this class.
    /// </summary>
    public int? AdjustmentType { get; set; }

    public int? Source { get; set; }

    public decimal? Value { get; set; }

    public string? SegmentCode { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime EffectiveDate { get; set; }

    public int? RoundingOptions { get; set; }

    public bool? ChangeIfInRange { get; set; }

    public bool? PreserveHighestRetail { get; set; }

    public bool? UpdateDesiredGPPercent { get; set; }

    public bool? FlagAsMarginException { get; set; }

    public int? CompetitorID { get; set; }

    public string? SourceStore { get; set; }

    public string? MatchToCatalogPrice { get; set; }
}
