/*
 * Pairs an integer step number with the name of that step.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class Psrule
{
    public int Step { get; set; }
    public string StepName { get; set; }
}
