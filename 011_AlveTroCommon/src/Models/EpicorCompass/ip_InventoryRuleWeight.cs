/*
 * Stores one decimal Weight per PeriodNumber for an InventoryRuleID, with no behavior.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class ip_InventoryRuleWeight
{
    public int InventoryRuleID { get; set; }

    public int PeriodNumber { get; set; }

    public decimal Weight { get; set; }
}
