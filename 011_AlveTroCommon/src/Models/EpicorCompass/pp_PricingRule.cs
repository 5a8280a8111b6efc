/*
 * Describes a pricing rule with an item-set selection, an optional PricingStrategyID and an int?
 * RuleSource code.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_PricingRule
{
    public int ID { get; set; }

    public string Name { get; set; } = null!;

    public string ItemSet { get; set; } = null!;

    public int? ItemSetQueryClassification { get; set; }

    public string? ItemSetQueryContext { get; set; }

    public string? ItemSetQueryName { get; set; }

    /// <summary>
    /// Holds an id only, and no strategy object is attached here.
    /// </summary>
    public int? PricingStrategyID { get; set; }

    public int? RuleSource { get; set; }

    public string? Description { get; set; }
}
