/*
 * Models a backed-up pricing strategy as a tree: the strategy owns lists of steps, custom groups
 * and SKU-level exceptions, and each custom group owns its SKU list. Every list starts empty
 * rather than null, which lets BackupDataModelV3.HasNoPricingRules read counts without null
 * checks. Each row keeps its own timestamps and a nullable delete date.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models
{
    public class BackupPricingStrategy
    {
        public string Name { get; set; } = string.Empty;
        public DateTime Created { get; set; }
        public DateTime? Updated { get; set; }
        public DateTime? DeleteDate { get; set; }

        public List<BackupPricingStrategyStep> Steps { get; set; } = new();
        public List<BackupPricingStrategyCustomGroup> CustomGroups { get; set; } = new();
        public List<BackupPricingStrategySkuLevelException> SkuLevelExceptions { get; set; } = new();
    }

    /// <summary>
    /// Only Sql, Updated, LastExecution, DeleteDate and ChangeCount are nullable; Name and RuleText
    /// default to empty strings.
    /// </summary>
    public class BackupPricingStrategyStep
    {
        public string Name { get; set; } = string.Empty;
        public string RuleText { get; set; } = string.Empty;
        public string? Sql { get; set; }
        public int Sequence { get; set; }
        public bool IsActive { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Updated { get; set; }
        public DateTime? LastExecution { get; set; }
        public DateTime? DeleteDate { get; set; }
        public int? ChangeCount { get; set; }
    }

    /// <summary>
    /// Matches the step's fields one for one and adds the nested SKU list.
    /// </summary>
    public class BackupPricingStrategyCustomGroup
    {
        public string Name { get; set; } = string.Empty;
        public string RuleText { get; set; } = string.Empty;
        public string? Sql { get; set; }
        public int Sequence { get; set; }
        public bool IsActive { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Updated { get; set; }
        public DateTime? LastExecution { get; set; }
        public DateTime? DeleteDate { get; set; }
        public int? ChangeCount { get; set; }

        public List<BackupPricingStrategyCustomGroupSku> Skus { get; set; } = new();
    }

    /// <summary>
    /// One SKU inside a custom group, with its own active flag and timestamps, separate from the
    /// group's.
    /// </summary>
    public class BackupPricingStrategyCustomGroupSku
    {
        public string Sku { get; set; } = string.Empty;
        public string? Description { get; set; }
        public bool IsActive { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Updated { get; set; }
        public DateTime? LastExecution { get; set; }
        public DateTime? DeleteDate { get; set; }
    }

    /// <summary>
    /// Unlike steps and groups, it has no sequence or change count; instead it carries a SKU, a
    /// description and an optional store number.
    /// </summary>
    public class BackupPricingStrategySkuLevelException
    {
        public string Sku { get; set; } = string.Empty;
        public string RuleText { get; set; } = string.Empty;
        public string? Sql { get; set; }
        public string? Description { get; set; }
        public bool IsActive { get; set; }
        public string? StoreNumber { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Updated { get; set; }
        public DateTime? LastExecution { get; set; }
        public DateTime? DeleteDate { get; set; }
    }
}
