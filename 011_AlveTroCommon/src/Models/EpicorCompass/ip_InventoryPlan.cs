/*
 * Holds the settings of one inventory plan as a settable property bag. It carries an int id, a
 * name and a description, nullable bool switches, nullable integer day, percent and level values,
 * text settings, default ids for a best fit group and a forecast model, and update and execution
 * dates. Apart from the id every field can be left unset, and the class applies no defaults or
 * range checks.
 */
namespace AlveTro.Common.Models.EpicorCompass;

using AlveTro.Models.EpicorCompass;

public class ip_InventoryPlan {
    public int InventoryPlanID { get; set; }
        
    public string Name { get; set; }
        
    public string Description { get; set; }
        
    public bool? IncludeKits { get; set; }
        
    public bool? IncludeDiscontinued { get; set; }
        
    public bool? AllowZerosToChange { get; set; }
        
    public bool? ClearMaxStockLevel { get; set; }
        
    /// <summary>
    /// UpdateOrderPoint and the lettered UpdateOrderPointA to D are separate bool? fields; nothing
    /// makes the lettered ones depend on the general one, and null is distinct from false.
    /// </summary>
    public bool? UpdateOrderPoint { get; set; }
        
    public bool? UpdateOrderPointA { get; set; }
        
    public bool? UpdateOrderPointB { get; set; }
        
    public bool? UpdateOrderPointC { get; set; }
        
    public bool? UpdateOrderPointD { get; set; }
        
    public int? OrderCycleDays { get; set; }
        
    public int? DefaultLeadTime { get; set; }
        
    public int? DefaultSafetyStockDays { get; set; }
        
    /// <summary>
    /// ServiceLevelPercentage is an int?, so it holds a whole number such as 95 and cannot hold a
    /// fraction like 0.95, and nothing bounds it to 0 to 100.
    /// </summary>
    public int? ServiceLevelPercentage { get; set; }
        
    public int? SalesTrendAdjustment { get; set; }
        
    public int? NewOrderPoint { get; set; }
        
    public int? NewMaxStockLevel { get; set; }
        
    public string ItemSet { get; set; }
        
    public string WeightingType { get; set; }
        
    public decimal? SalesForecastDollars { get; set; }
        
    public string DefaultUsageType { get; set; }
        
    /// <summary>
    /// DefaultBestFitGroupId and DefaultForecastModelId are int? while the ids in ip_BestFitGroup
    /// and ip_ForecastModel are plain int, so comparing them with == returns false when this side
    /// is null.
    /// </summary>
    public int? DefaultBestFitGroupId { get; set; }
        
    public int? DefaultForecastModelId { get; set; }
        
    public string DefaultSettingsMode { get; set; }
        
    public int? DefaultTotalDaysOfSupply { get; set; }
        
    public string ScheduledGUID { get; set; }
        
    public bool? AllowProtectedOrderPointsToChange { get; set; }
        
    /// <summary>
    /// DateRecordUpdated and DateOfLastExecution use NullableDateTime, while TimeToExecute is a
    /// bare int? with no unit given in code.
    /// </summary>
    public NullableDateTime DateRecordUpdated { get; set; }
        
    public NullableDateTime DateOfLastExecution { get; set; }
        
    public int? TimeToExecute { get; set; }
        
    public bool? DefaultRuleProcessingSequence { get; set; }
        
    public bool? GenerateOutput { get; set; }
        
    public bool? EpicorPlan { get; set; }
        
    public string ServiceLevelUsage { get; set; }
        
    public int? ItemSetQueryClassification { get; set; }
        
    public string ItemSetQueryContext { get; set; }
        
    public string ItemSetQueryName { get; set; }
        
    public int? MinimumOrderPoint { get; set; }
        
    public bool? UseQuery { get; set; }
        
    public bool? ExcludePromotions { get; set; }
}
