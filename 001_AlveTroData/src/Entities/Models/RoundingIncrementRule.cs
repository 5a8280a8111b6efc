/*
 * Holds a decimal increment for the FromValue to ToValue range of one rounding scheme; nothing
 * here checks that FromValue is below ToValue.
 */
namespace AlveTro.Data.Entities.Models;

public class RoundingIncrementRule
{
    public int RoundingIncrementRuleId { get; set; }

    public int RoundingSchemeId { get; set; }

    public RoundingScheme RoundingScheme { get; set; }

    public decimal FromValue { get; set; }

    public decimal ToValue { get; set; }

    public decimal Increment { get; set; }
}
