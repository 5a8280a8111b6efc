/*
 * Holds one price-change row for a Store and ItemNumber, with optional new retail, desired GP
 * percent, effective and update dates, and a margin-exception flag.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_ManagePricesWIP
{
    public string? User { get; set; }

    public string? Name { get; set; }

    public string Store { get; set; } = null!;

    public string ItemNumber { get; set; } = null!;

    public AlveTro.Models.EpicorCompass.NullableDateTime EffectiveDate { get; set; }

    public decimal? NewRetail { get; set; }

    public decimal? NewDesiredGPPercent { get; set; }

    public string SegmentCode { get; set; } = null!;

    public AlveTro.Models.EpicorCompass.NullableDateTime DateUpdated { get; set; }

    public bool? FlagAsMarginException { get; set; }
}
