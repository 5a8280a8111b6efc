/*
 * Holds rule text for a strategy name, SKU and store number with an Active flag, and MaxLength
 * caps the three strings.
 */
using System.ComponentModel.DataAnnotations;

namespace AlveTro.Common.Models.EntitiesOld;

public class RWException
{
    [MaxLength(50)] public string StrategyName { get; set; }

    [MaxLength(25)] public string SKU { get; set; }

    [MaxLength(10)] public string StoreNumber { get; set; }

    public bool Active { get; set; }

    public string RuleText { get; set; }
}
