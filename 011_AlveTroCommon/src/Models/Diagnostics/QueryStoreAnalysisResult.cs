using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Models.Diagnostics
{
    /// <summary>
    /// Holds the results of a weekly automated Query Store analysis scan.
    /// </summary>
    public class QueryStoreAnalysisResult
    {
        /// <summary>
        /// Returns true if there are notable performance findings or missing indexes.
        /// </summary>
        public bool HasSignificantFindings => SlowQueries.Any(q => q.AvgDurationMs > 5000) || MissingIndexes.Any(i => i.ImpactScore > 1000);

        /// <summary>
        /// Collection of slow queries detected in the query store.
        /// </summary>
        public List<SlowQueryDetail> SlowQueries { get; set; } = [];

        /// <summary>
        /// Collection of missing index recommendations found in the DMVs.
        /// </summary>
        public List<MissingIndexRecommendation> MissingIndexes { get; set; } = [];
    }

    /// <summary>
    /// Represents details of a slow-running query retrieved from Query Store.
    /// </summary>
    public class SlowQueryDetail
    {
        /// <summary>
        /// A single query can appear in several rows if the scan reports it once per plan. Nothing
        /// here removes duplicates.
        /// </summary>
        public long QueryId { get; set; }

        public string? QueryText { get; set; }

        public int ExecutionCount { get; set; }

        /// <summary>
        /// Values above 5000 ms make HasSignificantFindings true.
        /// </summary>
        public double AvgDurationMs { get; set; }

        public double MaxDurationMs { get; set; }

        /// <summary>
        /// Reads are the average per execution, so multiply by ExecutionCount to get the total
        /// load.
        /// </summary>
        public long AvgLogicalReads { get; set; }
    }

    /// <summary>
    /// Represents details of a missing index suggestion found via sys.dm_db_missing_index_details.
    /// </summary>
    public class MissingIndexRecommendation
    {
        public string TableName { get; set; }

        /// <summary>
        /// These column lists stay null when the DMV reports no columns of that kind.
        /// </summary>
        public string? EqualityColumns { get; set; }

        public string? InequalityColumns { get; set; }

        public string? IncludedColumns { get; set; }

        /// <summary>
        /// Scores above 1000 make HasSignificantFindings true. Scores at or below 1000 are reported
        /// but are not treated as significant.
        /// </summary>
        public double ImpactScore { get; set; }

        public long UserSeeks { get; set; }

        /// <summary>
        /// Auto-generated CREATE INDEX statement for this recommendation.
        /// </summary>
        public string? CreateIndexStatement { get; set; }
    }

    /// <summary>
    /// Represents an index applied by the application's automated monitoring tool.
    /// </summary>
    public class ManagedIndex
    {
        /// <summary>
        /// Records indexes the tool created itself, so they can be told apart from indexes made any
        /// other way.
        /// </summary>
        public int Id { get; set; }

        public string TableName { get; set; }

        public string IndexName { get; set; }

        public string CreateStatement { get; set; }

        public System.DateTime CreatedDate { get; set; }

        /// <summary>
        /// Null means the index has not been rebuilt since it was created.
        /// </summary>
        public System.DateTime? LastRebuiltDate { get; set; }

        public string Source { get; set; }

        public bool IsEnabled { get; set; }
    }
}
