/*
 * Holds one weight per model id and period number, all non-nullable, so an unset weight reads as
 * 0.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class ip_ForecastModelWeight {
    public int ForecastModelId { get; set; }
        
    public int PeriodNumber { get; set; }
        
    public decimal Weight { get; set; }
}
