/*
 * Holds one SKU-level exception under a strategy, with rule text, SQL text, an active flag and
 * dates.
 */
using System;

namespace AlveTro.Data.Entities.Models;

public class PricingStrategySkuLevelException
{
    public int PricingStrategySkuLevelExceptionId { get; set; }

    public int PricingStrategyId { get; set; }

    public string Sku { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// There is no Sequence field here, unlike steps and custom groups, so this class sets no order
    /// among exceptions.
    /// </summary>
    public string RuleText { get; set; } = string.Empty;

    public string Sql { get; set; }

    public bool IsActive { get; set; }

    public DateTime Created { get; set; }

    public DateTime? Updated { get; set; }

    public DateTime? LastExecution { get; set; }

    public DateTime? DeleteDate { get; set; }

    public virtual PricingStrategy PricingStrategy { get; set; }
}
