/*
 * Holds a named condition with its include-or-exclude mode and its option rows.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Models;

public class StrategyConditionModel
{
    public string ConditionName { get; set; } = string.Empty;
    public IncludeExclude IncludeExclude { get; set; }
    public List<ConditionDetailModel> ConditionDetails { get; set; } = new();

    /// <summary>
    /// Each detail is cloned, so toggling a selection in the copy leaves the original's details
    /// unchanged.
    /// </summary>
    public StrategyConditionModel Clone()
    {
        return new StrategyConditionModel
        {
            ConditionName = ConditionName,
            IncludeExclude = IncludeExclude,
            ConditionDetails = ConditionDetails.Select(x => x.Clone()).ToList()
        };
    }
}
