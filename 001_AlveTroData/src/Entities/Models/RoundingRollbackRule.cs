/*
 * One rollback rule belonging to a rounding scheme through RoundingSchemeId, holding FromValue,
 * ToValue and RollbackValue as decimals.
 */
namespace AlveTro.Data.Entities.Models;

public class RoundingRollbackRule
{
    public int RoundingRollbackRuleId { get; set; }
    public int RoundingSchemeId { get; set; }
    public RoundingScheme RoundingScheme { get; set; } = null!;

    public decimal FromValue { get; set; }
    public decimal ToValue { get; set; }
    public decimal RollbackValue { get; set; }
}
