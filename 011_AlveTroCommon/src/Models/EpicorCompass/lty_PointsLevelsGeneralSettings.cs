/*
 * Keeps a string-keyed settings row with an optional NoDowngrades flag and a free-text Timespan.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class lty_PointsLevelsGeneralSettings
{
    public string Id { get; set; } = null!;

    public bool? NoDowngrades { get; set; }

    public string? Timespan { get; set; }
}
