/*
 * Holds future-price settings as a mutable set of properties: the target price level,
 * level-specific values kept as strings, min/max, plus/minus, rounding and margin-adjustment
 * choices, and processing flags. Clone copies each property into a new instance, and Reset puts
 * each one back to the value its initializer gives, so a reset instance equals a freshly
 * constructed one. Validate lists the inputs missing for the chosen level, while CanSave is a
 * separate and narrower check. Equals compares the settings by value and treats null and empty
 * strings alike. GetHashCode combines the same properties.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Models;

public class FuturePriceSettingsModel
{
    #region Price Level Settings
    /// <summary>
    /// NotSet is the unselected state: Validate reports it and CanSave refuses it.
    /// </summary>
    public SetToPriceLevelEnum SelectedPriceLevel { get; set; } = SetToPriceLevelEnum.NotSet;
    public PlusMinusType PlusMinusType { get; set; } = PlusMinusType.None;
    public PlusMinusUnitsType UnitsType { get; set; } = PlusMinusUnitsType.None;
    public decimal UnitsValue { get; set; } = 0m;
    #endregion

    #region Specific Price Level Values
    /// <summary>
    /// Each Specific*Value string holds the input for one price level, and Validate requires only
    /// the one that matches SelectedPriceLevel. For example, SpecificSkuValue is required only when
    /// the level is Sku.
    /// </summary>
    public string SpecificMarginValue { get; set; } = string.Empty;
    public MarginCostBasis MarginCostBasis { get; set; } = MarginCostBasis.CurrentCost;
    public string SpecificCostBreakValue { get; set; } = string.Empty;
    public string SpecificSkuValue { get; set; } = string.Empty;
    public string SpecificFixedRetailValue { get; set; } = string.Empty;
    #endregion

    #region MinMax Settings
    public bool MinMaxEnabled { get; set; } = false;
    public string MinMaxStrategyName { get; set; } = string.Empty;
    #endregion

    #region Plus/Minus Settings
    public bool PlusMinusEnabled { get; set; } = false;
    public int PlusMinusIncrements { get; set; } = 0;
    public int PlusMinusUnitTypeIndex { get; set; } = 0;
    public int PlusMinusIndex { get; set; } = 0;
    #endregion

    #region Rounding Settings
    public bool UseRounding { get; set; } = false;
    public string SelectedRoundingScheme { get; set; } = string.Empty;
    #endregion

    #region Margin Adjustment Settings
    public bool ApplyMarginAdjustment { get; set; } = false;
    public MarginAdjustmentType MarginAdjustmentType { get; set; } = MarginAdjustmentType.None;
    #endregion

    #region Processing Options
    public bool NoDecreasesAllowed { get; set; } = false;
    public bool LoadedFromSavedSelection { get; set; } = false;
    public bool FullRounding { get; set; } = false;
    public bool AllowCreateCostBreaks { get; set; } = false;
    #endregion

    #region Methods
    /// <summary>
    /// Creates an independent copy of this settings object
    /// </summary>
    public FuturePriceSettingsModel Clone() => new()
    {
        SelectedPriceLevel = this.SelectedPriceLevel,
        PlusMinusType = this.PlusMinusType,
        UnitsType = this.UnitsType,
        UnitsValue = this.UnitsValue,
        SpecificMarginValue = this.SpecificMarginValue,
        MarginCostBasis = this.MarginCostBasis,
        SpecificCostBreakValue = this.SpecificCostBreakValue,
        SpecificSkuValue = this.SpecificSkuValue,
        SpecificFixedRetailValue = this.SpecificFixedRetailValue,
        UseRounding = this.UseRounding,
        SelectedRoundingScheme = this.SelectedRoundingScheme,
        ApplyMarginAdjustment = this.ApplyMarginAdjustment,
        MarginAdjustmentType = this.MarginAdjustmentType,
        NoDecreasesAllowed = this.NoDecreasesAllowed,
        LoadedFromSavedSelection = this.LoadedFromSavedSelection,
        FullRounding = this.FullRounding,
        AllowCreateCostBreaks = this.AllowCreateCostBreaks,
        MinMaxEnabled = this.MinMaxEnabled,
        MinMaxStrategyName = this.MinMaxStrategyName,
        PlusMinusEnabled = this.PlusMinusEnabled,
        PlusMinusIncrements = this.PlusMinusIncrements,
        PlusMinusUnitTypeIndex = this.PlusMinusUnitTypeIndex,
        PlusMinusIndex = this.PlusMinusIndex
    };

    /// <summary>
    /// Resets all settings to default values
    /// </summary>
    public void Reset()
    {
        // These values must match the property initializers above; otherwise a reset instance
        // would no longer equal a new one through Equals.
        SelectedPriceLevel = SetToPriceLevelEnum.NotSet;
        PlusMinusType = PlusMinusType.None;
        UnitsType = PlusMinusUnitsType.None;
        UnitsValue = 0m;
        SpecificMarginValue = string.Empty;
        MarginCostBasis = MarginCostBasis.CurrentCost;
        SpecificCostBreakValue = string.Empty;
        SpecificSkuValue = string.Empty;
        SpecificFixedRetailValue = string.Empty;
        UseRounding = false;
        SelectedRoundingScheme = string.Empty;
        ApplyMarginAdjustment = false;
        MarginAdjustmentType = MarginAdjustmentType.None;
        NoDecreasesAllowed = false;
        LoadedFromSavedSelection = false;
        FullRounding = false;
        MinMaxEnabled = false;
        MinMaxStrategyName = string.Empty;
        AllowCreateCostBreaks = false;
        PlusMinusEnabled = false;
        PlusMinusIncrements = 0;
        PlusMinusUnitTypeIndex = 0;
        PlusMinusIndex = 0;
    }

    /// <summary>
    /// Validates the settings and returns validation errors
    /// </summary>
    public List<string> Validate()
    {
        // Each failed rule adds one message, so an empty list means the settings passed.
        var errors = new List<string>();

        // With NotSet only this message can appear, because every later check needs a specific
        // level.
        if (SelectedPriceLevel == SetToPriceLevelEnum.NotSet)
        {
            errors.Add("Price level must be selected");
        }

        // A null or empty value fails, but whitespace-only text passes because the check uses
        // IsNullOrEmpty.
        if (SelectedPriceLevel == SetToPriceLevelEnum.CostBreak && string.IsNullOrEmpty(SpecificCostBreakValue))
        {
            errors.Add("Cost break value is required");
        }

        if (SelectedPriceLevel == SetToPriceLevelEnum.Margin && string.IsNullOrEmpty(SpecificMarginValue))
        {
            errors.Add("Margin value is required");
        }

        if (SelectedPriceLevel == SetToPriceLevelEnum.Sku && string.IsNullOrEmpty(SpecificSkuValue))
        {
            errors.Add("SKU value is required");
        }

        if (SelectedPriceLevel == SetToPriceLevelEnum.FixedRetail && string.IsNullOrEmpty(SpecificFixedRetailValue))
        {
            errors.Add("Fixed retail value is required");
        }

        return errors;
    }

    /// <summary>
    /// Checks if the current settings allow saving
    /// </summary>
    public bool CanSave()
    {
        // Unlike Validate, this needs only a level and, for CostBreak, a cost break value other
        // than the literal "NEW". A Margin level with an empty margin value still returns true
        // here.
        return SelectedPriceLevel != SetToPriceLevelEnum.NotSet &&
               (SelectedPriceLevel != SetToPriceLevelEnum.CostBreak ||
                SpecificCostBreakValue != "NEW");
    }
    #endregion

    #region Equality Helper Methods
    /// <summary>
    /// Helper method to compare strings with null and empty value handling
    /// Null and empty strings are considered equal
    /// </summary>
    private static bool StringEquals(string a, string b)
    {
        // Null and empty match each other. Other strings compare ordinally and case-sensitively,
        // so "abc" and "ABC" differ.
        return (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) ||
               string.Equals(a, b, StringComparison.Ordinal);
    }
    #endregion

    #region Override
    /// <summary>
    /// String settings go through StringEquals, so null and empty count as equal. Decimals and
    /// enums compare with ==, so a UnitsValue of 1.0m equals 1.00m.
    /// </summary>
    override public bool Equals(object obj)
    {
        // The type pattern also rejects null, so any argument that is not a
        // FuturePriceSettingsModel returns false.
        if (obj == null || obj is not FuturePriceSettingsModel other)
            return false;

        // The same instance returns true before the property-by-property comparison runs.
        if (ReferenceEquals(this, other))
            return true;

        // Perform value comparison
        return SelectedPriceLevel == other.SelectedPriceLevel &&
               PlusMinusType == other.PlusMinusType &&
               UnitsType == other.UnitsType &&
               UnitsValue == other.UnitsValue &&
               StringEquals(SpecificMarginValue, other.SpecificMarginValue) &&
               MarginCostBasis == other.MarginCostBasis &&
               StringEquals(SpecificCostBreakValue, other.SpecificCostBreakValue) &&
               StringEquals(SpecificSkuValue, other.SpecificSkuValue) &&
               StringEquals(SpecificFixedRetailValue, other.SpecificFixedRetailValue) &&
               UseRounding == other.UseRounding &&
               StringEquals(SelectedRoundingScheme, other.SelectedRoundingScheme) &&
               ApplyMarginAdjustment == other.ApplyMarginAdjustment &&
               MarginAdjustmentType == other.MarginAdjustmentType &&
               NoDecreasesAllowed == other.NoDecreasesAllowed &&
               LoadedFromSavedSelection == other.LoadedFromSavedSelection &&
               FullRounding == other.FullRounding &&
               AllowCreateCostBreaks == other.AllowCreateCostBreaks &&
               MinMaxEnabled == other.MinMaxEnabled &&
               StringEquals(MinMaxStrategyName, other.MinMaxStrategyName) &&
               PlusMinusEnabled == other.PlusMinusEnabled &&
               PlusMinusIncrements == other.PlusMinusIncrements &&
               PlusMinusUnitTypeIndex == other.PlusMinusUnitTypeIndex &&
               PlusMinusIndex == other.PlusMinusIndex;
    }

    public override int GetHashCode()
    {
        // Each property is added in turn, and the order of the Add calls affects the resulting
        // hash value.
        var hash = new HashCode();

        // Add all properties that should be considered for equality
        hash.Add(SelectedPriceLevel);
        hash.Add(PlusMinusType);
        hash.Add(UnitsType);
        hash.Add(UnitsValue);
        hash.Add(SpecificMarginValue);
        hash.Add(MarginCostBasis);
        hash.Add(SpecificCostBreakValue);
        hash.Add(SpecificSkuValue);
        hash.Add(SpecificFixedRetailValue);
        hash.Add(UseRounding);
        hash.Add(SelectedRoundingScheme);
        hash.Add(ApplyMarginAdjustment);
        hash.Add(MarginAdjustmentType);
        hash.Add(NoDecreasesAllowed);
        hash.Add(LoadedFromSavedSelection);
        hash.Add(FullRounding);
        hash.Add(AllowCreateCostBreaks);
        hash.Add(MinMaxStrategyName);
        hash.Add(MinMaxEnabled);
        hash.Add(PlusMinusEnabled);
        hash.Add(PlusMinusIncrements);
        hash.Add(PlusMinusUnitTypeIndex);
        hash.Add(PlusMinusIndex);
        return hash.ToHashCode();
    }
    #endregion
}
