/*
 * Maps a cost range, FromCost to ToCost, to one target retail under a rounding scheme.
 */
namespace AlveTro.Data.Entities.Models;

public class RoundingRangeRule
{
    public int RoundingRangeRuleId { get; set; }

    public int RoundingSchemeId { get; set; }

    public RoundingScheme RoundingScheme { get; set; }

    public decimal FromCost { get; set; }

    public decimal ToCost { get; set; }

    public decimal TargetRetail { get; set; }
}
