/*
 * Data shapes for backing up and restoring pricing configuration. BackupRestoreOptions holds one
 * on/off flag per category plus nullable name lists for strategies, rounding schemes, cost breaks,
 * min/max strategies and both view kinds. BackupRestoreResult accumulates counters while a restore
 * runs, and NoteStrategy records each distinct strategy name once. The Backup* classes are flat
 * snapshots: a rounding scheme carries its header values and seven rule lists, and store groups,
 * selection-box and column views, custom field names, sort orders and store match-ups each get
 * their own shape.
 */
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Models;

public class BackupRestoreOptions
{
    public bool ProcessPricingStrategy { get; set; }
    public bool ProcessStrategySteps { get; set; }
    public bool ProcessCustomGroups { get; set; }
    public bool ProcessSkuLevelExceptions { get; set; }
    public bool ProcessGlobalFileConfigs { get; set; }
    public bool ProcessStoreGroups { get; set; }
    public bool ProcessImportProcessing { get; set; }
    public bool ProcessStartupChecks { get; set; }
    public bool ProcessDatabaseConnections { get; set; }
    public bool ProcessRoundingSchemes { get; set; }
    public bool ProcessViews { get; set; }
    public bool ProcessApplicationSettings { get; set; }
    public bool ProcessCostBreaks { get; set; }
    public bool ProcessMinMaxStrategies { get; set; }
    public bool ProcessMinimumMargins { get; set; }
    public bool ProcessSelectionBoxViews { get; set; }
    public bool ProcessColumnViews { get; set; }
    public bool ProcessCustomFieldNames { get; set; }
    public bool ProcessCustomSortOrders { get; set; }
    public bool ProcessStoreMatchUps { get; set; }

    /// <summary>
    /// These lists default to null rather than empty, and BackupAll leaves every one of them null.
    /// </summary>
    public List<string>? SelectedStrategyNames { get; set; }
    public List<string>? SelectedRoundingSchemeNames { get; set; }
    public List<string>? SelectedCostBreakNames { get; set; }
    public List<string>? SelectedMinMaxStrategyNames { get; set; }
    public List<string>? SelectedSelectionBoxViewNames { get; set; }
    public List<string>? SelectedColumnViewNames { get; set; }

    /// <summary>
    /// Sets 16 of the 20 flags; ImportProcessing, StartupChecks, DatabaseConnections and Views stay
    /// false.
    /// </summary>
    public static BackupRestoreOptions BackupAll() => new()
    {
        ProcessPricingStrategy = true,
        ProcessStrategySteps = true,
        ProcessCustomGroups = true,
        ProcessSkuLevelExceptions = true,
        ProcessRoundingSchemes = true,
        ProcessCostBreaks = true,
        ProcessMinMaxStrategies = true,
        ProcessMinimumMargins = true,
        ProcessApplicationSettings = true,
        ProcessSelectionBoxViews = true,
        ProcessColumnViews = true,
        ProcessCustomFieldNames = true,
        ProcessCustomSortOrders = true,
        ProcessStoreMatchUps = true,
        ProcessStoreGroups = true,
        ProcessGlobalFileConfigs = true
    };
}

/// <summary>
/// Result of a restore operation. Tracks which strategies were restored
/// plus the count of imported pricing rules (steps, custom groups, SKU
/// exceptions) across all of them.
/// </summary>
public class BackupRestoreResult
{
    /// <summary>
    /// Success defaults to false, so a freshly created result reads as failed until a caller sets
    /// it.
    /// </summary>
    public bool Success { get; set; }
    public int StrategiesRestored { get; set; }
    public int StepsRestored { get; set; }
    public int CustomGroupsRestored { get; set; }
    public int SkuExceptionsRestored { get; set; }

    /// <summary>
    /// Strategy names successfully restored (de-duplicated).
    /// </summary>
    public List<string> StrategyNames { get; } = [];

    /// <summary>
    /// True when no actual pricing rules (steps / groups / SKU exceptions)
    /// were restored.
    /// </summary>
    public bool NoPricingRulesRestored =>
        StepsRestored == 0 && CustomGroupsRestored == 0 && SkuExceptionsRestored == 0;

    /// <summary>
    /// Counters stay at zero and StrategyNames stays empty, so NoPricingRulesRestored is true on a
    /// failed result.
    /// </summary>
    public static BackupRestoreResult Failed() => new() { Success = false };

    /// <summary>
    /// Blank or whitespace names are ignored, and duplicates are matched case-insensitively with
    /// the first casing kept. For example, noting "Alpha" and then "ALPHA" leaves one entry,
    /// "Alpha", and StrategiesRestored at 1. The counter only moves when a new name is added.
    /// Contains scans the list linearly on each call.
    /// </summary>
    public void NoteStrategy(string strategyName)
    {
        if (string.IsNullOrWhiteSpace(strategyName)) return;
        if (StrategyNames.Contains(strategyName, StringComparer.OrdinalIgnoreCase)) return;
        StrategyNames.Add(strategyName);
        StrategiesRestored++;
    }
}

/// <summary>
/// Every rule list starts empty, so a scheme with no rules of a kind has an empty list rather than
/// null unless one is assigned.
/// </summary>
public class BackupRoundingSchemeModel
{
    public string SchemeName { get; set; } = null!;
    public DateTime CreateDate { get; set; }
    public bool KnownRoundingScheme { get; set; }
    public bool StaticScheme { get; set; }
    public decimal? MaximumRetail { get; set; }
    public DateTime LastUpdate { get; set; }
    public bool RollbackDigitEnabled { get; set; }
    public bool RangeRoundingEnabled { get; set; }
    public bool RoundEveryEnabled { get; set; }
    public int IntegerRoundingSelectedIndex { get; set; }

    /// <summary>
    /// Each rule kind below pairs a FromValue/ToValue band with the data that applies inside it.
    /// </summary>
    public List<BackupRoundingRightRule> RightRules { get; set; } = [];
    public List<BackupRoundingLeftRule> LeftRules { get; set; } = [];
    public List<BackupRoundingIncrementRule> IncrementRules { get; set; } = [];
    public List<BackupRoundingRangeRule> RangeRules { get; set; } = [];
    public List<BackupRoundingRollbackRule> RollbackRules { get; set; } = [];
    public List<BackupRoundingIgnoreWholeDollarRule> IgnoreWholeDollarRules { get; set; } = [];
    public List<BackupRoundingPoint> RoundingPoints { get; set; } = [];
}

/// <summary>
/// AllowedValues holds decimal amounts, while the left rule's AllowedEndings holds integers.
/// </summary>
public class BackupRoundingRightRule
{
    public decimal FromValue { get; set; }
    public decimal ToValue { get; set; }
    public List<decimal> AllowedValues { get; set; } = [];
}

public class BackupRoundingLeftRule
{
    public decimal FromValue { get; set; }
    public decimal ToValue { get; set; }
    public List<int> AllowedEndings { get; set; } = [];
}

public class BackupRoundingIncrementRule
{
    public decimal FromValue { get; set; }
    public decimal ToValue { get; set; }
    public decimal Increment { get; set; }
}

/// <summary>
/// Unlike the other rules, this band is keyed by cost and maps straight to a single TargetRetail.
/// </summary>
public class BackupRoundingRangeRule
{
    public decimal FromCost { get; set; }
    public decimal ToCost { get; set; }
    public decimal TargetRetail { get; set; }
}

public class BackupRoundingRollbackRule
{
    public decimal FromValue { get; set; }
    public decimal ToValue { get; set; }
    public decimal RollbackValue { get; set; }
}

public class BackupRoundingIgnoreWholeDollarRule
{
    public decimal FromValue { get; set; }
    public decimal ToValue { get; set; }
}

public class BackupRoundingPoint
{
    public decimal FromValue { get; set; }
    public decimal ToValue { get; set; }
    public decimal SetToValue { get; set; }
}

/// <summary>
/// CreateDate takes the local clock time when the object is constructed. BackupStoreGroupDetails is
/// nullable, unlike the list properties on the rounding model.
/// </summary>
public class BackupStoreGroupModel
{
    public int ID { get; set; }
    public string GroupName { get; set; } = null!;
    public DateTime CreateDate { get; set; } = DateTime.Now;
    public DateTime? LastUpdate { get; set; }
    public bool FromMMDataExtractorService { get; set; }
    public bool Active { get; set; }
    public List<StoreGroupDetail>? BackupStoreGroupDetails { get; set; }
}

/// <summary>
/// Shares its shape with BackupColumnView; both reuse BackupGlobalFileConfigModel for their
/// entries.
/// </summary>
public class BackupSelectionBoxView
{
    public string ViewName { get; set; } = string.Empty;
    public List<BackupGlobalFileConfigModel> Entries { get; set; } = [];
}

public class BackupColumnView
{
    public string ViewName { get; set; } = string.Empty;
    public List<BackupGlobalFileConfigModel> Entries { get; set; } = [];
}

public class BackupCustomFieldName
{
    public string FieldName { get; set; } = string.Empty;
    public string DisplayText { get; set; } = string.Empty;
    public string DisplayTextShort { get; set; } = string.Empty;
    public int MainTableFieldType { get; set; }
}

public class BackupCustomSortOrder
{
    /// <summary>
    /// The sort order itself is kept as an opaque JSON string, keyed by the preset slot index.
    /// </summary>
    public int PresetIndex { get; set; }
    public string JsonValue { get; set; } = string.Empty;
}

/// <summary>
/// Both store numbers are strings, so formatting such as leading zeros survives a backup and
/// restore.
/// </summary>
public class BackupStoreMatchUp
{
    public string VendorStoreNumber { get; set; } = string.Empty;
    public string PosStoreNumber { get; set; } = string.Empty;
}
