using System.Text;

namespace AlveTro.Common.Services.ObriTo
{
    /// <summary>
    /// Query shapes for the ObriTo pricing-assessment feed, read from a POS import table.
    /// POS history columns are <c>History1..12</c>, summed into twelve months of units.
    /// </summary>
    public static class ObriToAssessmentSql
    {
        /// <summary>The 12-month unit expression, identical across CTEs.</summary>
        public const string Units =
            "(ISNULL(m.History1,0)+ISNULL(m.History2,0)+ISNULL(m.History3,0)+ISNULL(m.History4,0)"
            + "+ISNULL(m.History5,0)+ISNULL(m.History6,0)+ISNULL(m.History7,0)+ISNULL(m.History8,0)"
            + "+ISNULL(m.History9,0)+ISNULL(m.History10,0)+ISNULL(m.History11,0)+ISNULL(m.History12,0))";

        public static string BuildRowQuery(string table, string storeFallback,
            CyrevoKeying keying, bool xrefExists, bool? singleTableGroupRows,
            IReadOnlyCollection<string>? stores = null)
        {
            // The cross-reference is used only if its table exists. TvItem keying maps every SKU
            // through it; DravezaSku keying maps through it only to fill gaps.
            var dravezaKey = (keying is CyrevoKeying.TvItem or CyrevoKeying.ConvertTvtoDraveza) && xrefExists;
            var joinKey = (keying is CyrevoKeying.DravezaSku or CyrevoKeying.AsIs) && xrefExists;
            // With TvItem keying, an item with no cross-reference row gets a NULL key and so never
            // matches a ObriToLevels row.
            var skuKey = dravezaKey ? "xr.DravezaSku"
                : joinKey ? "ISNULL(xr.DravezaSku, LTRIM(RTRIM(m.SKU)))" : "LTRIM(RTRIM(m.SKU))";

            var sql = new StringBuilder();
            sql.AppendLine("SELECT");
            // Rows with a blank store number take the fallback store; doubling quotes keeps the
            // fallback inside its SQL string literal.
            sql.AppendLine($"    CASE WHEN LEN(ISNULL(m.StoreNumber,'')) = 0 THEN '{Escape(storeFallback)}' ELSE LTRIM(RTRIM(m.StoreNumber)) END AS Store,");
            sql.AppendLine("    LTRIM(RTRIM(m.SKU)) AS Sku,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.Description)),'') AS Description,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy1)),'') AS Dept,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy1Desc)),'') AS DeptDesc,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy2)),'') AS Category,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy2Desc)),'') AS CategoryDesc,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy3)),'') AS SubCategory,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy3Desc)),'') AS SubCategoryDesc,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy4)),'') AS ProductGroup,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.DRAVEZA_Taxonomy4Desc)),'') AS ProductGroupDesc,");
            // A missing strategy reads as 'X', and only the first character, upper-cased, is kept
            // as the awareness code.
            sql.AppendLine("    UPPER(LEFT(LTRIM(ISNULL(m.PricingStrategy,'X')),1)) AS Awareness,");
            sql.AppendLine("    CAST(ISNULL(m.CurrentPrice,0) AS decimal(19,4)) AS CurrentPrice,");
            sql.AppendLine("    CAST(ISNULL(m.Cost,0) AS decimal(19,4)) AS Cost,");
            sql.AppendLine($"    CAST({Units} AS decimal(19,4)) AS Units,");
            sql.AppendLine("    CAST(ISNULL(m.Retail,0) AS decimal(19,4)) AS Retail,");
            sql.AppendLine("    CAST(ISNULL(m.Level1,0) AS decimal(19,4)) AS TvL1,");
            // The aliases are fixed slot names the reader depends on: column Level2 fills TvL15
            // and Level4 fills TvL2.
            sql.AppendLine("    CAST(ISNULL(m.Level2,0) AS decimal(19,4)) AS TvL15,");
            sql.AppendLine("    CAST(ISNULL(m.Level4,0) AS decimal(19,4)) AS TvL2,");
            sql.AppendLine("    CAST(CASE WHEN m.VendorOwned = 'VEND' THEN 1 ELSE 0 END AS bit) AS IsVendor,");
            sql.AppendLine("    CAST(CASE WHEN tv.HasRow = 1 THEN 1 ELSE 0 END AS bit) AS HasTvRow,");
            sql.AppendLine("    tv.TVMatched AS TvMatched");
            sql.AppendLine($"FROM [dbo].[{Identifier(table)}] m");
            if (dravezaKey)
            {
                sql.AppendLine("OUTER APPLY (SELECT TOP (1) LTRIM(RTRIM(x.DravezaSkuNum)) AS DravezaSku FROM dbo.TVDravezaSkuXref x");
                sql.AppendLine("             WHERE x.TVItemNum = LTRIM(RTRIM(m.SKU)) AND x.DeleteDate IS NULL ORDER BY x.DravezaSkuNum) xr");
            }
            else if (joinKey)
            {
                sql.AppendLine("OUTER APPLY (SELECT TOP (1) LTRIM(RTRIM(x.DravezaSkuNum)) AS DravezaSku FROM dbo.TVDravezaSkuXref x");
                // A leading "X" is stripped before the lookup, and SKUs already present in the Do
                // it Best catalogue skip the cross-reference.
                sql.AppendLine("             WHERE x.TVItemNum = CASE WHEN LTRIM(RTRIM(m.SKU)) LIKE 'X%' THEN SUBSTRING(LTRIM(RTRIM(m.SKU)), 2, 50) ELSE LTRIM(RTRIM(m.SKU)) END");
                sql.AppendLine("               AND x.DeleteDate IS NULL");
                sql.AppendLine("               AND NOT EXISTS (SELECT 1 FROM dbo.DRAVEZACatalogRecords d WHERE d.SKUNum = LTRIM(RTRIM(m.SKU)) AND d.DeleteDate IS NULL)");
                sql.AppendLine("             ORDER BY x.DravezaSkuNum) xr");
            }
            sql.AppendLine("OUTER APPLY (SELECT TOP (1) 1 AS HasRow, t.TVMatched FROM dbo.ObriToLevels t");
            // A NULL @Rsc matches any RSC; TOP (1) ordered by RSCNum picks a single row
            // deterministically when several match.
            sql.AppendLine($"             WHERE t.SKUNum = {skuKey} AND (@Rsc IS NULL OR t.RSCNum = @Rsc) ORDER BY t.RSCNum) tv");
            AppendWhere(sql, singleTableGroupRows, stores);
            return sql.ToString();
        }

        /// <summary>
        /// The query for any chain but ObriTo: the taxonomy columns are positional,
        /// the three price candidates come off the row's own columns, and no cross-reference
        /// applies — POS item numbers are the catalogue's SKU numbers.
        /// </summary>
        public static string BuildRowQuery(string table, string storeFallback,
            StoreAssessmentProfile profile, bool? singleTableGroupRows,
            IReadOnlyCollection<string>? stores = null)
        {
            if (profile.UsesObriToLevels)
            {
                throw new ArgumentException(
                    "ObriTo stores read through ObriToLevels; use the keyed overload.", nameof(profile));
            }

            // Fixed column names for the head of the row, with NULL placeholders for
            // taxonomy depths the chain does not have.
            string[] names = ["Dept", "Category", "SubCategory", "ProductGroup"];
            var sql = new StringBuilder();
            sql.AppendLine("SELECT");
            sql.AppendLine($"    CASE WHEN LEN(ISNULL(m.StoreNumber,'')) = 0 THEN '{Escape(storeFallback)}' ELSE LTRIM(RTRIM(m.StoreNumber)) END AS Store,");
            sql.AppendLine("    LTRIM(RTRIM(m.SKU)) AS Sku,");
            sql.AppendLine("    NULLIF(LTRIM(RTRIM(m.Description)),'') AS Description,");
            for (int i = 0; i < names.Length; i++)
            {
                var level = i < profile.Taxonomy.Count ? profile.Taxonomy[i] : null;
                // Missing depths still emit their aliases as typed NULLs, so the result shape
                // matches the ObriTo overload column for column.
                sql.AppendLine(level == null
                    ? $"    CAST(NULL AS nvarchar(100)) AS {names[i]},"
                    : $"    NULLIF(LTRIM(RTRIM(m.[{level.CodeField}])),'') AS {names[i]},");
                sql.AppendLine(level?.DescField is { } d
                    ? $"    NULLIF(LTRIM(RTRIM(m.[{d}])),'') AS {names[i]}Desc,"
                    : $"    CAST(NULL AS nvarchar(200)) AS {names[i]}Desc,");
            }

            sql.AppendLine("    UPPER(LEFT(LTRIM(ISNULL(m.PricingStrategy,'X')),1)) AS Awareness,");
            sql.AppendLine("    CAST(ISNULL(m.CurrentPrice,0) AS decimal(19,4)) AS CurrentPrice,");
            sql.AppendLine("    CAST(ISNULL(m.Cost,0) AS decimal(19,4)) AS Cost,");
            sql.AppendLine($"    CAST({Units} AS decimal(19,4)) AS Units,");

            // The candidate slots carry fixed names but the columns behind them are the
            // profile's levels; a candidate the profile lacks reads as zero.
            foreach (var (candidate, alias) in new[] {
                (CyrevoCandidate.DravezaSuggestedRetail, "Retail"), (CyrevoCandidate.TvLevel1, "TvL1"),
                (CyrevoCandidate.TvLevel15, "TvL15"), (CyrevoCandidate.TvLevel2, "TvL2")})
            {
                var expression = profile.Has(candidate)
                    ? LevelColumn(profile.Level(candidate).RuleToken) : "0";
                sql.AppendLine($"    CAST(ISNULL({expression},0) AS decimal(19,4)) AS {alias},");
            }

            sql.AppendLine("    CAST(CASE WHEN m.VendorOwned = 'VEND' THEN 1 ELSE 0 END AS bit) AS IsVendor,");
            // Chains without a ObriToLevels table count every row as having a level row, and
            // TvMatched is unknown.
            sql.AppendLine("    CAST(1 AS bit) AS HasTvRow,");
            sql.AppendLine("    CAST(NULL AS bit) AS TvMatched");
            sql.AppendLine($"FROM [dbo].[{Identifier(table)}] m");
            AppendWhere(sql, singleTableGroupRows, stores);
            return sql.ToString();
        }

        // The column a level's rule token reads; a zone token prefers its zone column and
        // falls back to the plain one.
        internal static string LevelColumn(string token)
        {
            var name = token.ToUpperInvariant();
            var zoned = name.EndsWith("ZONE", StringComparison.Ordinal);
            // Example: "LEVEL2ZONE" becomes COALESCE(m.[Level2Zone], m.[Level2]) and "RETAIL"
            // becomes m.[Retail]; any other token throws.
            var prefix = zoned ? name[..^4] : name;
            var column = prefix == "RETAIL" ? "Retail"
                : prefix.StartsWith("LEVEL", StringComparison.Ordinal) ? "Level" + prefix[5..]
                : throw new ArgumentException($"Unknown level token {token}.", nameof(token));
            return zoned ? $"COALESCE(m.[{column}Zone], m.[{column}])" : $"m.[{column}]";
        }

        private static void AppendWhere(StringBuilder sql, bool? singleTableGroupRows,
            IReadOnlyCollection<string>? stores)
        {
            // Items with no price or a non-positive price are always excluded, in both row queries
            // and the diagnostic.
            sql.AppendLine("WHERE ISNULL(m.CurrentPrice,0) > 0");
            if (singleTableGroupRows is { } singleTable)
            {
                // A group row is one whose store number equals its non-blank store group.
                const string isGroupRow = "(LEN(ISNULL(m.StoreGroup,'')) > 0 AND LTRIM(RTRIM(m.StoreNumber)) = LTRIM(RTRIM(m.StoreGroup)))";
                // True keeps only the group rows, false leaves them out.
                sql.AppendLine(singleTable ? "  AND " + isGroupRow : "  AND NOT " + isGroupRow);
            }
            // An empty store list adds no filter. Otherwise @Stores must be bound as a list the
            // data layer expands, since IN with a single parameter is not plain SQL.
            if (stores is { Count: > 0 })
            {
                sql.AppendLine("  AND LTRIM(RTRIM(m.StoreNumber)) IN @Stores");
            }
        }

        /// <summary>
        /// Counts <see cref="Units"/> by which item-number system a row's SKU resolves in.
        /// A lopsided split marks a store keyed to the wrong system.
        /// </summary>
        public static string BuildKeyingDiagnosticQuery(string table, bool xrefExists)
        {
            // Without the cross-reference table no row counts as TV-keyed, so TvKeyUnits is zero.
            var xrefKey = xrefExists
                ? "CASE WHEN EXISTS (SELECT 1 FROM dbo.TVDravezaSkuXref x WHERE x.TVItemNum = LTRIM(RTRIM(m.SKU)) AND x.DeleteDate IS NULL) THEN 1 ELSE 0 END"
                : "0";
            return $@"SELECT
    CAST(SUM(CASE WHEN f.DravezaKey = 1 THEN u.Units ELSE 0 END) AS decimal(19,4)) AS DravezaKeyUnits,
    CAST(SUM(CASE WHEN f.TvKey = 1 THEN u.Units ELSE 0 END) AS decimal(19,4)) AS TvKeyUnits,
    CAST(SUM(u.Units) AS decimal(19,4)) AS TotalUnits,
    SUM(CASE WHEN f.TvKey = 1 AND f.DravezaKey = 0 THEN 1 ELSE 0 END) AS TvOnlyItems,
    SUM(CASE WHEN f.DravezaKey = 1 AND f.TvKey = 0 THEN 1 ELSE 0 END) AS DravezaOnlyItems
FROM [dbo].[{Identifier(table)}] m
CROSS APPLY (SELECT CASE WHEN {Units} > 0 THEN {Units} ELSE 0 END AS Units) u
CROSS APPLY (SELECT
        CASE WHEN EXISTS (SELECT 1 FROM dbo.ObriToLevels t WHERE t.SKUNum = LTRIM(RTRIM(m.SKU))) THEN 1 ELSE 0 END AS DravezaKey,
        {xrefKey} AS TvKey) f
WHERE ISNULL(m.CurrentPrice,0) > 0";
        }

        /// <summary>True when keying the other way round carries enough units to mean the mapping is wrong.</summary>
        public static bool IsMisKeyed(decimal configuredKeyUnits, decimal otherKeyUnits, decimal totalUnits) =>
            totalUnits > 0m && otherKeyUnits >= 2m * configuredKeyUnits && otherKeyUnits >= 0.20m * totalUnits;

        /// <summary>Plain-English cross-reference note for the workbook.</summary>
        public static string DescribeItemNumbers(CyrevoKeying keying, int leftoverTvItems)
        {
            return keying switch
            {
                CyrevoKeying.TvItem or CyrevoKeying.ConvertTvtoDraveza => "Read as pre-transition: the POS uses ObriTo item numbers, "
                    + "matched to Do it Best SKUs through Do it Best's cross-reference.",
                _ when leftoverTvItems > 0 => "Read as transitioned: the POS uses Do it Best SKUs. "
                    + $"{leftoverTvItems:N0} item{(leftoverTvItems == 1 ? "" : "s")} still use{(leftoverTvItems == 1 ? "s" : "")} "
                    + $"a ObriTo item number and {(leftoverTvItems == 1 ? "is" : "are")} matched through Do it Best's cross-reference.",
                _ => "Read as transitioned: the POS uses Do it Best SKUs.",
            };
        }

        private static string Escape(string value) => value.Replace("'", "''");

        /// <summary>
        /// Doubling "]" keeps the table name inside its bracketed identifier.
        /// </summary>
        private static string Identifier(string value) => value.Replace("]", "]]");
    }
}
