/*
 * Holds one non-nullable weight per plan id and period number, the same shape as
 * ip_ForecastModelWeight but keyed by plan instead of model.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class ip_InventoryPlanWeight {
    public int InventoryPlanID { get; set; }
        
    public int PeriodNumber { get; set; }
        
    public decimal Weight { get; set; }
}
