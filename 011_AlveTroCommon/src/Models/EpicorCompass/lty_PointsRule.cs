/*
 * Describes a points rule with an optional decimal Factor, bonus-point settings and an item-set
 * selection, and holds data only.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class lty_PointsRule
{
    public int RuleID { get; set; }

    public string RuleName { get; set; } = null!;

    public string RuleDescription { get; set; } = null!;

    public decimal? Factor { get; set; }

    public string? AppliedTo { get; set; }

    /// <summary>
    /// Multiplier and BonusPoints are separate bool? flags, and nothing here stops both from being
    /// true at once.
    /// </summary>
    public bool? Multiplier { get; set; }

    public bool? BonusPoints { get; set; }

    public int? BonusPointsAmount { get; set; }

    public string ItemSet { get; set; } = null!;

    public int? ItemSetQueryClassification { get; set; }

    public string ItemSetQueryContext { get; set; } = null!;

    public string ItemSetQueryName { get; set; } = null!;

    public bool? UseQuery { get; set; }

    public string ItemSetInclusion { get; set; } = null!;
}
