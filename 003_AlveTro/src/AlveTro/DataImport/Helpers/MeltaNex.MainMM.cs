using AlveTro.Common.Helper;

namespace AlveTro.DataImport.Helpers
{
    /// <summary>
    /// The statements the main window (MainMMViewModel) runs against the main tables: future price
    /// resets, Sybefen catalog and zone passes, DRAVEZA MSU retail, variances, descriptions, the POS
    /// and vendor data resets, and the GlobalFileConfig sections of a strategy run.
    /// Where a caller passes <c>additionalWhere</c> it is appended to the WHERE as is, so it starts
    /// with " AND " (or is empty); a <c>scopeWhere</c> is a bare condition (or empty).
    /// </summary>
    public static partial class MeltaNex
    {
        /// <summary>GlobalFileConfig section of the per-step UP|DOWN counts of the last strategy run.</summary>
        public const string Section_StrategyChanges = StrategyChangeCounts.Section;

        /// <summary>GlobalFileConfig section of the per-step SKU counts of the last strategy run.</summary>
        public const string Section_StrategyCounts = "STRATEGYCOUNTS";

        private static string Quoted(string value) => "N'" + (value ?? string.Empty).Replace("'", "''") + "'";

        private static string LikeLiteral(string value) =>
            (value ?? string.Empty).Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

        private static string StoreAndScope(string storeNumber, string scopeWhere)
        {
            var where = string.Empty;
            if (!string.IsNullOrEmpty(storeNumber))
                where += " AND StoreNumber = " + Quoted(storeNumber);
            if (!string.IsNullOrWhiteSpace(scopeWhere))
                where += " AND (" + scopeWhere + ")";
            return where;
        }

        /// <summary>
        /// Clears the planned price of a main table: FuturePrice, its margin and variances, the
        /// price-setting rule and the lock. With resetRuleHistory the rule history is cleared too.
        /// storeNumber (when not empty) and scopeWhere limit the rows.
        /// </summary>
        public static string ResetFuturePriceForStore(string mainTableName, string storeNumber, bool resetRuleHistory, string scopeWhere = "")
        {
            return $@"UPDATE [{mainTableName}]
SET FuturePrice = 0,
    FMargin = 0,
    CPFPVar = 0,
    CPFPDif = 0,
    Impact = 0,
    PSRule = NULL,
    [Lock] = NULL{(resetRuleHistory ? ",\r\n    PSRuleHistory = NULL" : string.Empty)}
WHERE 1 = 1{StoreAndScope(storeNumber, scopeWhere)};";
        }

        /// <summary>
        /// Clears the planned price of rows whose FuturePrice already equals CurrentPrice, so they do
        /// not show as changes.
        /// </summary>
        public static string ResetFuturePriceForStoreWhereEqualsCurrentPrice(string mainTableName, string storeNumber, string scopeWhere = "")
        {
            return $@"UPDATE [{mainTableName}]
SET FuturePrice = 0,
    CPFPVar = 0,
    CPFPDif = 0
WHERE ISNULL(FuturePrice, 0) <> 0 AND FuturePrice = CurrentPrice{StoreAndScope(storeNumber, scopeWhere)};";
        }

        /// <summary>
        /// Sets the DRAVEZA suggested (MSU) retail of a main table from the live DRAVEZA catalog rows
        /// of the given RSC, matched by SKU.
        /// </summary>
        public static string UpdateDIBMSURetail(string mainTableName, string additionalWhere, string rsc)
        {
            return $@"UPDATE [{mainTableName}]
SET Retail = dc.SuggestedRetail,
    DRAVEZA_SuggestedRetail = dc.SuggestedRetail
FROM [{mainTableName}]
INNER JOIN [dbo].[DRAVEZACatalogRecords] dc
    ON LTRIM(RTRIM(dc.SKUNum)) = [{mainTableName}].SKU
   AND LTRIM(RTRIM(dc.RSCNum)) = {Quoted((rsc ?? string.Empty).Trim())}
   AND dc.DeleteDate IS NULL
WHERE 1 = 1{additionalWhere};";
        }

        /// <summary>
        /// Loads the Sybefen catalog fields of a main table (alias <c>m</c>) from the live
        /// SybefenCatalogRecords, matched by SKU. With keepPosItemFields the description and vendor,
        /// which the point of sale supplies, are left as they are.
        /// </summary>
        public static string UpdateMainTableFromSybefenCatalogRecords(string mainTableName, string additionalWhere, bool keepPosItemFields)
        {
            var itemFields = keepPosItemFields
                ? string.Empty
                : @"
    Description = LEFT(cat.[Description], 85),
    VendorNumber = LEFT(cat.VendorNumber, 10),
    VendorName = LEFT(cat.VendorName, 60),";
            return $@"UPDATE m
SET{itemFields}
    DOM = TRY_CAST(cat.DOM AS float),
    RDOM = TRY_CAST(cat.RDOM AS float),
    Sybefen_Conv = LEFT(cat.Conv, 8),
    Sybefen_Nbr = LEFT(cat.Nbr, 8),
    Sybefen_Sup = LEFT(cat.Sup, 8),
    Sybefen_Ult = LEFT(cat.Ult, 8)
FROM [{mainTableName}] m
INNER JOIN [dbo].[SybefenCatalogRecords] cat
    ON cat.SKU = m.SKU
   AND cat.DeleteDate IS NULL
WHERE 1 = 1{additionalWhere};";
        }

        /// <summary>
        /// Gives every main table SKU that is in the live Sybefen catalog the pricing strategy
        /// "Sybefen - No Pricing"; the zone passes that follow set the price of the priced ones.
        /// additionalWhere qualifies its columns with the table name.
        /// </summary>
        public static string UpdateMainTableNoPricingStrategyFromSybefenCatalogRecords(string mainTableName, string additionalWhere)
        {
            return $@"UPDATE [{mainTableName}]
SET PricingStrategy = N'Sybefen - No Pricing'
WHERE EXISTS (SELECT 1 FROM [dbo].[SybefenCatalogRecords] cat WHERE cat.SKU = [{mainTableName}].SKU AND cat.DeleteDate IS NULL){additionalWhere};";
        }

        /// <summary>
        /// Clears the Sybefen prices of main table rows (alias <c>m</c>) whose SKU has no live
        /// catalog record, so stale prices do not survive into the zone passes.
        /// </summary>
        public static string ClearSybefenPricingWithoutLiveCatalog(string mainTableName, string additionalWhere)
        {
            return $@"UPDATE m
SET Retail = NULL,
    Level1 = NULL,
    Level2 = NULL,
    RetailZone = NULL,
    Level1Zone = NULL,
    Level2Zone = NULL,
    Sybefen_MSURetail = NULL,
    Sybefen_SybefenRetailNew = NULL
FROM [{mainTableName}] m
WHERE NOT EXISTS (SELECT 1 FROM [dbo].[SybefenCatalogRecords] cat WHERE cat.SKU = m.SKU AND cat.DeleteDate IS NULL){additionalWhere};";
        }

        /// <summary>
        /// Rows the zone passes left without zone pricing (HasZonePricing 'N') take the base prices
        /// as their zone prices.
        /// </summary>
        public static string UpdateSybefenNonZonePricing(string mainTableName, string additionalWhere = "")
        {
            return $@"UPDATE [{mainTableName}]
SET RetailZone = Retail,
    Level1Zone = Level1,
    Level2Zone = Level2
WHERE ISNULL(HasZonePricing, 'N') = 'N'{additionalWhere};";
        }

        /// <summary>
        /// Recalculates the variances of the current price against the future price, the base retail,
        /// levels 1 and 2 and the five competitor prices.
        /// </summary>
        public static string UpdateMainTableCurrentPriceVariances(string mainTableName, string additionalWhere = "")
        {
            var t = $"[{mainTableName}]";
            var cur = $"{t}.CurrentPrice";
            return $@"UPDATE {t}
SET CPFPVar = {RoundingSql.InlinePercentVariance(cur, $"{t}.FuturePrice")},
    CPFPDif = CONVERT(Decimal(18,4), ISNULL({t}.FuturePrice, 0)) - CONVERT(Decimal(18,4), ISNULL({cur}, 0)),
    CPSybefenRetailVar = {RoundingSql.InlinePercentVariance($"{t}.Retail", cur)},
    CPL1Var = {RoundingSql.InlineVariance(cur, $"{t}.Level1")},
    CPL2Var = {RoundingSql.InlineVariance(cur, $"{t}.Level2")},
    C1CPVar = {RoundingSql.InlinePercentVariance($"{t}.Comp1", cur)},
    C2CPVar = {RoundingSql.InlinePercentVariance($"{t}.Comp2", cur)},
    C3CPVar = {RoundingSql.InlinePercentVariance($"{t}.Comp3", cur)},
    C4CPVar = {RoundingSql.InlinePercentVariance($"{t}.Comp4", cur)},
    C5CPVar = {RoundingSql.InlinePercentVariance($"{t}.Comp5", cur)}
WHERE 1 = 1{additionalWhere};";
        }

        /// <summary>Rows with no VendorOwned value count as not vendor owned ('NON').</summary>
        public static string UpdateMainTableNullVendorOwned(string mainTableName, string additionalWhere = "")
        {
            return $"UPDATE [{mainTableName}] SET VendorOwned = 'NON' WHERE VendorOwned IS NULL{additionalWhere};";
        }

        /// <summary>Copies the main table's item descriptions onto the SKU exceptions, matched by SKU.</summary>
        public static string UpdateSkuExceptionsDescriptions(string mainTableName)
        {
            return $@"IF OBJECT_ID('[dbo].[SkuExceptions]', 'U') IS NOT NULL AND COL_LENGTH('[dbo].[SkuExceptions]', 'Description') IS NOT NULL
    EXEC(N'UPDATE se
    SET Description = LEFT(m.Description, 100)
    FROM [dbo].[SkuExceptions] se
    INNER JOIN [{mainTableName.Replace("'", "''")}] m ON m.SKU = se.SKU
    WHERE LEN(ISNULL(m.Description, N'''')) > 0;');";
        }

        /// <summary>Copies the main table's item descriptions onto the custom group SKUs, matched by SKU.</summary>
        public static string UpdateCustomGroupSkuDescriptions(string mainTableName)
        {
            return $@"IF OBJECT_ID('[dbo].[CustomGroupSkus]', 'U') IS NOT NULL AND COL_LENGTH('[dbo].[CustomGroupSkus]', 'Description') IS NOT NULL
    EXEC(N'UPDATE cg
    SET Description = LEFT(m.Description, 100)
    FROM [dbo].[CustomGroupSkus] cg
    INNER JOIN [{mainTableName.Replace("'", "''")}] m ON m.SKU = cg.SKU
    WHERE LEN(ISNULL(m.Description, N'''')) > 0;');";
        }

        /// <summary>
        /// Empties the vendor data: the synced vendor catalog tables, the sync statistics (so the next
        /// sync is a full refresh) and the main table.
        /// </summary>
        public static string ResetVendorDataSql()
        {
            string[] vendorTables =
            {
                "SybefenCatalogRecords", "SybefenPlanogramRecords", "SybefenZoneRecords", "SybefenStoreDepartmentZoneRecords",
                "SybefenTaxonomyRecords", "SybefenMappPricingRecords", "DRAVEZACatalogRecords", "DRAVEZAPriceLevelRoundingDetails",
                "DRAVEZASkuProductClassificationRecords", "DRAVEZAProductClassificationRecords", "VendorGTIN",
                "TVCatalogRecords", "TVPriceLevels", "TVDravezaSkuXref", "TVPricingRules", "SyncStatistics", "mainTable"
            };
            return string.Concat(vendorTables.Select(t =>
                $"IF OBJECT_ID('[dbo].[{t}]', 'U') IS NOT NULL TRUNCATE TABLE [dbo].[{t}];\r\n"));
        }

        /// <summary>The number of per-store main tables of a point of sale ("{posName}_{store}_mainTable").</summary>
        public static string CountPerStoreMainTablesSql(string posName)
        {
            return $@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_TYPE = 'BASE TABLE' AND TABLE_NAME LIKE N'{LikeLiteral(posName)}[_]%[_]mainTable';";
        }

        /// <summary>
        /// Empties the point of sale data: drops the per-store main tables of the point of sale and
        /// empties the POS store table and the main table.
        /// </summary>
        public static string ResetPosDataSql(string posName)
        {
            return $@"DECLARE @drop nvarchar(max) = N'';
SELECT @drop = @drop + N'DROP TABLE ' + QUOTENAME(TABLE_SCHEMA) + N'.' + QUOTENAME(TABLE_NAME) + N';'
FROM INFORMATION_SCHEMA.TABLES
WHERE TABLE_TYPE = 'BASE TABLE' AND TABLE_NAME LIKE N'{LikeLiteral(posName)}[_]%[_]mainTable';
IF LEN(@drop) > 0 EXEC (@drop);
IF OBJECT_ID('[dbo].[Store]', 'U') IS NOT NULL TRUNCATE TABLE [dbo].[Store];
IF OBJECT_ID('[dbo].[mainTable]', 'U') IS NOT NULL TRUNCATE TABLE [dbo].[mainTable];";
        }

        /// <summary>Creates the legacy rounding tables (RoundingScheme, RoundingSchemeDetail) when missing.</summary>
        public static string VerifyRoundingTables()
        {
            return @"IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'RoundingScheme' AND xtype = 'U')
 CREATE TABLE [dbo].[RoundingScheme](
    [ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SchemeName] [nvarchar](100) NOT NULL,
    [CreateDate] [datetime] NOT NULL,
    [LastUpdate] [datetime] NOT NULL,
    [Levels] [int] NOT NULL,
    [FromSum] [decimal](18, 2) NOT NULL,
    [ToSum] [decimal](18, 2) NOT NULL,
    [SetSum] [decimal](18, 2) NOT NULL,
    [UpperLimit] [decimal](18, 2) NULL);
IF NOT EXISTS (SELECT * FROM sysobjects WHERE name = 'RoundingSchemeDetail' AND xtype = 'U')
 CREATE TABLE [dbo].[RoundingSchemeDetail](
    [ID] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [RoundingScheme_ID] [int] NOT NULL,
    [LevelIndex] [int] NOT NULL,
    [FromAmount] [decimal](18, 2) NOT NULL,
    [ToAmount] [decimal](18, 2) NOT NULL,
    [SetAmount] [decimal](18, 2) NOT NULL);";
        }
    }
}
