/*
 * Holds one rounding band for a RoundingTableId: a range from LowValue to HighValue and a
 * RoundedPrice, all decimal?.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_RoundingTableRule
{
    public int Id { get; set; }

    public int RoundingTableId { get; set; }

    public decimal? LowValue { get; set; }

    public decimal? HighValue { get; set; }

    public decimal? RoundedPrice { get; set; }
}
