/*
 * Holds one inventory rule as settable properties with no behavior of its own. Only
 * InventoryRuleID is non-nullable, so every other setting may be absent, and callers must treat
 * null as unset rather than as false or zero. String settings such as RuleType, UsageType,
 * NewItemMode and SettingsMode accept any text, because nothing here limits them to a fixed set of
 * values. Dates use the namespace-qualified NullableDateTime type instead of a built-in nullable
 * DateTime.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class ip_InventoryRule
{
    /// <summary>
    /// Plain int, so a new instance starts at 0 until assigned.
    /// </summary>
    public int InventoryRuleID { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? RuleType { get; set; }

    public string? UsageType { get; set; }

    public int? BestFitGroupId { get; set; }

    public string? WeightingType { get; set; }

    public bool? ConsiderUnusualUsage { get; set; }

    public bool? ConsiderTransfersIn { get; set; }

    public bool? ConsiderTransfersOut { get; set; }

    public bool? ConsiderLostSales { get; set; }

    public bool? UseProjectedSales { get; set; }

    /// <summary>
    /// Whole-number int?, so a fractional percentage cannot be stored here.
    /// </summary>
    public int? ProjectedSalesPercentage { get; set; }

    public bool? UseEagleOptions { get; set; }

    public string? NewItemMode { get; set; }

    public int? NewItemDayCount { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime NewItemDate { get; set; }

    public string? SpecifiedType { get; set; }

    public int? MinStockLevel { get; set; }

    public int? MaxStockLevel { get; set; }

    public int? OrderPoint { get; set; }

    public int? OrderPointAdjustmentPercentage { get; set; }

    public bool? UseEffectiveDates { get; set; }

    /// <summary>
    /// Nothing in this class ties the start date to EffectiveDateEnd or to UseEffectiveDates, so
    /// each is set independently.
    /// </summary>
    public AlveTro.Models.EpicorCompass.NullableDateTime EffectiveDateStart { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime EffectiveDateEnd { get; set; }

    public string? SettingsMode { get; set; }

    public int? ServiceLevelPercentage { get; set; }

    public int? SafetyStockDays { get; set; }

    public int? OrderCycle { get; set; }

    public int? TotalDaysOfSupply { get; set; }

    public int? ForecastModelID { get; set; }

    public string? ItemSet { get; set; }

    public int? LostSalesPercentage { get; set; }

    public bool? ExcludePromotionalSales { get; set; }

    public int? DefaultMinimumOrderPoint { get; set; }

    public bool? RecurAnnually { get; set; }

    public string? SourceOrderPoint { get; set; }

    public bool? EpicorRule { get; set; }

    public string? ServiceLevelUsage { get; set; }

    public int? ItemSetQueryClassification { get; set; }

    public string? ItemSetQueryContext { get; set; }

    public string? ItemSetQueryName { get; set; }

    public bool? UseQuery { get; set; }

    public string? SpecifiedFromExistingDataType { get; set; }

    public int? SpecifiedFromExistingDataAdjustmentValue { get; set; }
}
