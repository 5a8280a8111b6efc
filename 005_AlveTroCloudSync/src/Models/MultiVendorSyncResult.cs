using System.Collections.Generic;
using System.Linq;

namespace AlveTro.CloudSync.Models
{
    /// <summary>
    /// Totals over every vendor's table results, recomputed from VendorResults on each read.
    /// </summary>
    public class MultiVendorSyncResult
    {
        public required Dictionary<string, List<TableSyncResult>> VendorResults { get; init; }
        public TimeSpan TotalDuration { get; init; }
        /// <summary>
        /// An empty result set counts as not successful; without the TotalTableCount check, All()
        /// on no tables would return true.
        /// </summary>
        public bool AllSuccessful =>
            TotalTableCount > 0 && VendorResults.Values.SelectMany(r => r).All(r => r.Success);

        public int TotalRecordsSynced =>
            VendorResults.Values.SelectMany(r => r).Sum(r => r.RecordsSynced);

        public int TotalTableCount =>
            VendorResults.Values.Sum(v => v.Count);

        public int SuccessfulTableCount =>
            VendorResults.Values.SelectMany(r => r).Count(r => r.Success);

        /// <summary>
        /// Successful plus failed always equals TotalTableCount, because every result is counted as
        /// one or the other.
        /// </summary>
        public int FailedTableCount =>
            VendorResults.Values.SelectMany(r => r).Count(r => !r.Success);

        /// <summary>
        /// Tables whose statistics were unavailable on the source and whose record count
        /// could not be determined. These show 📄 in the sync summary.
        /// </summary>
        public IReadOnlyList<string> UnrecordedTables =>
            [.. VendorResults.Values.SelectMany(r => r)
                .Where(r => r.StatisticsUnavailable).Select(r => r.TableName)];
    }
}
