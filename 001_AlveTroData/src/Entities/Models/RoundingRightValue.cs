/*
 * One allowed decimal value for a right rule, linked by both id and reference.
 */
namespace AlveTro.Data.Entities.Models;

public class RoundingRightValue
{
    public int RoundingRightValueId { get; set; }

    public int RoundingRightRuleId { get; set; }

    public RoundingRightRule RoundingRightRule { get; set; }

    public decimal AllowedValue { get; set; }
}
