/*
 * Holds a format-3 backup: header fields, lists of rules and layouts that start empty, and three
 * store-related members that stay null until set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Models
{
    public class BackupDataModelV3
    {
        /// <summary>
        /// True only when no strategy has any step, custom group or SKU-level exception and the
        /// cost break, min/max and minimum margin lists are all empty; views, settings and
        /// match-ups are ignored. Example: one strategy with no children and no other rules gives
        /// true. PricingStrategies and each strategy's child lists must be non-null, because Any
        /// and Count are called on them directly.
        /// </summary>
        public bool HasNoPricingRules => !PricingStrategies.Any(s => s.Steps.Count > 0 || s.CustomGroups.Count > 0 || s.SkuLevelExceptions.Count > 0) && CostBreaks.Count == 0 && MinMaxStrategies.Count == 0 && MinimumMargins.Count == 0;
        public int FormatVersion { get; set; } = 3;
        public DateTime CreateDate { get; set; }
        public string CreatedOnComputerName { get; set; } = string.Empty;
        public string VendorName { get; set; } = string.Empty;
        public string StoreNumber { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        public string ApplicationVersion { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;

        // Rules & Structure
        public List<BackupPricingStrategy> PricingStrategies { get; set; } = new();
        public List<BackupCostBreak> CostBreaks { get; set; } = new();
        public List<BackupMinMaxStrategy> MinMaxStrategies { get; set; } = new();
        public List<BackupMinimumMargin> MinimumMargins { get; set; } = new();
        public List<BackupSelectionBoxView> SelectionBoxViews { get; set; } = new();
        public List<BackupColumnView> ColumnViews { get; set; } = new();
        public List<BackupCustomFieldName> CustomFieldNames { get; set; } = new();
        public List<BackupCustomSortOrder> CustomSortOrders { get; set; } = new();
        public List<BackupApplicationSetting> ApplicationSettings { get; set; } = new();

        // Multi-Store Only
        public List<BackupStoreMatchUp> StoreMatchUps { get; set; } = new();

        /// <summary>
        /// These three have no initializer and stay null unless assigned.
        /// </summary>
        public List<BackupStoreGroupModel> StoreGroups { get; set; }
        public DatabaseConnections DatabaseConnections { get; set; }
        public List<BackupGlobalFileConfigModel> GlobalFileConfigs { get; set; }
    }
}
