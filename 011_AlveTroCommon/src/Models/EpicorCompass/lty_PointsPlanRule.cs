/*
 * Links a PlanID to a RuleID, and each link carries an int SequenceNumber.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class lty_PointsPlanRule
{
    public int PlanID { get; set; }

    public int RuleID { get; set; }

    public int SequenceNumber { get; set; }
}
