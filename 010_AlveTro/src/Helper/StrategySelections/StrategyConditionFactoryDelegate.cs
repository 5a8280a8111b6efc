/*
 * Builds a condition from its name and an IncludeExclude value.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Helper.StrategySelections;

public delegate StrategyCondition StrategyConditionFactoryDelegate(
    string conditionName, IncludeExclude includeExclude);
