/*
 * Pairs a base table name with a store number and derives a per-store table name; e.g. "Sales" and
 * "12" give "Sales_12_mainTable".
 */
namespace AlveTro.Common.Models
{
    public class TableNameToProcess
    {
        public TableNameToProcess(string baseTableName, string storeNumber)
        {
            BaseTableName = baseTableName;
            StoreNumber = storeNumber;
        }

        public string BaseTableName { get; }

        public string StoreNumber { get; }

        public string StoreMainTableName => BaseTableName + "_" + StoreNumber + "_mainTable";
    }
}
