/*
 * Generates SQL Server scripts for a cost-banded margin analysis: one script creates the
 * Marginalysis table, the other fills it from a source table. Both scripts and the INSERT column
 * list take their per-level columns from the same costBreaks list, so table columns, INSERT
 * columns and SELECT outputs line up by position. Each break adds five columns (Sales, COGS,
 * GrossProfit, InventoryOnHand, SkuCount), suffixed with its 1-based position. The table must be
 * built with the same breaks later used for the insert, or the column names won't match.
 */
using System.Globalization;
using System.Text;

namespace AlveTro.Helper
{
    public class Marginalysis
    {
        /// <summary>
        /// Stored by reference and read again on every call, so changes made to the list after
        /// construction show up in later scripts; level n in every column name is the break at
        /// index n-1.
        /// </summary>
        private readonly List<decimal> costBreaks;

        public Marginalysis(List<decimal> costBreaks)
        {
            this.costBreaks = costBreaks;
        }

        /// <summary>
        /// With dropIfExists the script first drops any existing user table (type U) of that name,
        /// so rerunning it replaces the table and its rows. For breaks 5, 20, 50 the table has the
        /// nine fixed columns plus Sales-1 through SkuCount-3, which is 24 columns in all.
        /// </summary>
        public string BuildMarginalysisTableSql(bool dropIfExists)
        {
            StringBuilder bld= new StringBuilder();

            if (dropIfExists)
            {
                bld.AppendLine("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Marginalysis]') AND type in (N'U')) ");
                bld.AppendLine("    DROP TABLE [dbo].[Marginalysis]; ");
            }

            bld.AppendLine("CREATE TABLE [dbo].[Marginalysis]( ");
            bld.AppendLine("	[SourceTableName] [nvarchar](100) NOT NULL "); 
            bld.AppendLine("	,[StoreNumber] [nvarchar](10) NOT NULL "); 
            bld.AppendLine("	,[Dept] [nvarchar](50) NULL "); 
            bld.AppendLine("	,[Class] [nvarchar](50) NULL "); 
            bld.AppendLine("	,[ProductGroup] [nvarchar](50) NULL "); 
            bld.AppendLine("	,[Sales] [decimal](18, 2) NULL "); 
            bld.AppendLine("	,[COGS] [decimal](18, 2) NULL "); 
            bld.AppendLine("	,[GrossProfit] [decimal](18, 2) NULL "); 
            bld.AppendLine("	,[InventoryOnHand] [decimal](18, 2) NULL ");

            // These five columns per level are in the same order that InsertColumnNames and
            // GetMarginalysisLevelSql use, and the insert relies on that order.
            foreach (var item in costBreaks)
            {
                var level = costBreaks.IndexOf(item) + 1;
                bld.AppendLine($"	,[Sales-{level}] [decimal](18, 2) NULL ");
                bld.AppendLine($"	,[COGS-{level}] [decimal](18, 2) NULL ");
                bld.AppendLine($"	,[GrossProfit-{level}] [decimal](18, 2) NULL ");
                bld.AppendLine($"	,[InventoryOnHand-{level}] [decimal](18, 2) NULL ");
                bld.AppendLine($"	,[SkuCount-{level}] [int] NULL ");
            }

            bld.AppendLine(") ON [PRIMARY] ");

            InsertColumnNames();

            return bld.ToString();
        }

        /// <summary>
        /// Builds an INSERT ... SELECT that collapses mainTableName into one Marginalysis row per
        /// store, dept, class and product group. costFieldName names the cost column that decides
        /// each row's band and also prices the whole-row InventoryOnHand total.
        /// </summary>
        public string GetMarginalysisSql(string mainTableName, string costFieldName)
        {
            StringBuilder bld = new StringBuilder();

            // The name is quoted two ways. In the string literal, single quotes are doubled, so
            // O'Hare becomes O''Hare. In the bracketed identifier, closing brackets are doubled
            // instead.
            var sourceTableLiteral = mainTableName?.Replace("'", "''");
            var tableName = mainTableName?.Replace("]", "]]");
            costFieldName = costFieldName?.Replace("]", "]]")!;

            bld.AppendLine("INSERT INTO [dbo].[Marginalysis] ");
            // This list is built from the same breaks as the SELECT below, so the two match one to
            // one.
            bld.AppendLine($"   ({InsertColumnNames()}) ");
            bld.AppendLine("SELECT  ");
            bld.AppendLine("	--([History1] + [History2] + [History3] + [History4] + [History5] + [History6] + [History7] + [History8] + [History9] + [History10] + [History11] + [History12]) ");
            bld.AppendLine($"	'{sourceTableLiteral}' as SourceTableName, ");
            // Empty or NULL keys are replaced so that they group together: the store becomes '9'
            // and the other keys become 'BLANK'. GROUP BY repeats these exact CASE expressions, so
            // change both places together.
            bld.AppendLine("	CASE WHEN LEN(ISNULL([StoreNumber], '')) = 0 THEN '9' ELSE [StoreNumber] END as StoreNumber,  ");
            bld.AppendLine("	CASE WHEN LEN(ISNULL([Dept], '')) = 0 THEN 'BLANK' ELSE [Dept] END as Dept,  ");
            bld.AppendLine("	CASE WHEN LEN(ISNULL([Class], '')) = 0 THEN 'BLANK' ELSE [Class] END as Class,  ");
            bld.AppendLine("	CASE WHEN LEN(ISNULL([ProductGroup], '')) = 0 THEN 'BLANK' ELSE [ProductGroup] END as ProductGroup,  ");
            // Null quantities, prices and costs count as 0. Such rows add nothing to the sums, but
            // they still form or join a group.
            bld.AppendLine("	SUM((ISNULL([Last12],0) * ISNULL([CurrentPrice],0))) as Sales, ");
            bld.AppendLine("	SUM((ISNULL([Last12],0) * ISNULL([ReplacementCost],0))) as COGS, ");
            bld.AppendLine("	SUM(((ISNULL([Last12],0) * ISNULL([CurrentPrice],0)) - (ISNULL([Last12],0) * ISNULL([ReplacementCost],0)))) as GrossProfit, ");
            // No trailing comma here, because each level block from GetMarginalysisLevelSql begins
            // with its own comma.
            bld.AppendLine($"	SUM((ISNULL([OnHand],0) * ISNULL([{costFieldName}],0))) as InventoryOnHand ");

            // Bands come from consecutive breaks. For breaks 5, 20, 50: level 1 is cost < 5, level
            // 2 is 5 to under 20, level 3 is cost >= 20. The last band starts at the previous break
            // and has no upper bound.
            foreach (var item in costBreaks)
            {
                // With a single break, index 0 is also the last index and the first branch wins,
                // so the only level covers cost below that break.
                var index = costBreaks.IndexOf(item);
                bld.AppendLine($"-- Break {index + 1} ");
                if (index == 0)
                {
                    bld.Append(GetMarginalysisLevelSql(costFieldName, 0M, item, index + 1));
                }
                else if (index == costBreaks.Count - 1)
                {
                    // Passing 0 as the upper bound makes GetMarginalysisLevelSql emit an
                    // open-ended >= test, so the last break's own value is never used as a bound.
                    bld.Append(GetMarginalysisLevelSql(costFieldName, costBreaks[index - 1], 0M, index + 1));
                }
                else
                {
                    bld.Append(GetMarginalysisLevelSql(costFieldName, costBreaks[index - 1], item, index + 1));
                }
            }

            bld.AppendLine($"FROM [dbo].[{tableName}]  ");
            bld.AppendLine("GROUP BY ");
            bld.AppendLine("	CASE WHEN LEN(ISNULL([StoreNumber], '')) = 0 THEN '9' ELSE [StoreNumber] END, ");
            bld.AppendLine("	CASE WHEN LEN(ISNULL([Dept], '')) = 0 THEN 'BLANK' ELSE [Dept] END, ");
            bld.AppendLine("	CASE WHEN LEN(ISNULL([Class], '')) = 0 THEN 'BLANK' ELSE [Class] END, ");
            bld.AppendLine("	CASE WHEN LEN(ISNULL([ProductGroup], '')) = 0 THEN 'BLANK' ELSE [ProductGroup] END ");

            return bld.ToString();
        }

        /// <summary>
        /// Emits five comma-led SUM(CASE ...) columns for one band, all gated by the same cost
        /// test. A fromAmount of 0 gives an upper-bound-only test, and a toAmount of 0 or 99999
        /// gives a lower-bound-only test; otherwise the band includes its lower bound and excludes
        /// its upper one. Bounds are printed with two decimals in the invariant culture, so 5
        /// becomes 5.00 whatever the locale. SkuCount adds 1 for each source row in the band.
        /// </summary>
        private static string GetMarginalysisLevelSql(string costFieldName, decimal fromAmount, decimal toAmount, int level)
        {
            StringBuilder bld = new();

            string expr;
            if (fromAmount == 0)
                expr = string.Create(CultureInfo.InvariantCulture, $"ISNULL([{costFieldName}],0) < {toAmount:F2}");
            else if (toAmount == 0 || toAmount == 99999)
                expr = string.Create(CultureInfo.InvariantCulture, $"ISNULL([{costFieldName}],0) >= {fromAmount:F2}");
            else
                expr = string.Create(CultureInfo.InvariantCulture, $"ISNULL([{costFieldName}],0) >= {fromAmount:F2} AND ISNULL([{costFieldName}],0) < {toAmount:F2}");

            bld.AppendLine("	,SUM( ");
            bld.AppendLine($"		Case WHEN {expr} THEN  ");
            bld.AppendLine("			(ISNULL([Last12],0) * ISNULL([CurrentPrice],0)) ");
            bld.AppendLine("		ELSE 0 END ");
            bld.AppendLine($"		) as [Sales-{level}] ");
            bld.AppendLine("	,SUM( ");
            bld.AppendLine($"		Case WHEN {expr} THEN  ");
            bld.AppendLine("			(ISNULL([Last12],0) * ISNULL([ReplacementCost],0)) ");
            bld.AppendLine("		ELSE 0 END ");
            bld.AppendLine($"		) as [COGS-{level}] ");
            bld.AppendLine("	,SUM( ");
            bld.AppendLine($"		Case WHEN {expr} THEN  ");
            bld.AppendLine("			((ISNULL([Last12],0) * ISNULL([CurrentPrice],0)) - (ISNULL([Last12],0) * ISNULL([ReplacementCost],0))) ");
            bld.AppendLine("		ELSE 0 END ");
            bld.AppendLine($"		) as [GrossProfit-{level}] ");
            bld.AppendLine("	,SUM( ");
            bld.AppendLine($"		Case WHEN {expr} THEN  ");
            bld.AppendLine("			(ISNULL([OnHand],0) * ISNULL([AverageCost],0)) ");
            bld.AppendLine("		ELSE 0 END ");
            bld.AppendLine($"		) as [InventoryOnHand-{level}] ");
            bld.AppendLine("	,SUM( ");
            bld.AppendLine($"		Case WHEN {expr} THEN  ");
            bld.AppendLine("			1 ");
            bld.AppendLine("		ELSE 0 END ");
            bld.AppendLine($"		) as [SkuCount-{level}] ");

            return bld.ToString();
        }

        /// <summary>
        /// Returns bracketed column names joined by ", ": the nine fixed ones, then five per break.
        /// For breaks 5 and 20 the list ends with [SkuCount-2].
        /// </summary>
        private string InsertColumnNames()
        {
            List<string> cols =
            [
                "[SourceTableName]",
                "[StoreNumber]",
                "[Dept]",
                "[Class]",
                "[ProductGroup]",
                "[Sales]",
                "[COGS]",
                "[GrossProfit]",
                "[InventoryOnHand]"
            ];

            foreach (var item in costBreaks)
            {
                var level = costBreaks.IndexOf(item) + 1;
                cols.Add($"[Sales-{level}]");
                cols.Add($"[COGS-{level}]");
                cols.Add($"[GrossProfit-{level}]");
                cols.Add($"[InventoryOnHand-{level}]");
                cols.Add($"[SkuCount-{level}]");
            }

            return string.Join(", ", cols);
        }
    }
}
