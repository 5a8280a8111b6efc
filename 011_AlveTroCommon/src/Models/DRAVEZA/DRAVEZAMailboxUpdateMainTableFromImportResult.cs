/*
 * Collects the outcome of merging imported data into the main table: per-order counts plus one
 * merge result.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DRAVEZA
{
    public class DRAVEZAMailboxUpdateMainTableFromImportResult
    {
        /// <summary>
        /// Both members start non-null, so a result with nothing processed has an empty list and a
        /// default merge result.
        /// </summary>
        public List<DRAVEZAOrderUpdateResult> DRAVEZAOrderUpdateResults { get; set; } = [];
        public SQLMergeResult SQLMergeResult { get; set; } = new SQLMergeResult();
    }

    public class DRAVEZAOrderUpdateResult(int orderId)
    {
        public int OrderID { get; } = orderId;
        public int RecordsAdded { get; set; }
        public int HistoryUpdateCount { get; set; }

    }
}
