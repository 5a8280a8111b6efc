/*
 * Unit in which an add or subtract amount is expressed.
 */
namespace AlveTro.Helper.StrategySelections;

public enum StrategyAddSubtractUnitType
{
    None = 0,
    Dollar = 1,
    Cent = 2,
    Percent = 3,
    RoundingPoint = 4,
}
