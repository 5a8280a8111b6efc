/*
 * Describes a points plan with a name, a description, an optional date range, level limits and an
 * optional balance cap, and has no behavior of its own.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class lty_PointsPlan
{
    public int PlanID { get; set; }

    public string PlanName { get; set; } = null!;

    public string PlanDescription { get; set; } = null!;

    public string? AccountCodeInfo { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime FromDate { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime ToDate { get; set; }

    public string? FromLevel { get; set; }

    public string? MultipleRulesOption { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime LastRunDate { get; set; }

    public string? AppliesToLevelOption { get; set; }

    public string? ToLevel { get; set; }

    /// <summary>
    /// This is a single string, so any list format is left to the code that writes and reads it.
    /// </summary>
    public string? AppliesToLevelList { get; set; }

    public bool? AppliesToBlankLoyaltyLevels { get; set; }

    public int? MaxBalanceAllowed { get; set; }
}
