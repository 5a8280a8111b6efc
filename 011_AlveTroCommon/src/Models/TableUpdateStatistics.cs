/*
 * Counts of records read, added, updated, deleted and unchanged for one table update, plus a flag
 * saying whether the table exists and any captured exception.
 */
using System;

namespace AlveTro.Common.Models
{
    public class TableUpdateStatistics
    {
        public bool TableExists { get; set; } = false;
        public int RecordsAdded { get; set; } = 0;
        public int RecordsUpdated { get; set; } = 0;
        public int RecordsDeleted { get; set; } = 0;
        public int RecordsUnchanged { get; set; } = 0;
        public Exception Exception { get; set; } = null;
        public int RecordsRead { get; set; } = 0;
    }
}
