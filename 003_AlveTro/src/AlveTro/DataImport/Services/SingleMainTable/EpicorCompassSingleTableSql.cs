/*
 * Builds T-SQL text that loads Compass_IN item rows into one main table and then adjusts those
 * rows. The data can go in at store grain, one row per item per eligible StoreManagerInfo store,
 * or at group grain, one row per StoreGroups name. At store grain the rows are matched by
 * ASCII(in_store) = PosStoreCharOrdinal, and the derived StoreKey becomes StoreNumber. After the
 * insert builders come statements that dedupe, delete flagged items, override costs, default and
 * backfill UserE fields, restore CreateDate, convert direct SKUs and reset zone flags. Most of
 * these narrow their WHERE with SingleMainTablePolicy.GrainScopeSql plus BatchScope, which adds an
 * optional IN list of store or group keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlveTro.Common.Constants;
using static AlveTro.Common.Helper.StoreManagerSql;

namespace AlveTro.DataImport.Services.SingleMainTable
{
    // SQL builders & table helpers for the single-table Epicor/Compass import.
    public static class EpicorCompassSingleTableSql
    {
        /// <summary>
        /// Strips one trailing 'D' from in_item_number and leaves other values unchanged, so
        /// '12345D' becomes '12345'. Pass the same skuExpr to InsertStoreRows and to the CreateDate
        /// restores, because the restores join d.Sku = m.SKU and a different expression would match
        /// nothing.
        /// </summary>
        public const string SybefenDirectSkuExpr = "CASE WHEN c.[in_item_number] LIKE '%D' THEN LEFT(c.[in_item_number], LEN(c.[in_item_number]) - 1) ELSE c.[in_item_number] END";
        /// <summary>
        /// Takes the raw item number as the SKU, so a 'D'-suffixed item keeps its suffix in SKU.
        /// </summary>
        public const string PlainSkuExpr = "c.[in_item_number]";

        /// <summary>
        /// Counts Compass_IN rows by the character code of the first character of in_store, so
        /// store 'A' is reported as Ordinal 65. This is the same ordinal the store joins compare
        /// against PosStoreCharOrdinal.
        /// </summary>
        public const string CompassRowCountsSql =
            "SELECT ASCII([in_store]) AS Ordinal, COUNT(*) AS [Rows] FROM [Compass_IN] GROUP BY ASCII([in_store])";

        /// <summary>
        /// ISNULL turns NULL into '', so both NULL and empty group names are left out.
        /// </summary>
        public const string StoreGroupNamesSql =
            "SELECT ID, GroupName FROM StoreGroups WHERE ISNULL(GroupName, '') <> ''";

        // Stores eligible for a main-table store row: PosStoreCharOrdinal + the derived store key.
        public static string EligibleStoresSql =>
            "SELECT StoreManagerInfoId, PosStoreCharOrdinal, VendorStoreNumber, " + KeyExpr(true) + " AS StoreKey, StoreGroupID\n" +
            "FROM StoreManagerInfo\n" +
            "WHERE DeleteDate IS NULL AND Excluded = 0 AND IsNotFound = 0 AND " + EligiblePredicate(true) + "\n" +
            "ORDER BY StoreManagerInfoId";

        /// <summary>
        /// Expects Compass_IN to be aliased c in the enclosing query. Each Compass row is emitted
        /// once for every eligible store whose PosStoreCharOrdinal equals its in_store code. Rows
        /// whose store has no eligible match are dropped. The joined StoreKey is what
        /// InsertStoreRows writes into StoreNumber.
        /// </summary>
        static string EligibleStoresJoin(string alias) => $@"INNER JOIN (
    SELECT PosStoreCharOrdinal, {KeyExpr(true)} AS StoreKey, StoreGroupID
    FROM StoreManagerInfo
    WHERE DeleteDate IS NULL AND Excluded = 0 AND IsNotFound = 0 AND {EligiblePredicate(true)}
) {alias} ON ASCII(c.[in_store]) = {alias}.PosStoreCharOrdinal";

        // Epicor columns written on every main-table row.
        public static readonly IReadOnlyList<string> StoreRowColumns = new[]
        {
            "SKU", "StoreNumber", "Description", "Dept", "Class", "CurrentPrice", "PrimeVendor", "Vendor", "Dept2", "AVendor", "Description2",
            "ProductGroup", "MfgNumber", "CreateDate", "User1", "User2", "User3", "User4", "Location", "sVelocity", "Discontinued",
            "Comp1", "Comp2", "Comp3", "Comp4", "Comp5", "StoreCost", "Cost", "ReplacementCost", "LastPriceChange",
            "OnHand", "History0", "History1", "History2", "History3", "History4", "History5", "History6", "History7",
            "History8", "History9", "History10", "History11", "History12", "LastUpdate", "FuturePrice", "ItemWeight", "WeightUnit",
            "AverageCost", "AverageCostInventoryValue", "AltSku", "UserE1", "UserE2", "UserE3", "ProductCode", "PL", "ListPrice", "MfgCost"
        };

        // Store-grain load: one row per Compass item per eligible store (scoped by store ordinal). UserE4 is backfilled later.
        public static string InsertStoreRows(string table, string skuExpr, IEnumerable<int>? ordinals = null) => $@"INSERT INTO [{table}] ({string.Join(", ", StoreRowColumns.Select(c => "[" + c + "]"))})
SELECT
    {skuExpr},
    sm.StoreKey,
    c.[in_item_description],
    c.[in_department],
    c.[in_class],
    ISNULL(c.[in_retail_price], 0),
    c.[in_primary_vendor],
    c.[in_manufacturer],
    c.[in_prime_department],
    c.[in_secondary_vendor],
    c.[in_item_short_desc],
    c.[in_fineline],
    c.[in_mfg_part_number],
    c.[in_record_added_date],
    c.[in_code_u1],
    c.[in_code_u2],
    c.[in_code_u3],
    c.[in_code_u4],
    c.[in_location_codes],
    ISNULL(c.[in_popularity_code], 'X'),
    CASE WHEN (c.[in_discontinued] IS NOT NULL AND c.[in_discontinued] = 'Y') THEN 1 ELSE 0 END,
    c.[in_price_1],
    c.[in_price_2],
    c.[in_price_3],
    c.[in_price_4],
    c.[in_price_5],
    c.[in_replacement_cost],
    c.[in_replacement_cost],
    c.[in_market_cost],
    CASE WHEN ISDATE(CONVERT(varchar, c.[in_date_last_retail_change])) = 1 THEN CONVERT(date, c.[in_date_last_retail_change]) ELSE NULL END,
    ISNULL(c.[in_quantity_on_hand], 0),
    c.[in_sales_units_per_1],
    c.[in_sales_units_per_2],
    c.[in_sales_units_per_3],
    c.[in_sales_units_per_4],
    c.[in_sales_units_per_5],
    c.[in_sales_units_per_6],
    c.[in_sales_units_per_7],
    c.[in_sales_units_per_8],
    c.[in_sales_units_per_9],
    c.[in_sales_units_per_10],
    c.[in_sales_units_per_11],
    c.[in_sales_units_per_12],
    c.[in_sales_units_per_13],
    c.[in_db_update_datetime],
    0,
    c.[in_item_weight],
    c.[in_weight_unit],
    c.[in_average_cost],
    ISNULL(c.[in_average_cost], 0) * ISNULL(c.[in_quantity_on_hand], 0),
    CASE WHEN c.[in_item_number] LIKE '%D' THEN c.[in_item_number] ELSE NULL END,
    CASE WHEN c.[in_item_number] LIKE '%D' THEN 'Y' ELSE NULL END,
    ISNULL(c.[in_disc_item], 'N'),
    ISNULL(c.[in_discontinued], 'N'),
    c.[in_product_code],
    c.[in_order_indic],
    c.[in_list_price],
    c.[in_mfg_vend_cost]
FROM [Compass_IN] c
{EligibleStoresJoin("sm")}{OrdinalScope(ordinals)};";

        // Group-grain load: one row per (StoreGroup name, Compass item). Descriptive columns take a representative (MIN),
        // costs are averaged and on-hand / sales history are summed across the group's stores.
        public static string InsertGroupRows(string table, IEnumerable<string>? groupNames = null) => $@"INSERT INTO [{table}] ([StoreGroup], {string.Join(", ", StoreRowColumns.Select(c => "[" + c + "]"))})
SELECT
    sg.GroupName,
    c.[in_item_number],
    sg.GroupName,
    MIN(c.[in_item_description]),
    MIN(c.[in_department]),
    MIN(ISNULL(c.[in_class], '')),
    MIN(ISNULL(c.[in_retail_price], 0)),
    MIN(ISNULL(c.[in_primary_vendor], '')),
    MIN(c.[in_manufacturer]),
    MIN(c.[in_prime_department]),
    MIN(c.[in_secondary_vendor]),
    MIN(c.[in_item_short_desc]),
    MIN(c.[in_fineline]),
    MIN(c.[in_mfg_part_number]),
    MIN(c.[in_record_added_date]),
    MIN(c.[in_code_u1]),
    MIN(c.[in_code_u2]),
    MIN(c.[in_code_u3]),
    MIN(c.[in_code_u4]),
    MIN(c.[in_location_codes]),
    MIN(ISNULL(c.[in_popularity_code], 'X')),
    MIN(CASE WHEN (c.[in_discontinued] IS NOT NULL AND c.[in_discontinued] = 'Y') THEN 1 ELSE 0 END),
    MIN(c.[in_price_1]),
    MIN(c.[in_price_2]),
    MIN(c.[in_price_3]),
    MIN(c.[in_price_4]),
    MIN(c.[in_price_5]),
    AVG(c.[in_replacement_cost]),
    AVG(c.[in_replacement_cost]),
    AVG(c.[in_market_cost]),
    MIN(CASE WHEN ISDATE(CONVERT(varchar, c.[in_date_last_retail_change])) = 1 THEN CONVERT(date, c.[in_date_last_retail_change]) ELSE CONVERT(date, '2000-01-01') END),
    SUM(ISNULL(c.[in_quantity_on_hand], 0)),
    SUM(ISNULL(c.[in_sales_units_per_1], 0)),
    SUM(ISNULL(c.[in_sales_units_per_2], 0)),
    SUM(ISNULL(c.[in_sales_units_per_3], 0)),
    SUM(ISNULL(c.[in_sales_units_per_4], 0)),
    SUM(ISNULL(c.[in_sales_units_per_5], 0)),
    SUM(ISNULL(c.[in_sales_units_per_6], 0)),
    SUM(ISNULL(c.[in_sales_units_per_7], 0)),
    SUM(ISNULL(c.[in_sales_units_per_8], 0)),
    SUM(ISNULL(c.[in_sales_units_per_9], 0)),
    SUM(ISNULL(c.[in_sales_units_per_10], 0)),
    SUM(ISNULL(c.[in_sales_units_per_11], 0)),
    SUM(ISNULL(c.[in_sales_units_per_12], 0)),
    SUM(ISNULL(c.[in_sales_units_per_13], 0)),
    MIN(c.[in_db_update_datetime]),
    MIN(0),
    MIN(c.[in_item_weight]),
    MIN(c.[in_weight_unit]),
    MIN(c.[in_average_cost]),
    MIN(ISNULL(c.[in_average_cost], 0) * ISNULL(c.[in_quantity_on_hand], 0)),
    MIN(CASE WHEN c.[in_item_number] LIKE '%D' THEN c.[in_item_number] ELSE NULL END),
    MIN(CASE WHEN c.[in_item_number] LIKE '%D' THEN 'Y' ELSE NULL END),
    MIN(ISNULL(c.[in_disc_item], 'N')),
    MIN(ISNULL(c.[in_discontinued], 'N')),
    MIN(c.[in_product_code]),
    MIN(c.[in_order_indic]),
    MIN(c.[in_list_price]),
    MIN(c.[in_mfg_vend_cost])
FROM [Compass_IN] c
INNER JOIN (
    SELECT m.PosStoreCharOrdinal, g.GroupName
    FROM StoreManagerInfo m
    INNER JOIN StoreGroups g ON g.ID = m.StoreGroupID
    WHERE m.DeleteDate IS NULL AND m.Excluded = 0 AND m.IsNotFound = 0 AND {EligiblePredicate(true, "m")}{GroupNameScope(groupNames)}
) sg ON ASCII(c.[in_store]) = sg.PosStoreCharOrdinal
GROUP BY c.[in_item_number], sg.GroupName;";

        // Overlap dedupe at store grain: keeps one row per (StoreNumber, SKU).
        public static string RemoveDuplicateStoreRows(string table, IEnumerable<string>? storeKeys = null) => $@"WITH d AS (
    SELECT RN = ROW_NUMBER() OVER (PARTITION BY [StoreNumber], [SKU] ORDER BY [StoreNumber], [SKU])
    FROM [{table}] WHERE {SingleMainTablePolicy.GrainScopeSql(false)}{BatchScope(false, storeKeys)}
)
DELETE FROM d WHERE RN > 1;";

        // Drop items Compass flagged as deleted (no-op if Compass_dw_item is missing).
        public static string DeleteCompassDeletedItems(string table, IEnumerable<string>? storeKeys = null) => $@"IF OBJECT_ID(N'[dbo].[Compass_dw_item]', N'U') IS NOT NULL
DELETE i FROM [{table}] i
INNER JOIN [Compass_dw_item] d ON d.Store = i.StoreNumber AND d.item_number = i.SKU
WHERE {SingleMainTablePolicy.GrainScopeSql(false, "i.")}{BatchScope(false, storeKeys, "i.")};";

        // Post-load cost override: StoreCost and Cost take AverageCost. Replacement cost stays in ReplacementCost.
        public static string ApplyAverageCost(string table, IEnumerable<string>? storeKeys = null) => $@"UPDATE [{table}] SET StoreCost = ISNULL(AverageCost, 0), Cost = ISNULL(AverageCost, 0) WHERE {SingleMainTablePolicy.GrainScopeSql(false)}{BatchScope(false, storeKeys)};";

        // Post-load 'N' defaults for UserE1..UserE3.
        public static string UpdateExtendedFields(string table, IEnumerable<string>? storeKeys = null)
        {
            // A null or empty storeKeys adds no key filter, so the three updates cover every
            // store-grain row.
            var where = SingleMainTablePolicy.GrainScopeSql(false) + BatchScope(false, storeKeys);
            // Each statement touches only NULLs, so values already set by the load (UserE1 'Y' for
            // 'D' items, UserE2/UserE3 from Compass) are kept.
            return $@"UPDATE [{table}] SET [UserE1] = 'N' WHERE [UserE1] IS NULL AND {where};
UPDATE [{table}] SET [UserE2] = 'N' WHERE [UserE2] IS NULL AND {where};
UPDATE [{table}] SET [UserE3] = 'N' WHERE [UserE3] IS NULL AND {where};";
        }

        // Post-load backfill of UserE4: 'Y' when the item is in Compass_INX for the row's store, otherwise 'N'.
        public static string UpdateExtendedFieldE4(string table, IEnumerable<string>? storeKeys = null)
        {
            // This unaliased filter is used by the fallback update, which has no join.
            var where = SingleMainTablePolicy.GrainScopeSql(false) + BatchScope(false, storeKeys);
            // Same filter prefixed with "m.", because the joined update aliases the main table as
            // m and the columns would otherwise be ambiguous.
            var whereMain = SingleMainTablePolicy.GrainScopeSql(false, "m.") + BatchScope(false, storeKeys, "m.");
            // When Compass_INX does not exist the whole block is skipped, and UserE4 keeps
            // whatever the load left there. Inside, the first update covers only rows whose
            // StoreNumber still maps to an eligible store, giving 'Y' when a trimmed INX item
            // number matches the SKU for that store's ordinal. The second update then turns any
            // remaining NULLs into 'N', which covers rows the inner join skipped.
            return $@"IF OBJECT_ID(N'[dbo].[Compass_INX]', N'U') IS NOT NULL
BEGIN
    UPDATE m SET UserE4 = CASE WHEN inx.inx_item_number IS NULL THEN 'N' ELSE 'Y' END
    FROM [{table}] m
    {EligibleStoresJoinOnRow("sm")}
    LEFT OUTER JOIN [Compass_INX] inx ON TRIM(inx.inx_item_number) = m.SKU AND ASCII(inx.inx_store) = sm.PosStoreCharOrdinal
    WHERE {whereMain};
    UPDATE [{table}] SET [UserE4] = 'N' WHERE [UserE4] IS NULL AND {where};
END";
        }

        // Per-store table variant: scopes Compass_IN by the @EpicorStoreCharOrdinal parameter instead of the eligible-store join.
        public static string RestoreCompassCreateDateForStoreTable(string table, string skuExpr) =>
            $@"UPDATE m SET m.[CreateDate] = d.AddedDate
FROM [{table}] m
INNER JOIN ({CompassAddedDates(skuExpr, "ASCII(c.[in_store])", "ASCII(c.[in_store]) = @EpicorStoreCharOrdinal AND ")}) d ON d.Sku = m.[SKU]
WHERE m.[CreateDate] IS NULL OR m.[CreateDate] <> d.AddedDate;";

        // Earliest added date per (store ordinal, sku) from Compass_IN. Shared so both restores read the same source.
        static string CompassAddedDates(string skuExpr, string ordinalExpr, string extraFilter = "") => $@"SELECT {ordinalExpr} AS Ordinal, {skuExpr} AS Sku, CAST(MIN(c.[in_record_added_date]) AS date) AS AddedDate
    FROM [Compass_IN] c
    WHERE {extraFilter}c.[in_record_added_date] IS NOT NULL
    GROUP BY {ordinalExpr}, {skuExpr}";

        // Restores CreateDate from Compass_IN.in_record_added_date, matched by the row's store and SKU.
        public static string RestoreCompassCreateDate(string table, string skuExpr, IEnumerable<string>? storeKeys = null)
        {
            // Prefixed with "m." because the statement joins the main table under that alias.
            var where = SingleMainTablePolicy.GrainScopeSql(false, "m.") + BatchScope(false, storeKeys, "m.");
            // d holds the earliest added date per (ordinal, sku) across all of Compass_IN. Each
            // row reaches its ordinal through StoreNumber → eligible StoreKey →
            // PosStoreCharOrdinal. If Compass holds two rows for ordinal 65 and SKU X, the earlier
            // date wins. Rows that already carry that date are not touched, so running the
            // statement again changes nothing.
            return $@"UPDATE m SET m.[CreateDate] = d.AddedDate
FROM [{table}] m
{EligibleStoresJoinOnRow("sm")}
INNER JOIN ({CompassAddedDates(skuExpr, "ASCII(c.[in_store])")}) d ON d.Ordinal = sm.PosStoreCharOrdinal AND d.Sku = m.[SKU]
WHERE {where} AND (m.[CreateDate] IS NULL OR m.[CreateDate] <> d.AddedDate);";
        }

        // Overlay: MAP/IMAP prices from SybefenMappPricingRecords by SKU (no-op if the table lacks Sybefen_MapPriceAmt).
        public static string UpdateSybefenMapPricingStoreRows(string table, IEnumerable<string>? storeKeys = null) =>
            AlveTro.DataImport.Helpers.MeltaNex.UpdateSybefenMapPricing(table, $" AND {SingleMainTablePolicy.GrainScopeSql(false, "main.")}{BatchScope(false, storeKeys, "main.")}");

        // Zone per store key: ZoneNumberOverride, else ZoneNumberAssigned, else 99999.
        public static string StoreZonesSql =>
            "SELECT " + KeyExpr(true) + " AS Scope,\n" +
            "       CAST(ISNULL(NULLIF(ZoneNumberOverride, 0), ISNULL(NULLIF(ZoneNumberAssigned, 0), 99999)) AS varchar(10)) AS Zone\n" +
            "FROM StoreManagerInfo\n" +
            "WHERE DeleteDate IS NULL AND Excluded = 0 AND " + EligiblePredicate(true);

        // StoreGroup zone scope = StoreGroups.GroupName; zone from ZoneNumberOverride (group default 99999).
        public static string GroupZonesSql =>
            "SELECT g.GroupName AS Scope,\n" +
            "       CAST(ISNULL(MAX(NULLIF(m.ZoneNumberOverride, 0)), 99999) AS varchar(10)) AS Zone\n" +
            "FROM StoreManagerInfo m\n" +
            "INNER JOIN StoreGroups g ON g.ID = m.StoreGroupID\n" +
            "WHERE m.DeleteDate IS NULL AND m.Excluded = 0 AND " + EligiblePredicate(true, "m") + "\n" +
            "GROUP BY g.GroupName";

        // Resets HasZonePricing to 'N' on the grain's rows.
        public static string ResetHasZonePricing(string table, bool groupGrain, IEnumerable<string>? keys = null) =>
            $"UPDATE [{table}] SET HasZonePricing = 'N' WHERE (HasZonePricing <> 'N' OR HasZonePricing IS NULL) AND {SingleMainTablePolicy.GrainScopeSql(groupGrain)}{BatchScope(groupGrain, keys)}";

        /// <summary>
        /// The order of the three statements matters. First, a row already converted (AltSku
        /// '12345D') is reverted to SKU '12345D' with AltSku and UserE1 cleared. Second, any 6- or
        /// 8-character SKU ending in 'D' with a numeric 5- or 7-character prefix is shortened:
        /// '12345D' becomes SKU '12345', AltSku '12345D', UserE1 'Y'. Repeated runs therefore give
        /// the same result. Third, 'VEND' rows not flagged 'Y' get UserE1 'N'.
        /// </summary>
        public static string ConvertSybefenDirectSkus(string table, bool groupGrain, IEnumerable<string>? keys = null)
        {
            // One grain and key filter is shared by all three statements, so they always cover the
            // same set of rows.
            var where = SingleMainTablePolicy.GrainScopeSql(groupGrain) + BatchScope(groupGrain, keys);
            return $@"UPDATE [{table}] SET SKU = AltSku, AltSku = NULL, UserE1 = NULL
WHERE (AltSKU LIKE '_____D' OR AltSKU LIKE '_______D') AND (ISNUMERIC(SUBSTRING(AltSKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(AltSKU, 1, 7)) = 1) AND {where};
UPDATE [{table}] SET SKU = CASE WHEN LEN(SKU) = 6 THEN SUBSTRING(SKU,1,5) WHEN LEN(SKU) = 8 THEN SUBSTRING(SKU,1,7) END, AltSku = Sku, UserE1 = 'Y'
WHERE (SKU LIKE '_____D' OR SKU LIKE '_______D') AND (ISNUMERIC(SUBSTRING(SKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(SKU, 1, 7)) = 1) AND {where};
UPDATE [{table}] SET UserE1 = 'N' WHERE VendorOwned = 'VEND' AND (UserE1 IS NULL OR UserE1 <> 'Y') AND {where};";
        }

        /// <summary>
        /// Quotes each value and doubles embedded single quotes, so a'b becomes 'a''b' and values
        /// cannot break out of the literal. An empty sequence yields an empty string. A null
        /// element throws when Replace is called on it.
        /// </summary>
        public static string InList(IEnumerable<string> values) => string.Join(", ", values.Select(v => "'" + v.Replace("'", "''") + "'"));

        /// <summary>
        /// The key column differs by grain: group rows are keyed by StoreGroup, store rows by
        /// StoreNumber.
        /// </summary>
        public static string ScopeColumn(bool groupGrain) => groupGrain ? "StoreGroup" : "StoreNumber";

        /// <summary>
        /// Returns a fragment that starts with " AND ", so it can be appended directly after
        /// another predicate.
        /// </summary>
        public static string BatchScope(bool groupGrain, IEnumerable<string>? keys, string alias = "")
        {
            // Null means no batch restriction, so the statement covers the whole grain.
            if (keys is null) return string.Empty;
            // Enumerated once into a list so the count check and InList read the same values.
            var list = keys.ToList();
            // For example, keys ["12", "7"] at store grain with alias "m." give " AND
            // m.[StoreNumber] IN ('12', '7')". An empty list gives "", which means every row of
            // the grain.
            return list.Count == 0 ? string.Empty : $" AND {alias}[{ScopeColumn(groupGrain)}] IN ({InList(list)})";
        }

        /// <summary>
        /// Supplies the only WHERE clause of InsertStoreRows, which is why the fragment starts with
        /// "\nWHERE" rather than " AND ".
        /// </summary>
        static string OrdinalScope(IEnumerable<int>? ordinals)
        {
            // Null loads all eligible stores.
            if (ordinals is null) return string.Empty;
            // Materialised so the range check and both IN lists use the same values.
            var list = ordinals.ToList();
            // The extra in_store filter is added only when every ordinal is between 1 and 127, so
            // each can be written as a CHAR() literal. For example, [65, 66] adds " AND
            // c.[in_store] IN (CHAR(65), CHAR(66))".
            var inlineLiterals = list.All(o => o > 0 && o < 128)
                ? " AND c.[in_store] IN (" + string.Join(", ", list.Select(o => $"CHAR({o})")) + ")"
                : string.Empty;
            // This filter on the joined store ordinal is always emitted. The CHAR() literals from
            // above are appended after it.
            return "\nWHERE sm.PosStoreCharOrdinal IN (" + string.Join(", ", list) + ")" + inlineLiterals;
        }

        /// <summary>
        /// Refers to the StoreGroups alias g inside the InsertGroupRows subquery and follows its
        /// eligibility predicate. Null applies no group filter.
        /// </summary>
        static string GroupNameScope(IEnumerable<string>? groupNames) => groupNames is null ? string.Empty : " AND g.GroupName IN (" + InList(groupNames) + ")";

        /// <summary>
        /// With a non-empty key list only those stores or groups are deleted. An empty list adds no
        /// key filter and deletes every row of the grain.
        /// </summary>
        public static string DeleteGrainRows(string table, bool groupGrain, IEnumerable<string> keys) => $"DELETE FROM [{table}] WHERE {SingleMainTablePolicy.GrainScopeSql(groupGrain)}{BatchScope(groupGrain, keys)};";

        /// <summary>
        /// NULL keys form their own group and are reported under Key ''.
        /// </summary>
        public static string GrainKeyCountsSql(string table, bool groupGrain) => $"SELECT ISNULL([{ScopeColumn(groupGrain)}], '') AS [Key], COUNT(*) AS [Rows] FROM [{table}] WHERE {SingleMainTablePolicy.GrainScopeSql(groupGrain)} GROUP BY [{ScopeColumn(groupGrain)}]";

        public static string DeleteStoreRows(string table) => $"DELETE FROM [{table}] WHERE StoreNumber = @StoreKey AND {SingleMainTablePolicy.GrainScopeSql(false)};";

        /// <summary>
        /// Returns one scalar: the row count of the requested grain.
        /// </summary>
        public static string CountGrainRows(string table, bool groupGrain) => "SELECT COUNT(*) FROM [" + table + "] WHERE " + SingleMainTablePolicy.GrainScopeSql(groupGrain);

        /// <summary>
        /// Maps each main-table row back to its eligible store through StoreNumber = StoreKey to
        /// obtain PosStoreCharOrdinal. The main table must be aliased m. Rows whose store is no
        /// longer eligible fall out of the join and are not updated.
        /// </summary>
        static string EligibleStoresJoinOnRow(string alias) => $@"INNER JOIN (
    SELECT PosStoreCharOrdinal, {KeyExpr(true)} AS StoreKey
    FROM StoreManagerInfo
    WHERE DeleteDate IS NULL AND Excluded = 0 AND IsNotFound = 0 AND {EligiblePredicate(true)}
) {alias} ON {alias}.StoreKey = m.[StoreNumber]";
    }
}
