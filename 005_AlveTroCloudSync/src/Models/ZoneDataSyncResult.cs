/*
 * Adds a settable Zones list, starting empty, to a DataSyncResult.
 */
using System.Collections.Generic;

namespace AlveTro.CloudSync.Models
{
    public class ZoneDataSyncResult : DataSyncResult
    {
        public ZoneDataSyncResult(string tableName) : base(tableName)
        { }

        public List<int> Zones { get; set; } = new List<int>();
    }
}
