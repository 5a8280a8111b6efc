/*
 * Holds the editable settings of one custom pricing group: identity, store or store-group
 * selection, rounding, SKUs, conditions and future-price settings. Clone gives an editor a working
 * copy, Reset returns the same instance to defaults, and Validate together with CanSave decides
 * whether saving is allowed. The add and remove helpers keep SKUs unique by Sku and conditions
 * unique by ConditionName, matched case-sensitively.
 */
using AlveTro.Common.Models;

namespace AlveTro.Models;

public class CustomGroupSettingsModel
{
    public int GroupID { get; set; }
    public string StrategyName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string GroupDescription { get; set; } = string.Empty;
    public int Sequence { get; set; }
    public bool Active { get; set; } = true;
    public string GroupInstructions { get; set; } = string.Empty;
    public bool UseRounding { get; set; }
    public string RoundingSchemeName { get; set; } = string.Empty;
    public List<object> SelectedStores { get; set; } = new();
    public List<object> SelectedGroups { get; set; } = new();
    public bool UseStoreGrouping { get; set; }
    public List<CustomGroupSkuModel> Skus { get; set; } = new();
    public List<StrategyConditionModel> Conditions { get; set; } = new();
    public FuturePriceSettingsModel FuturePriceSettings { get; set; } = new();
    public bool HasError { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool LoadedFromSavedSelection { get; set; }

    /// <summary>
    /// SKUs, conditions and FuturePriceSettings are cloned item by item, so edits to nested models
    /// in the copy do not reach the original. The store and group lists are new lists over the same
    /// object items, so those items are shared.
    /// </summary>
    public CustomGroupSettingsModel Clone()
    {
        return new CustomGroupSettingsModel
        {
            GroupID = GroupID,
            StrategyName = StrategyName,
            GroupName = GroupName,
            GroupDescription = GroupDescription,
            Sequence = Sequence,
            Active = Active,
            GroupInstructions = GroupInstructions,
            UseRounding = UseRounding,
            RoundingSchemeName = RoundingSchemeName,
            SelectedStores = SelectedStores.ToList(),
            SelectedGroups = SelectedGroups.ToList(),
            UseStoreGrouping = UseStoreGrouping,
            Skus = Skus.Select(x => x.Clone()).ToList(),
            Conditions = Conditions.Select(x => x.Clone()).ToList(),
            FuturePriceSettings = FuturePriceSettings.Clone(),
            HasError = HasError,
            ErrorMessage = ErrorMessage,
            LoadedFromSavedSelection = LoadedFromSavedSelection
        };
    }

    /// <summary>
    /// Collections are cleared in place, so any reference a caller already holds to Skus,
    /// Conditions or the selection lists now sees them empty. Active goes back to true, which
    /// matches its initializer.
    /// </summary>
    public void Reset()
    {
        GroupID = 0;
        StrategyName = string.Empty;
        GroupName = string.Empty;
        GroupDescription = string.Empty;
        Sequence = 0;
        Active = true;
        GroupInstructions = string.Empty;
        UseRounding = false;
        RoundingSchemeName = string.Empty;
        SelectedStores.Clear();
        SelectedGroups.Clear();
        UseStoreGrouping = false;
        Skus.Clear();
        Conditions.Clear();
        FuturePriceSettings.Reset();
        HasError = false;
        ErrorMessage = string.Empty;
        LoadedFromSavedSelection = false;
    }

    /// <summary>
    /// Every failed rule is collected rather than stopping at the first, and the future-price
    /// errors are appended after them. An empty list means the group is valid. Only one selection
    /// list is checked, chosen by UseStoreGrouping: with grouping on, no groups and three stores
    /// selected, validation still fails.
    /// </summary>
    public List<string> Validate()
    {
        var errors = new List<string>();

        if (string.IsNullOrWhiteSpace(GroupName))
            errors.Add("Group name is required");

        if (Sequence < 0)
            errors.Add("Sequence must be non-negative");

        if (UseRounding && string.IsNullOrWhiteSpace(RoundingSchemeName))
            errors.Add("Rounding scheme name is required when rounding is enabled");

        if (UseStoreGrouping && SelectedGroups.Count == 0)
            errors.Add("At least one store group must be selected");

        if (!UseStoreGrouping && SelectedStores.Count == 0)
            errors.Add("At least one store must be selected");

        // Validate future price settings
        var futurePriceErrors = FuturePriceSettings.Validate();
        errors.AddRange(futurePriceErrors);

        return errors;
    }

    public int SkuCount => Skus?.Count ?? 0;

    /// <summary>
    /// Runs the full validation on each call and also requires HasError to be false. A group
    /// flagged with an error therefore cannot be saved even when every rule passes.
    /// </summary>
    public bool CanSave()
    {
        var errors = Validate();
        return errors.Count == 0 && !HasError;
    }

    /// <summary>
    /// Returns "StoreGroup" when grouping is on and "StoreNumber" otherwise, following the same
    /// switch that Validate uses.
    /// </summary>
    public string StoreOrGroupSelector => UseStoreGrouping ? "StoreGroup" : "StoreNumber";

    /// <summary>
    /// Null is ignored, and so is any SKU whose code is already present. Adding the same code twice
    /// keeps the first entry and its prices.
    /// </summary>
    public void AddSku(CustomGroupSkuModel sku)
    {
        if (sku != null && !Skus.Any(x => x.Sku == sku.Sku))
            Skus.Add(sku);
    }

    /// <summary>
    /// Returns false when no SKU has that code.
    /// </summary>
    public bool RemoveSku(string sku)
    {
        var skuModel = Skus.FirstOrDefault(x => x.Sku == sku);
        return skuModel != null && Skus.Remove(skuModel);
    }

    public void ClearSkus()
    {
        Skus.Clear();
    }

    public void AddCondition(StrategyConditionModel condition)
    {
        if (condition != null && !Conditions.Any(x => x.ConditionName == condition.ConditionName))
            Conditions.Add(condition);
    }

    public bool RemoveCondition(string conditionName)
    {
        var condition = Conditions.FirstOrDefault(x => x.ConditionName == conditionName);
        return condition != null && Conditions.Remove(condition);
    }
}
