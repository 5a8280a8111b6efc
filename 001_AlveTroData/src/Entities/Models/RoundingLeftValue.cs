/*
 * One allowed integer ending for a left rule, linked by both id and reference.
 */
namespace AlveTro.Data.Entities.Models;

public class RoundingLeftValue
{
    public int RoundingLeftValueId { get; set; }

    public int RoundingLeftRuleId { get; set; }

    public RoundingLeftRule RoundingLeftRule { get; set; }

    public int AllowedEnding { get; set; }
}
