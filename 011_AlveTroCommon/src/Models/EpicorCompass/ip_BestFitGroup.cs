/*
 * Pairs an integer group id, non-nullable and reading as 0 when unset, with a name.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class ip_BestFitGroup {
    public int BestFitGroupID { get; set; }
        
    public string Name { get; set; }
}
