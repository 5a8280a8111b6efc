/*
 * Holds one custom group under a strategy, linked by PricingStrategyId and the PricingStrategy
 * reference, with rule text, SQL text, a sequence, an active flag, run dates and its member SKUs.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Data.Entities.Models;

public class PricingStrategyCustomGroup
{
    public int PricingStrategyCustomGroupId { get; set; }

    public int PricingStrategyId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// RuleText starts empty but Sql starts null, so code that reads Sql must check for null.
    /// </summary>
    public string RuleText { get; set; } = string.Empty;

    public string Sql { get; set; }

    public int Sequence { get; set; }

    public bool IsActive { get; set; }

    public DateTime Created { get; set; }

    public DateTime? Updated { get; set; }

    public DateTime? LastExecution { get; set; }

    public DateTime? DeleteDate { get; set; }

    public int? ChangeCount { get; set; }

    public virtual ICollection<PricingStrategyCustomGroupSku> PricingStrategyCustomGroupSkus { get; set; } = new List<PricingStrategyCustomGroupSku>();

    public virtual PricingStrategy PricingStrategy { get; set; }
}
