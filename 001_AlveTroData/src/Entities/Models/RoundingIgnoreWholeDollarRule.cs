/*
 * Holds a FromValue to ToValue range under a rounding scheme, linked by both id and reference.
 */
namespace AlveTro.Data.Entities.Models;

public class RoundingIgnoreWholeDollarRule
{
    public int RoundingIgnoreWholeDollarRuleId { get; set; }

    public int RoundingSchemeId { get; set; }

    public RoundingScheme RoundingScheme { get; set; }

    public decimal FromValue { get; set; }

    public decimal ToValue { get; set; }
}
