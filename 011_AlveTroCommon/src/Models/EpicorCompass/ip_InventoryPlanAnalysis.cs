/*
 * Holds one plan's analysis figures as paired Current and Plan nullable decimals for on-hand
 * value, next purchase, forecasted sales, turns, sales to inventory and GMROI, with annualized
 * pairs for the last three, plus an id, a name, a SKU count, a target value and a text OPChange.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class ip_InventoryPlanAnalysis {
    public int InventoryPlanID { get; set; }
        
    public string Name { get; set; }
        
    public int? SkuCount { get; set; }
        
    public decimal? CurrentOnhandValue { get; set; }
        
    public decimal? PlanOnhandValue { get; set; }
        
    public decimal? TargetInventoryValue { get; set; }
        
    public decimal? CurrentNextPurchaseValue { get; set; }
        
    public decimal? PlanNextPurchaseValue { get; set; }
        
    public decimal? CurrentForecastedSalesValue { get; set; }
        
    public decimal? PlanForecastedSalesValue { get; set; }
        
    /// <summary>
    /// OPChange is a string rather than a number, so it cannot be summed or compared numerically
    /// with the decimal pairs around it.
    /// </summary>
    public string OPChange { get; set; }
        
    /// <summary>
    /// The Current and Plan fields are stored, not computed, so a difference such as PlanTurns
    /// minus CurrentTurns is null when either side is null; for 4.2 and 3.5 it is 0.7.
    /// </summary>
    public decimal? CurrentTurns { get; set; }
        
    public decimal? PlanTurns { get; set; }
        
    public decimal? CurrentAnnualizedTurns { get; set; }
        
    public decimal? PlanAnnualizedTurns { get; set; }
        
    public decimal? CurrentSalesToInventory { get; set; }
        
    public decimal? PlanSalesToInventory { get; set; }
        
    public decimal? CurrentAnnualizedSalesToInventory { get; set; }
        
    public decimal? PlanAnnualizedSalesToInventory { get; set; }
        
    public decimal? CurrentGMROI { get; set; }
        
    public decimal? PlanGMROI { get; set; }
        
    public decimal? CurrentAnnualizedGMROI { get; set; }
        
    public decimal? PlanAnnualizedGMROI { get; set; }
}
