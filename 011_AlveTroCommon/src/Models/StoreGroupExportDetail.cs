/*
 * Prepares the SQL for exporting one store group's price changes: the group table name, a subquery
 * that selects the group's store numbers, an optional filter, and a count query. The count query
 * joins the master data table to the group table. WhereSql must be set before CountSql is read if
 * the filter is to appear. The record counters are filled by callers and totalled by
 * StoreGroupExportSummary.
 */
namespace AlveTro.Common.Models
{
    using AlveTro.Common.Models.DapperModels;

    public class StoreGroupExportDetail
    {
        private string? whereSql;
        private readonly string masterDataTableName;

        /// <summary>
        /// Keeps only details whose StoreGroups_ID matches the group. For each, it takes the
        /// trimmed POS store number, or the store number when that is blank, with store-manager
        /// filtering turned off.
        /// </summary>
        public StoreGroupExportDetail(StoreGroup storeGroup, List<StoreGroupDetail> storeGroupDetailList, string masterDataTableName)
            : this(
                storeGroup,
                storeGroupDetailList
                    .Where(x => x.StoreGroups_ID == storeGroup.ID)
                    .Select(x => string.IsNullOrWhiteSpace(x.POSStoreNumber) ? x.StoreNumber : x.POSStoreNumber.Trim())
                    .ToList(),
                masterDataTableName,
                false)
        {
        }

        public StoreGroupExportDetail(StoreGroup storeGroup, List<string> groupStoreNumbers, string masterDataTableName, bool useStoreManager)
        {
            this.masterDataTableName = masterDataTableName;
            StoreGroup = storeGroup;
            GroupTableInfo = new GroupTableInfo(storeGroup.GroupName);
            GroupStoreNumbers = groupStoreNumbers;
            // Built once here, so the choice between the two filter sources is fixed for the life
            // of the object.
            StoreFilterSql = GroupStoreFilterSql(useStoreManager);
        }

        public static string GroupStoreFilterSql(bool useStoreManager)
        {
            if (!useStoreManager)
            {
                // Both variants expect the caller to bind @GroupID.
                return "SELECT LTRIM(RTRIM(POSStoreNumber)) FROM StoreGroupDetail " +
                       "WHERE StoreGroups_ID = @GroupID " +
                       "AND LEN(LTRIM(RTRIM(ISNULL(POSStoreNumber, '')))) > 0";
            }

            // Reads trimmed, non-blank POS store numbers from StoreManagerInfo rows that are
            // neither excluded nor deleted and whose linked group has a non-blank name.
            return "SELECT g.BranchCode FROM " +
                   "(SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,\r\n        m.IgnoreRetailForGroupPrice\r\n" +
                   " FROM StoreManagerInfo m\r\n" +
                   " INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID\r\n" +
                   " WHERE m.Excluded = 0 AND m.DeleteDate IS NULL\r\n" +
                   "   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0\r\n" +
                   "   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g " +
                   "WHERE g.StoreGroupId = @GroupID";
        }

        public List<string> GroupStoreNumbers { get; }

        public GroupTableInfo GroupTableInfo { get; }

        public string GroupName => GroupTableInfo.GroupName;

        public string GroupTableName => GroupTableInfo.GroupTableName;

        public StoreGroup StoreGroup { get; }

        public int GroupTotalExportRecordCount { get; set; }

        public int GroupRecordsExported { get; set; }

        public string StoreFilterSql { get; }

        public string CountSql
        {
            get
            {
                // Table names are bracket-quoted with any "]" doubled. The store filter becomes an
                // IN subquery, so only joined rows for stores in the group are counted.
                return $" SELECT COUNT(*) " +
                $"FROM [{masterDataTableName?.Replace("]", "]]")}] w " +
                $"INNER JOIN [{GroupTableName?.Replace("]", "]]")}] g ON g.SKU = w.Sku " +
                $"AND w.Store IN ({StoreFilterSql}) " +
                $"{(string.IsNullOrEmpty(WhereSql) ? "" : $"\nWHERE {WhereSql} ")};";
            }
        }

        public string WhereSql
        {
            get => whereSql; set
            {
                // Each occurrence of the group table name becomes the alias "g", which matches the
                // alias used in CountSql.
                var updatedValue = value.Replace(GroupTableName ?? "", "g");

                // Without this exact clause, the price-difference test is appended with AND;
                // "g.Dept = 5" becomes "g.Dept = 5 AND  (w.CurrentPrice <> ...)". An empty value
                // receives only the test.
                if (!updatedValue.Contains("(ROUND(FuturePrice, 2) > ROUND(0,2))"))
                {
                    if (!string.IsNullOrEmpty(updatedValue))
                    {
                        updatedValue = updatedValue.Replace("(ROUND(", "(ROUND(") + " AND ";
                    }

                    updatedValue += " (w.CurrentPrice <> COALESCE(NULLIF(g.FuturePrice, 0), g.CurrentPrice)) ";
                }
                else
                {
                    // In this branch, only literal "FuturePrice > 0" text is rewritten, and
                    // nothing is appended.
                    updatedValue = updatedValue.Replace("FuturePrice > 0", "w.CurrentPrice <> COALESCE(NULLIF(g.FuturePrice, 0), g.CurrentPrice) ");
                }

                whereSql = updatedValue;
            }
        }
    }
}
