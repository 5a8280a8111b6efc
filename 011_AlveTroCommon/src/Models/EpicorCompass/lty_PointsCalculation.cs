/*
 * Holds a points-calculation record: an ID, a three-state TaskEnabled flag, a schedule ID and a
 * recalculation option string.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class lty_PointsCalculation
{
    public int PointCalculationID { get; set; }

    public bool? TaskEnabled { get; set; }

    public string? TaskScheduleID { get; set; }

    public string? RecalculationOption { get; set; }
}
