/*
 * Comparison kinds; Unknown is zero, so an unset value defaults to it.
 */
namespace AlveTro.Helper.StrategySelections;

public enum StrategyComparisonType
{
    Unknown = 0,
    Equal = 1,
    Greater = 2,
    GreaterEqual = 3,
    Less = 4,
    LessEqual = 5,
    GreaterLess = 6,
    GreaterLessEqual = 7
}
