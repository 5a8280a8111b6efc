using AlveTro.Common.Constants;

namespace AlveTro.Services;

/// <summary>
/// Result of choosing which rows feed the main-table dropdown.
/// </summary>
public readonly record struct MainTableSelection(
    List<string> Tables,
    MainTableSource Source);

/// <summary>
/// Per-store-group table selection for multi-table databases.
/// </summary>
public readonly record struct PerStoreTableSelection(List<string> Tables, List<string> Missing);

/// <summary>
/// Chooses which tables feed the main-table dropdown.
/// </summary>
public static class MainTableSelectionPolicy
{
    /// <summary>
    /// Fallback table name returned when a database has no main tables at all.
    /// </summary>
    public const string GlobalMainTableName = "mainTable";

    /// <summary>The two routing keys that can pick a store's main table.</summary>
    public static readonly string[] StoreRoutingKeys = { "StoreNumber", "StoreGroup" };

    /// <summary>
    /// The LIKE pattern matches names that start with "StoreGroup" and end with "mainTable", with
    /// anything in between.
    /// </summary>
    public const string GroupTablesSql =
        "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME Like 'StoreGroup%mainTable'";

    /// <summary>
    /// Matches every table whose name ends in "mainTable", which includes the global table itself.
    /// Choose strips that one back out.
    /// </summary>
    public const string AllMainTablesSql =
        "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME Like '%mainTable'";

    /// <summary>
    /// True when this POS+vendor combination shows <b>only</b> StoreGroup tables for the given primary store.
    /// </summary>
    public static bool ForcesGroupTablesOnly(
        AlveTro.Common.Enums.VendorTypeEnum primaryVendorType,
        AlveTro.Common.Enums.PointOfSaleSystemTypeEnum pointOfSaleSystemType,
        string? primaryStoreNumber)
    {
        // All three conditions must hold. Any other vendor, POS system or store number shows the
        // ordinary table list.
        if (primaryVendorType != AlveTro.Common.Enums.VendorTypeEnum.AlveTro)
        {
            return false;
        }

        if (pointOfSaleSystemType != AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.DIBSYS)
        {
            return false;
        }

        // A null store number becomes an empty string, so the comparison returns false instead of
        // throwing.
        return (primaryStoreNumber ?? string.Empty).Equals("297");
    }

    /// <summary>
    /// Store number grouping is on, single main table is off and this POS groups tables by store group -
    /// the StoreGroup tables have to be queried.
    /// </summary>
    public static bool NeedsGroupTablesQuery(bool useSingleMainTable, bool useStoreGrouping, bool groupTablesOnly)
        => !useSingleMainTable && useStoreGrouping && groupTablesOnly;

    /// <summary>
    /// Grouping variant still needs the all-tables query unless its own query already succeeded with
    /// tables.
    /// </summary>
    public static bool NeedsAllMainTablesQuery(
        bool useSingleMainTable, bool useStoreGrouping, bool groupTablesOnly, int groupTableCount)
        => !useSingleMainTable
            && (!NeedsGroupTablesQuery(useSingleMainTable, useStoreGrouping, groupTablesOnly) || groupTableCount == 0);

    /// <summary>
    /// Grouping is on and the StoreGroup query produced no tables - nothing routable is left.
    /// </summary>
    public static bool GroupingIsUnusable(bool useStoreGrouping, int groupTableCount)
        => useStoreGrouping && groupTableCount == 0;

    /// <summary>
    /// True when a routing list is null or has no entries. Call sites pair this with
    /// <see cref="RemoveEmptyRoutingKeys"/>.
    /// </summary>
    public static bool RoutingListIsEmpty(List<string>? values) => values == null || values.Count == 0;

    /// <summary>
    /// Removes every empty store-routing key so lookups use the global rows. Returns the keys that were
    /// removed.
    /// </summary>
    public static List<string> RemoveEmptyRoutingKeys(IDictionary<string, List<string>>? filters)
    {
        // Returns an empty list, not null, when nothing was removed or the dictionary is null.
        List<string> disabled = new List<string>();
        if (filters == null)
            return disabled;

        foreach (string key in StoreRoutingKeys)
        {
            // A key whose list is missing or empty is removed. Keeping it would filter lookups
            // down to nothing instead of falling back to the global rows.
            if (filters.TryGetValue(key, out List<string>? values) && RoutingListIsEmpty(values))
            {
                filters.Remove(key);
                disabled.Add(key);
            }
        }

        return disabled;
    }

    /// <summary>Picks the tables that feed the main-table dropdown.</summary>
    public static MainTableSelection Choose(
        bool useSingleMainTable,
        string singleMainTableName,
        bool useStoreGrouping,
        bool groupTablesOnly,
        IEnumerable<string> groupTableNames,
        IEnumerable<string> allMainTableNames)
    {
        // Single-table mode ignores both query results and returns the configured name even if
        // that table does not exist.
        if (useSingleMainTable)
        {
            return new MainTableSelection(new() { singleMainTableName }, MainTableSource.SingleTable);
        }

        List<string> groupTables = Clean(groupTableNames);
        List<string> allTables = Clean(allMainTableNames);

        // If it belongs to a group, only show the group tables.
        if (useStoreGrouping && groupTablesOnly && groupTables.Count > 0)
        {
            // Group tables win only when at least one came back. With none, the code drops through
            // to the all-tables list.
            return new MainTableSelection(Sort(groupTables), MainTableSource.StoreGroupTables);
        }

        // Otherwise, use the tables that actually exist, minus the single global main table.
        allTables.RemoveAll(SingleMainTablePolicy.IsSingleMainTable);
        if (allTables.Count > 0)
        {
            // The source is tagged as a fallback so callers can tell the group-only rule could not
            // be honoured.
            MainTableSource source = useStoreGrouping && groupTablesOnly
                ? MainTableSource.GroupingFallback
                : MainTableSource.AllMainTables;
            return new MainTableSelection(Sort(allTables), source);
        }

        // An empty or fully filtered list still yields one entry, so the dropdown is never empty.
        return new MainTableSelection(new() { GlobalMainTableName }, MainTableSource.EmptyDatabase);
    }

    /// <summary>
    /// Creates one candidate table per store-group key, separating those that exist from those that don't.
    /// </summary>
    public static PerStoreTableSelection PerStoreTables(
        IEnumerable<string> storeKeys, string posName, IEnumerable<string> availableTables)
    {
        HashSet<string> available = new(Clean(availableTables), StringComparer.OrdinalIgnoreCase);
        List<string> found = new();
        List<string> missing = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // Blank keys are skipped. Duplicate keys are collapsed case-insensitively after building
        // the table name, so "a" and "A" give one candidate.
        foreach (string? raw in storeKeys ?? Array.Empty<string>())
        {
            string key = (raw ?? string.Empty).Trim();
            if (key.Length == 0) continue;
            // For example, posName "DRAVEZA" and key "12" give "DRAVEZA_12_mainTable".
            string table = posName + "_" + key + "_mainTable";
            if (!seen.Add(table)) continue;
            (available.Contains(table) ? found : missing).Add(table);
        }

        return new PerStoreTableSelection(Sort(found), Sort(missing));
    }

    /// <summary>
    /// Drops blank names and any name containing '*'. Null input is treated as empty.
    /// </summary>
    private static List<string> Clean(IEnumerable<string> names)
        => (names ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x) && !x.Contains('*'))
            .ToList();

    /// <summary>
    /// Natural ordering, so names with numbers in them sort by numeric value rather than character
    /// by character.
    /// </summary>
    private static List<string> Sort(List<string> names)
        => names.OrderBy(x => x, new Helper.AlphanumComparator()).ToList();
}
