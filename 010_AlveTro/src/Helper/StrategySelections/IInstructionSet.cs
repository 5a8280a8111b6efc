/*
 * Describes an instruction set as lists of strategy actions, comparison selections and conditions,
 * flags such as rounding, min/max and no-decreases, and methods rendering each list or the whole
 * rule as text.
 */
using AlveTro.Common.Models;

namespace AlveTro.Helper.StrategySelections;

public interface IInstructionSet
{
    List<StrategyAction> StrategyActions { get; set; }
    int ApplyToSkusSelectedIndex { get; set; }
    List<StrategyComparisonSelection> StrategyComparisonSelections { get; set; }
    List<StrategyCondition> StrategyConditions { get; set; }
    string Action { get; }
    string ErrorMessage { get; set; }
    string ExceptionType { get; }
    string FuturePriceAction { get; }
    bool HasError { get; }
    bool IsActive { get; set; }
    bool MinMaxEnabled { get; set; }
    string MinMaxStrategyName { get; set; }
    bool NoDecreases { get; set; }
    StrategyPlusOrMinus PlusOrMinus { get; set; }
    string RoundingName { get; set; }
    StrategyVendorSkuType StrategyVendorSkuType { get; set; }
    bool UseRounding { get; set; }
    void Dispose();
    List<object> SelectedStores();
    /// <summary>
    /// Takes store identifiers as strings, while SelectedStores returns them as plain objects.
    /// </summary>
    void SetSelectedStores(List<string> selectedStores);
    string StrategyActionsFormula();
    string StrategyComparisonSelectionsFormula();
    string StrategyConditionsFormula();

    string GetRuleText();
    void UpdateFuturePricePanelSetting(List<string> futurePriceActions);
    void RemoveOnConditionDeleted();
    /// <summary>
    /// Registers a handler that receives a ConditionDetail; RemoveOnConditionDeleted is the
    /// matching removal.
    /// </summary>
    void AddOnConditionDeleted(Action<ConditionDetail> action);
}
