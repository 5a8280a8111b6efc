/*
 * Holds one step of a strategy with rule text, SQL text, a sequence number, an active flag, run
 * dates and a change count.
 */
using System;

namespace AlveTro.Data.Entities.Models;

public class PricingStrategyStep
{
    public int PricingStrategyStepId { get; set; }

    public int PricingStrategyId { get; set; }

    public string Name { get; set; }

    public string RuleText { get; set; } = string.Empty;

    /// <summary>
    /// Sql has no default and reads null until set, while RuleText starts empty.
    /// </summary>
    public string Sql { get; set; }

    public int Sequence { get; set; }

    public bool IsActive { get; set; }

    public DateTime Created { get; set; }

    public DateTime? Updated { get; set; }

    public DateTime? LastExecution { get; set; }

    public DateTime? DeleteDate { get; set; }

    public int? ChangeCount { get; set; }

    public PricingStrategy PricingStrategy { get; set; }
}
