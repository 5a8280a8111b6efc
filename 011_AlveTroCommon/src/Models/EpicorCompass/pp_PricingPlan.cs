/*
 * Describes a pricing plan with a schedule ID, enabled and alert flags, and a decimal
 * IgnoreChangesLessThan value; no comparison happens in this class.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_PricingPlan
{
    public int ID { get; set; }

    public string Name { get; set; } = null!;

    public string? ScheduleID { get; set; }

    public bool? Enabled { get; set; }

    public string? Description { get; set; }

    public string? AlertID { get; set; }

    public bool? SendAlerts { get; set; }

    public decimal? IgnoreChangesLessThan { get; set; }
}
