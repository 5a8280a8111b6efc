/*
 * Records one store's merge from a MySQL table into a group table: rows added and updated, elapsed
 * time, store identifiers, success and any exception. The non-nullable strings start null until
 * they are set.
 */
namespace AlveTro.Common.Models
{
    using System;

    public class EpicorMySqlStoreMergeResult
    {
        public string MySqlTableName { get; set; } = null!;
        public string GroupName { get; set; } = null!;
        public string GroupTableName { get; set; } = null!;
        public int RecordsAdded { get; set; }
        public int RecordsUpdated { get; set; }
        public TimeSpan Elapsed { get; set; }
        public string StoreNumber { get; set; } = null!;
        public char POSStoreNumber { get; set; }
        public Exception? Exception { get; set; }
        public bool Success { get; set; }
    }
}
