/*
 * Links a PricingPlanID to a PricingRuleID, and each link carries an int SequenceNumber.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_PricingPlanRule
{
    public int PricingPlanID { get; set; }

    public int PricingRuleID { get; set; }

    public int SequenceNumber { get; set; }
}
