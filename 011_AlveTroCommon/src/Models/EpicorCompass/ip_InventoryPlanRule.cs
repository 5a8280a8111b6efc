/*
 * Places one rule in a plan at an int sequence number, with an optional overriding item set
 * string; the ints read as 0 when unset, and nothing orders the rows or removes duplicates.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class ip_InventoryPlanRule {
    public int InventoryPlanID { get; set; }
        
    public int InventoryRuleID { get; set; }
        
    public int SequenceNumber { get; set; }
        
    public string OverridingItemSet { get; set; }
}
