/*
 * Sorts table names into those covering all stores (the unscoped mainTable or any POS single main
 * table) and others, then uses that to decide whether StoreNumber and StoreGroup filters are
 * stripped and whether a store number should be normalized.
 */
namespace AlveTro.Common.Constants;

public static class StoreRoutingFilterPolicy
{
    /// <summary>Unscoped main table name.</summary>
    public const string GlobalMainTableName = "mainTable";
    public static bool IsAllStoresTable(string tableName)
    {
        return SingleMainTablePolicy.IsSingleMainTable(tableName)
            || string.Equals(tableName, GlobalMainTableName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool AnyAllStoresTable(IEnumerable<string>? tableNames)
    {
        return tableNames is not null && tableNames.Any(IsAllStoresTable);
    }

    public static bool ShouldNormalizeStoreNumber(string? tableName, string? derivedStoreOrGroupName)
    {
        // Blank names, all-stores tables and StoreGroup_..._mainTable tables are never normalized;
        // any other table also returns false when the derived name is blank or equals mainTable.
        if (string.IsNullOrWhiteSpace(tableName)
            || IsAllStoresTable(tableName)
            || SingleMainTablePolicy.IsStoreGroupMainTable(tableName))
            return false;

        return !string.IsNullOrWhiteSpace(derivedStoreOrGroupName)
            && !string.Equals(derivedStoreOrGroupName, GlobalMainTableName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool RemoveStoreRoutingFilters(
        IDictionary<string, List<string>>? filters,
        bool singleTableMode)
    {
        if (filters is null || singleTableMode)
            return false;

        filters.Remove("StoreNumber");
        filters.Remove("StoreGroup");
        return true;
    }

    public static bool RemoveStoreRoutingFilters(
        IDictionary<string, List<string>>? filters,
        IEnumerable<string>? resolvedTables)
    {
        // A null table list counts as not single-table, so any non-null filters are stripped.
        return RemoveStoreRoutingFilters(filters, AnyAllStoresTable(resolvedTables));
    }
}
