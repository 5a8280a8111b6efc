/*
 * Builds T-SQL text that refreshes a named selection list from the distinct non-empty values of
 * one column across several tables. BuildUnionQuery writes one SELECT per table and joins them
 * with UNION. It wraps them in an outer SELECT that trims and truncates values and stamps each row
 * with the @SelectionListName parameter. BuildMergeQuery then embeds that SELECT in a script that
 * loads a temp table, merges it into dbo.SelectionLists and returns the rows. The caller must bind
 * @SelectionListName for both pieces of SQL.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace AlveTro.Services
{
    /// <summary>
    /// Query builder for managing selection lists in the database.
    /// </summary>
    public class SelectionListQueryBuilder : ISelectionListQueryBuilder
    {
        /// <summary>
        /// The set is case-insensitive, so "sybefen_nbr" matches too.
        /// </summary>
        private static readonly HashSet<string> SybefenPlanogramFields = new(StringComparer.OrdinalIgnoreCase)
        {
            "Sybefen_Conv", "Sybefen_Nbr", "Sybefen_Sup", "Sybefen_Ult"
        };

        /// <summary>
        /// Builds a UNION query to combine data from multiple source tables.
        /// </summary>
        public string BuildUnionQuery(List<string> mainTableNames, string fieldName, SelectionListQueryOptions options)
        {
            ArgumentNullException.ThrowIfNull(mainTableNames);
            ArgumentException.ThrowIfNullOrEmpty(fieldName);

            var queryBuilder = new StringBuilder();

            for (int i = 0; i < mainTableNames.Count; i++)
            {
                // UNION goes only between table parts, so a single table yields a plain SELECT;
                // UNION also drops rows duplicated across tables.
                if (i > 0)
                {
                    queryBuilder.AppendLine(" UNION ");
                }

                // The planogram form is used only when both flags are set, and the same form then
                // applies to every table.
                var tableQuery = options.IsSybefenPlanogramField && options.SybefenPlanogramTableExists
                    ? BuildSybefenPlanogramQuery(fieldName, mainTableNames[i])
                    : BuildStandardQuery(fieldName, mainTableNames[i]);

                queryBuilder.AppendLine(tableQuery);
            }

            return BuildFinalSelectQuery(queryBuilder.ToString(), options.VendorTable, options.SelectionListName);
        }

        /// <summary>
        /// Builds a merge query that merges selection list data.
        /// </summary>
        public string BuildMergeQuery(string selectSql, string selectionListName)
        {
            // MERGE matches on list name plus ItemText. The DELETE branch is limited to rows of
            // @SelectionListName, so other lists in the shared table are left alone. The temp
            // table is read back sorted before it is dropped.
            return $@"
-- Create temporary table to hold the results
CREATE TABLE #TempSelectionList (
    SelectionListName nvarchar(50) COLLATE DATABASE_DEFAULT,
    ItemText nvarchar(50) COLLATE DATABASE_DEFAULT,
    ItemValue nvarchar(50) COLLATE DATABASE_DEFAULT,
    StoreItem bit,
    VendorItem bit
);

-- Insert the results into the temporary table
INSERT INTO #TempSelectionList
{selectSql}

-- Use MERGE to update existing records, insert new ones, and delete old ones
MERGE [dbo].[SelectionLists] AS target
USING #TempSelectionList AS source
ON (target.SelectionListName = source.SelectionListName AND target.ItemText = source.ItemText)
WHEN MATCHED THEN
    UPDATE SET 
        target.ItemValue = source.ItemValue,
        target.StoreItem = source.StoreItem,
        target.VendorItem = source.VendorItem
WHEN NOT MATCHED BY TARGET THEN
    INSERT (SelectionListName, ItemText, ItemValue, StoreItem, VendorItem)
    VALUES (source.SelectionListName, source.ItemText, source.ItemValue, source.StoreItem, source.VendorItem)
WHEN NOT MATCHED BY SOURCE AND target.SelectionListName = @SelectionListName THEN
    DELETE;

-- Return the temp table contents
SELECT * FROM #TempSelectionList
ORDER BY ItemText;

-- Clean up
DROP TABLE #TempSelectionList;";
        }

        /// <summary>
        /// Builds query for SYBEFEN planogram fields that includes descriptions.
        /// </summary>
        private string BuildSybefenPlanogramQuery(string fieldName, string tableName)
        {
            // Doubling ] lets a name sit inside [...]; for example a]b becomes [a]]b].
            fieldName = fieldName?.Replace("]", "]]");
            tableName = tableName?.Replace("]", "]]");

            return $@"
SELECT DISTINCT
    CASE WHEN p.[Description] IS NULL THEN m.[{fieldName}] ELSE m.[{fieldName}] + ' - ' + p.[Description] END as ItemText,
    m.[{fieldName}] as ItemValue
FROM [dbo].[{tableName}] m
LEFT JOIN [dbo].[SybefenPlanogramRecords] p ON p.[PlanogramCode] = m.[{fieldName}]
WHERE m.[{fieldName}] IS NOT NULL AND m.[{fieldName}] <> ''";
        }

        /// <summary>
        /// Builds a standard query for regular fields.
        /// </summary>
        private string BuildStandardQuery(string fieldName, string tableName)
        {
            fieldName = fieldName?.Replace("]", "]]");
            tableName = tableName?.Replace("]", "]]");

            // Casting to NVARCHAR(100) gives every table's part the same column type for the
            // UNION. The empty-string filter runs on the cast value.
            return $@"
SELECT DISTINCT CAST([{fieldName}] AS NVARCHAR(100)) COLLATE DATABASE_DEFAULT as ItemText, CAST([{fieldName}] AS NVARCHAR(100)) COLLATE DATABASE_DEFAULT as ItemValue
FROM [dbo].[{tableName}]
WHERE [{fieldName}] IS NOT NULL AND CAST([{fieldName}] AS NVARCHAR(100)) <> ''";
        }

        /// <summary>
        /// Builds the final SELECT query that wraps the UNION query.
        /// </summary>
        private string BuildFinalSelectQuery(string unionQuery, string vendorTable, string selectionListName)
        {
            // Values are trimmed and then cut to 50 characters to fit the nvarchar(50) temp-table
            // columns; StoreItem and VendorItem are always 1.
            return $@"
SELECT DISTINCT
    @SelectionListName as SelectionListName,
    LEFT(LTRIM(RTRIM(u.ItemText)), 50) as ItemText,
    LEFT(LTRIM(RTRIM(u.ItemValue)), 50) as ItemValue,
    CAST(1 AS bit) as StoreItem,
    CAST(1 AS bit) as VendorItem
FROM (
   {unionQuery}
) u
ORDER BY LEFT(LTRIM(RTRIM(u.ItemText)), 50);";
        }

        /// <summary>
        /// Determines if a field name is an SYBEFEN planogram field.
        /// </summary>
        public static bool IsSybefenPlanogramField(string fieldName)
        {
            return SybefenPlanogramFields.Contains(fieldName);
        }
    }
}
