/*
 * Sorts database table names into three groups: a fixed list that may be dropped, tables the
 * application owns, and everything else. Ownership is decided by exact names, suffixes, prefixes,
 * and prefixes made from the point-of-sale enum names, less "Unknown" and "None". Names are
 * trimmed and compared without regard to case. OrderForDrop sorts a set of tables by their
 * position in the drop list.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Services;

/// <summary>
/// Owns the database cleanup drop list.
/// </summary>
public static class DatabaseTableCleanupPolicy
{
    /// <summary>
    /// Position in this array sets the drop order used by OrderForDrop, so each "_tracking" table
    /// listed here comes before its base table, as "Sybefen_ZonePrice_tracking" (index 2) does
    /// before "Sybefen_ZonePrice" (index 3).
    /// </summary>
    private static readonly string[] RemovableTables =
    {
        "MMVendorData_tracking",
        "VendorGTIN_tracking",
        "Sybefen_ZonePrice_tracking",
        "Sybefen_ZonePrice",
        "Sybefen_Current_tracking",
        "Sybefen_Levels",
        "DRAVEZA_Costs",
        "scope_info",
        "scope_config",
        "schema_info"
    };

    public static IReadOnlyList<string> RemovableTableNames => RemovableTables;

    /// <summary>
    /// POS-source prefixes, derived from the POS enum without its non-source members,
    /// plus further known POS prefixes.
    /// </summary>
    public static readonly IReadOnlyCollection<string> PointOfSalePrefixes =
        Enum.GetNames<PointOfSaleSystemTypeEnum>()
            .Except(new[] { "Unknown", "None" }, StringComparer.Ordinal)
            .Concat(new[] { "Paladinx", "SyreLin_2", "Biztrack", "Compass", "StoreGroup" })
            .ToArray();
    /// <summary>
    /// Matched with EndsWith, so "PointOfSaleDataImport", which has no leading underscore, also
    /// matches any name that merely ends in those letters.
    /// </summary>
    private static readonly string[] OwnedSuffixes =
    {
        "_mainTable",
        "_current",
        "_Store",
        "_bcp",
        "_mergeresults",
        "PointOfSaleDataImport"
    };

    /// <summary>
    /// These are raw string starts rather than whole words. "Store" matches any name beginning
    /// "Store…", and "PricingStrateg" matches every name that begins with that stem.
    /// </summary>
    private static readonly string[] OwnedPrefixes =
    {
        "Sybefen",
        "DRAVEZA",
        "Rounding",
        "Report",
        "PricingStrateg",
        "StrategyResultSnapshot",
        "RMCompetitor",
        "CustomGroup",
        "BackgroundJob",
        "MMVendorData",
        "VendorGTIN",
        "Store",
        "Sync",
        "SelectionList",
        "Marginalys",
        "PriceTable",
        "__EFMigrations"
    };

    /// <summary>
    /// This set is tested only for whole-name equality, after trimming, ignoring case.
    /// </summary>
    private static readonly HashSet<string> OwnedExactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "About",
        "ApplicationSettings",
        "AuditFuturePriceSteps",
        "CatalogAddStaging",
        "CompetitorPriceStaging",
        "CostBreakDetails",
        "CostBreaks",
        "DataExtractorStoreInfo",
        "FileHelperMappingVersions",
        "GlobalFileConfig",
        "GlobalFileConfigBackup",
        "ImportProcessing",
        "LastStepTouch",
        "LocalVersionHistory",
        "mainTable",
        "ManagedIndexes",
        "ManualCatalogItems",
        "Marginalysis",
        "MergeResults",
        "MinimumMargins",
        "MySqlStoreManagerInfo",
        "MySqlStoreProcessingLog",
        "PendingPipelineWork",
        "POSTables",
        "PSRule",
        "Rscs",
        "RWExceptions",
        "SchemaVersions",
        "SkuExceptions",
        "SnapshotMargins",
        "SqlTimeouts",
        "SQLScripts",
        "StoresToProcess",
        "TextResources",
        "Vendors",
        "Syrelin_RED",
        "__EFMigrationsHistory",
        "TVCatalogRecords",
        "TVPriceLevels",
        "TVDravezaSkuXref",
        "TVPricingRules",
        "ObriToLevels"
    };

    public static bool IsRemovableTable(string? tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName))
            return false;

        // Lookup is linear and ignores case, so " SCOPE_INFO " returns true.
        return RemovableTables.Contains(tableName.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsAppOwnedTable(string? tableName)
    {
        if (string.IsNullOrWhiteSpace(tableName))
            return false;

        // Every removable table therefore also counts as app-owned.
        if (IsRemovableTable(tableName))
            return true;

        var name = tableName.Trim();
        // Matching is case-insensitive and runs on the trimmed name, so " sybefen_levels " counts as
        // owned via the "Sybefen" prefix.
        return OwnedExactNames.Contains(name)
            || OwnedSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            || OwnedPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            || PointOfSalePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The removable check runs first, so a listed table such as "Sybefen_Levels" reports Removable
    /// even though it also matches an owned prefix. Null or blank names fail both checks and come
    /// out Unrecognized.
    /// </summary>
    public static TableDisposition Classify(string? tableName)
    {
        if (IsRemovableTable(tableName))
            return TableDisposition.Removable;
        if (!IsAppOwnedTable(tableName))
            return TableDisposition.Unrecognized;
        return TableDisposition.AppOwned;
    }

    /// <summary>
    /// OrderBy is a stable sort, so known tables come first in drop-list order and all other names
    /// follow in their input order. Duplicates are kept. For example, ["Foo", "schema_info",
    /// "Sybefen_Levels"] becomes ["Sybefen_Levels" (5), "schema_info" (9), "Foo"].
    /// </summary>
    public static List<string> OrderForDrop(IEnumerable<string> tables)
    {
        if (tables == null) return new List<string>();

        return tables
            .OrderBy(table =>
            {
                // A null element gets an empty key, so it sorts last but stays in the output as
                // null.
                var trimmed = table?.Trim() ?? "";
                var idx = Array.FindIndex(RemovableTables,
                    known => string.Equals(known, trimmed, StringComparison.OrdinalIgnoreCase));
                // Unlisted names all get int.MaxValue, so they tie and sit after every listed
                // table.
                return idx >= 0 ? idx : int.MaxValue;
            })
            .ToList();
    }
}
