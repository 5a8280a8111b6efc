/*
 * Pairs a PointCalculationID with a PlanID and an int SequenceNumber.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class lty_PointsCalculationPlan
{
    public int PointCalculationID { get; set; }

    public int PlanID { get; set; }

    public int SequenceNumber { get; set; }
}
