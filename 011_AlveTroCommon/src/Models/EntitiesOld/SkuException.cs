/*
 * Holds the same strategy, SKU, store, Active and rule text fields as RWException, and adds an
 * integer Id and a free-text Description.
 */
using System.ComponentModel.DataAnnotations;

namespace AlveTro.Common.Models.EntitiesOld;

public class SkuException
{
    public int Id { get; set; }
    [MaxLength(50)] public string StrategyName { get; set; }

    [MaxLength(25)] public string SKU { get; set; }

    [MaxLength(10)] public string StoreNumber { get; set; }

    public bool Active { get; set; }

    public string RuleText { get; set; }

    public string Description { get; set; }
}
