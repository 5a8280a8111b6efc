/*
 * Holds one pairing of a group id with a forecast model id; both are plain ints that read as 0
 * when unset, so an unfilled row points at id 0.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class ip_BestFitGroupModels {
    public int BestFitGroupID { get; set; }
        
    public int ForecastModelID { get; set; }
}
