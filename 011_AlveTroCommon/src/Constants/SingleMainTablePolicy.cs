using AlveTro.Common.Enums;

namespace AlveTro.Common.Constants;

/// <summary>
/// Single-main-table POS policy.
///
/// Model:
/// - One physical table per POS brand (<c>Mi9_mainTable</c>, <c>Epicor_mainTable</c>, etc.).
/// - Each row is either a store-grain row (<c>StoreNumber</c> = store) or a group-grain row
///   (<c>StoreNumber</c> = <c>StoreGroup</c> = store-group name).
/// - <c>Filters["__Grain"]</c> = <c>group</c> | <c>store</c> selects group-grain or store-grain rows.
/// - Ignored-store lists become <c>-StoreNumber</c> / <c>-StoreGroup</c> exclusion filters when no
///   inclusion list is present.
/// </summary>
public static class SingleMainTablePolicy
{
    /// <summary>
    /// Matches the name SingleMainTableName produces for the Mi9 POS type; keep the two in step.
    /// </summary>
    public const string Mi9SingleMainTableName = "Mi9_mainTable";

    /// <summary>Token meaning all stores.</summary>
    public const string AllStoresToken = "ALL";

    /// <summary>Filter key: POS grain only — pick store rows vs group rows in a single main table.</summary>
    public const string GrainKey = "__Grain";

    /// <summary>Grain value selecting group-grain rows.</summary>
    public const string GroupGrain = "group";

    /// <summary>Grain value selecting store-grain rows.</summary>
    public const string StoreGrain = "store";

    /// <summary>Filter key excluding store numbers.</summary>
    public const string ExcludeStoreNumberKey = "-StoreNumber";

    /// <summary>SQL LIKE pattern matching store-group main table names.</summary>
    public const string StoreGroupMainTableLikePattern = "StoreGroup[_]%[_]mainTable";

    /// <summary>
    /// True when the POS type participates in small single-main-table import.
    /// </summary>
    public static bool IsSupported(PointOfSaleSystemTypeEnum posType) => SupportedPosTypes.Contains(posType);

    /// <summary>
    /// Overload that ignores <c>useMySqlCompass</c>.
    /// </summary>
    public static bool IsSupported(PointOfSaleSystemTypeEnum posType, bool useMySqlCompass) =>
        IsSupported(posType);

    /// <summary>
    /// Stable table name for this POS type's single main table.
    /// </summary>
    public static string SingleMainTableName(PointOfSaleSystemTypeEnum posType) => $"{posType}_mainTable";

    /// <summary>Whether <paramref name="tableName"/> is any POS single main table.</summary>
    public static bool IsSingleMainTable(string tableName)
    {
        // Lookup is case-insensitive because the set is built with OrdinalIgnoreCase; blank names
        // are rejected before the lookup.
        return !string.IsNullOrWhiteSpace(tableName) && AllSingleMainTableNames.Contains(tableName);
    }

    /// <summary>
    /// Index name for the composite unique key, derived from the table name.
    /// </summary>
    public static string UniqueKeyIndexName(string table) => "RSIX_" + table + "_StoreNumber_StoreGroup_SKU_AltSku";

    /// <summary>True when this row represents the group-level rollup (StoreNumber equals StoreGroup).</summary>
    public static bool IsGroupRow(string storeNumber, string storeGroup)
    {
        // A row counts as a group rollup only when StoreGroup is set; a null StoreNumber is
        // treated as no match, and comparison ignores case and surrounding spaces, so " west" and
        // "WEST" match.
        return !string.IsNullOrWhiteSpace(storeGroup) &&
            string.Equals(storeNumber?.Trim(), storeGroup.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when <paramref name="key"/> is the grain filter key.
    /// </summary>
    public static bool IsGrainKey(string key) =>
        string.Equals(key, GrainKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when a group name equals some store key (trimmed, case-insensitive), so a StoreNumber
    /// equal to that value could be read as a store row or a group row.
    /// </summary>
    public static bool IsAmbiguousGroupName(string groupName, IEnumerable<string> storeKeys) =>
        !string.IsNullOrWhiteSpace(groupName) &&
        storeKeys.Any(k => !string.IsNullOrWhiteSpace(k) &&
            string.Equals(k.Trim(), groupName.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Single-table filter normalization.
    /// Store view = <c>__Grain=store</c>; group view = <c>__Grain=group</c>.
    /// Store and group filters are translated to the selected grain and ignored stores are applied.
    /// </summary>
    public static void ApplySingleTableGrainKeys(
        IDictionary<string, List<string>> filters,
        bool useStoreGrouping,
        Func<List<string>, List<string>> storesToGroups,
        Func<List<string>, List<string>> groupsToStores,
        IEnumerable<string>? ignoredStores = null)
    {
        // Blank ignored entries are dropped so they never become exclusion values.
        var ignored = (ignoredStores ?? []).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

        // Group view translates store filters to groups and drops any store exclusions, since
        // group rows carry a group name in StoreNumber.
        if (useStoreGrouping)
        {
            if (filters.TryGetValue("StoreNumber", out var stores))
            {
                // If translation yields no groups the filter becomes a single empty string, so it
                // matches nothing instead of being removed and matching everything.
                filters["StoreGroup"] = NothingWhenEmpty(storesToGroups(stores));
                filters.Remove("StoreNumber");
            }

            // Store-number exclusions would compare store numbers against group names on group
            // rows, so they are removed in group view.
            filters.Remove(ExcludeStoreNumberKey);
            filters[GrainKey] = [GroupGrain];
            ApplyIgnoreList(filters, "StoreGroup", ignored);
        }
        else
        {
            // Store view translates group filters into their member stores, again matching nothing
            // when no stores result.
            if (filters.TryGetValue("StoreGroup", out var groups))
            {
                filters.Remove("StoreGroup");
                filters["StoreNumber"] = NothingWhenEmpty(groupsToStores(groups));
            }

            filters[GrainKey] = [StoreGrain];
            ApplyIgnoreList(filters, "StoreNumber", ignored);
        }
    }

    private static void ApplyIgnoreList(
        IDictionary<string, List<string>> filters,
        string key,
        List<string> ignored)
    {
        // Nothing to apply; the filters keep their current form, with no empty exclusion key
        // added.
        if (ignored.Count == 0) return;

        // With an inclusion list present, ignored names are filtered out of it; if all are removed
        // the list matches nothing rather than everything.
        if (filters.TryGetValue(key, out var values))
        {
            filters[key] = NothingWhenEmpty(
                values.Where(s => !ignored.Contains(s, StringComparer.OrdinalIgnoreCase)).ToList());
        }
        else
        {
            // Without an inclusion list, ignored names go to the "-" prefixed exclusion key, e.g.
            // "-StoreGroup".
            var excludeKey = "-" + key;
            if (!filters.TryGetValue(excludeKey, out var excluded))
            {
                excluded = [];
                filters[excludeKey] = excluded;
            }

            // Adds only names not already excluded (case-insensitive), so repeated calls do not
            // duplicate entries.
            foreach (var name in ignored.Where(n => !excluded.Contains(n, StringComparer.OrdinalIgnoreCase)))
                excluded.Add(name);
        }
    }

    /// <summary>
    /// A list holding one empty string stands for "no rows match"; an empty list is never returned.
    /// </summary>
    private static List<string> NothingWhenEmpty(List<string> translated) =>
        translated.Count > 0 ? translated : [string.Empty];

    /// <summary>
    /// True for the grain key and the (excluded) StoreNumber / StoreGroup keys.
    /// </summary>
    public static bool IsStoreRoutingKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        if (IsGrainKey(key)) return true;
        // A leading '-' marks an exclusion key; it is stripped so "-StoreNumber" is treated like
        // "StoreNumber".
        var bareKey = key.StartsWith('-') ? key[1..] : key;
        return bareKey.Equals("StoreNumber", StringComparison.OrdinalIgnoreCase)
            || bareKey.Equals("StoreGroup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null filter set counts as routing-only; the ALL token is accepted alongside routing keys.
    /// </summary>
    public static bool HasOnlyStoreRoutingKeys(IDictionary<string, List<string>>? filters)
    {
        if (filters is null) return true;
        return filters.Keys.All(k => k.Equals(AllStoresToken, StringComparison.OrdinalIgnoreCase) || IsStoreRoutingKey(k));
    }

    /// <summary>
    /// Returns a new dictionary, but the value lists are the same instances as in the input, not
    /// copies.
    /// </summary>
    public static Dictionary<string, List<string>> RoutingKeysOnly(IDictionary<string, List<string>>? filters)
    {
        var result = new Dictionary<string, List<string>>();
        if (filters is null) return result;

        foreach (var (key, value) in filters)
        {
            if (IsStoreRoutingKey(key)) result[key] = value;
        }

        return result;
    }

    /// <summary>SQL expression identifying one row for composite dedupe.</summary>
    public static string RowKeySql(string prefix = "") =>
        $"ISNULL({prefix}[StoreNumber], '') + '|' + ISNULL({prefix}[StoreGroup], '') + '|' + " +
        $"ISNULL({prefix}[SKU], '') + '|' + ISNULL({prefix}[AltSku], '')";

    /// <summary>
    /// Scope predicate: group rows when store grouping is on, otherwise (the default) store rows.
    /// </summary>
    public static string GrainScopeSql(bool useStoreGrouping = false, string prefix = "") =>
        useStoreGrouping
            ? $"{prefix}[StoreNumber] = {prefix}[StoreGroup]"
            : $"({prefix}[StoreGroup] IS NULL OR {prefix}[StoreNumber] <> {prefix}[StoreGroup])";

    /// <summary>
    /// Scope predicate from grain value(s).
    /// Store grain surfaces the staged store-grain rows; group grain surfaces the aggregated
    /// <c>StoreGroup</c> rows.
    /// </summary>
    public static string GrainScopeSql(IReadOnlyList<string>? grainValues, string prefix = "")
    {
        // Only the first grain value is read; a null or empty list, or any value other than
        // "group", selects store rows.
        var wantsGroup = grainValues is { Count: > 0 } &&
            string.Equals(grainValues[0], GroupGrain, StringComparison.OrdinalIgnoreCase);
        return GrainScopeSql(wantsGroup, prefix);
    }

    /// <summary>
    /// (indexName, createSql) <c>IF NOT EXISTS</c> seed set for one per-POS table.
    /// </summary>
    public static IEnumerable<(string IndexName, string CreateSql)> SeedIndexSql(string table)
    {
        // Each script checks sys.indexes by name first, so rerunning the seed set does not fail on
        // existing indexes.
        yield return (UniqueKeyIndexName(table),
            $@"IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'{UniqueKeyIndexName(table)}')
BEGIN
    CREATE UNIQUE NONCLUSTERED INDEX [{UniqueKeyIndexName(table)}]
    ON [dbo].[{table}]([StoreNumber] ASC, [StoreGroup] ASC, [SKU] ASC, [AltSku] ASC)
END");

        yield return ("RSIX_" + table + "_StoreNumber",
            $@"IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'RSIX_{table}_StoreNumber')
BEGIN
    CREATE NONCLUSTERED INDEX [RSIX_{table}_StoreNumber]
    ON [dbo].[{table}]([StoreNumber] ASC) INCLUDE ([SKU], [CurrentPrice], [FuturePrice], [Cost])
END");

        yield return ("RSIX_" + table + "_StoreGroup_SKU",
            $@"IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'RSIX_{table}_StoreGroup_SKU')
BEGIN
    CREATE NONCLUSTERED INDEX [RSIX_{table}_StoreGroup_SKU]
    ON [dbo].[{table}]([StoreGroup] ASC, [SKU] ASC) INCLUDE ([StoreNumber], [CurrentPrice], [FuturePrice], [Cost])
END");

        yield return ("RSIX_" + table + "_AltSku",
            $@"IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'RSIX_{table}_AltSku')
BEGIN
    CREATE NONCLUSTERED INDEX [RSIX_{table}_AltSku]
    ON [dbo].[{table}]([AltSku] ASC) INCLUDE ([SKU], [FuturePrice])
END");
    }

    /// <summary>
    /// The group name is inserted as given, so IsStoreGroupMainTable recognises the result by its
    /// prefix and suffix.
    /// </summary>
    public static string StoreGroupMainTableName(string groupName) => $"StoreGroup_{groupName}_mainTable";

    public static bool IsStoreGroupMainTable(string tableName) =>
        !string.IsNullOrWhiteSpace(tableName) &&
        tableName.StartsWith("StoreGroup_", StringComparison.OrdinalIgnoreCase) &&
        tableName.EndsWith("_mainTable", StringComparison.OrdinalIgnoreCase);

    /// <summary>POS types that can participate in small single-main-table import.</summary>
    public static readonly IReadOnlySet<PointOfSaleSystemTypeEnum> SupportedPosTypes =
        new HashSet<PointOfSaleSystemTypeEnum>
        {
            PointOfSaleSystemTypeEnum.Mi9,
            PointOfSaleSystemTypeEnum.Epicor
        };

    /// <summary>
    /// Built from every POS type except Unknown and None, not just SupportedPosTypes, so
    /// IsSingleMainTable also recognises tables of unsupported types.
    /// </summary>
    private static readonly HashSet<string> AllSingleMainTableNames =
        Enum.GetValues<PointOfSaleSystemTypeEnum>()
            .Where(x => x != PointOfSaleSystemTypeEnum.Unknown && x != PointOfSaleSystemTypeEnum.None)
            .Select(SingleMainTableName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
