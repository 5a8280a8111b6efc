using System.Linq;
using AlveTro.Common.Constants;
using static AlveTro.Common.Helper.StoreManagerSql;

namespace AlveTro.DataImport.Services.SingleMainTable
{
    /// <summary>SQL builders for the single-SKU/Group main-table flow fed by the Epicor FTP .POS file.</summary>
    public static class EpicorFtpSingleTableSql
    {
        /// <summary>
        /// Name of the staging table that holds the parsed .POS file.
        /// </summary>
        public const string PosTable = "Epicor";

        // STOREMATCHUP keys from GlobalFileConfig (blank and 99999 keys left out).
        public static string StoreMatchupKeysSql => "SELECT [Key] FROM GlobalFileConfig WHERE Section = 'SETTINGS' AND Name = 'STOREMATCHUP' AND LEN([Key]) > 0 AND [Key] <> '99999' ORDER BY [Key]";

        /// <summary>
        /// Leaves out stores whose value is NULL or whitespace only.
        /// </summary>
        public static string DistinctPosStoresSql => "SELECT DISTINCT [StoreNumber] FROM [" + PosTable + "] WHERE [StoreNumber] IS NOT NULL AND LEN(LTRIM(RTRIM([StoreNumber]))) > 0 ORDER BY [StoreNumber]";

        // Every non-NULL store value from the POS table, blank ones included.
        public static string DravezaDistinctPosStoresSql => "SELECT DISTINCT [StoreNumber] FROM [" + PosTable + "] WHERE [StoreNumber] IS NOT NULL ORDER BY [StoreNumber]";

        public static string ExcludedStoresSql(string storeManagerTable) => ExcludedKeysSql(storeManagerTable, true);

        /// <summary>
        /// Keys that are empty, whitespace or contain '*' are rejected.
        /// </summary>
        public static bool IsUsableStoreKey(string? storeKey) => !string.IsNullOrWhiteSpace(storeKey) && !storeKey.Contains('*');

        // Creates the (StoreNumber, SKU) index on the POS table if it is missing.
        public static string PosIndexSql => $@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('[{PosTable}]') AND name = 'IX_{PosTable}_StoreNumber_SKU')
               CREATE NONCLUSTERED INDEX [IX_{PosTable}_StoreNumber_SKU] ON [{PosTable}] ([StoreNumber], [SKU]);";

        /// <summary>
        /// The store key is inlined as a quoted literal with embedded quotes doubled. The leading "
        /// AND " expects an existing predicate before it.
        /// </summary>
        public static string StoreScope(string storeKey, string alias = "") => $" AND {alias}[StoreNumber] = '{storeKey.Replace("'", "''")}'";

        // Store keys holding duplicate rows at store grain; the same SKU under different
        // store groups is not a duplicate.
        public static string DuplicateStoreKeysSql(string table) =>
            $"SELECT d.StoreNumber AS [Key], COUNT(*) AS [Rows]\n" +
            $"FROM (SELECT StoreNumber, StoreGroup, SKU, AltSku FROM [{table}] WHERE {SingleMainTablePolicy.GrainScopeSql(false)} GROUP BY StoreNumber, StoreGroup, SKU, AltSku HAVING COUNT(*) > 1) d\n" +
            $"GROUP BY d.StoreNumber ORDER BY d.StoreNumber";

        // Post-load 'N' defaults for UserE2 and UserE3.
        public static string DefaultExtendedFields(string table, bool groupGrain)
        {
            // Only the grain filter applies here, with no batch keys, so every row in the grain is
            // defaulted.
            var where = SingleMainTablePolicy.GrainScopeSql(groupGrain);
            return $@"UPDATE [{table}] SET UserE2 = 'N' WHERE UserE2 IS NULL AND {where};
UPDATE [{table}] SET UserE3 = 'N' WHERE UserE3 IS NULL AND {where};";
        }

        // Post-load cost override: StoreCost and Cost take AverageCost. Replacement cost stays in ReplacementCost.
        public static string ApplyAverageCost(string table) => "UPDATE [" + table + "] SET StoreCost = ISNULL(AverageCost, 0), Cost = ISNULL(AverageCost, 0);";

        /// <summary>
        /// Distinct non-NULL scope keys in the grain, StoreNumber or StoreGroup.
        /// </summary>
        public static string GrainScopeKeysSql(string table, bool groupGrain) => $"SELECT DISTINCT [{EpicorCompassSingleTableSql.ScopeColumn(groupGrain)}] FROM [{table}] WHERE {SingleMainTablePolicy.GrainScopeSql(groupGrain)} AND [{EpicorCompassSingleTableSql.ScopeColumn(groupGrain)}] IS NOT NULL ORDER BY 1";
    }
}
