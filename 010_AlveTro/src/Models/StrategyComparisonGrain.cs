/*
 * Grouping level for comparisons: overall, per store, or department.
 */
namespace AlveTro.Models;

public enum StrategyComparisonGrain
{
    Overall = 0,
    ByStore = 1,
    ByDepartment = 2
}
