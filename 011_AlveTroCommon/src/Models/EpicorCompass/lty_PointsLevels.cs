/*
 * Pairs an int CutOff with a LevelId and a NextLevelId, both declared non-nullable.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class lty_PointsLevels
{
    public int CutOff { get; set; }

    public string LevelId { get; set; } = null!;

    public string NextLevelId { get; set; } = null!;
}
