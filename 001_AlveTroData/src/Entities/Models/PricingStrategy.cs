/*
 * Holds a named pricing strategy with creation, update and delete dates and three child
 * collections: steps, SKU-level exceptions and custom groups.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Data.Entities.Models;

public class PricingStrategy
{
    public int PricingStrategyId { get; set; }

    public string Name { get; set; }

    public DateTime Created { get; set; }

    public DateTime? Updated { get; set; }

    public DateTime? DeleteDate { get; set; }

    /// <summary>
    /// The collections start as empty lists, so a new strategy can take children without a null
    /// check.
    /// </summary>
    public virtual ICollection<PricingStrategyStep> PricingStrategySteps { get; set; } = new List<PricingStrategyStep>();

    public virtual ICollection<PricingStrategySkuLevelException> PricingStrategySkuLevelExceptions { get; set; } = new List<PricingStrategySkuLevelException>();

    public virtual ICollection<PricingStrategyCustomGroup> PricingStrategyCustomGroups { get; set; } = new List<PricingStrategyCustomGroup>();
}
