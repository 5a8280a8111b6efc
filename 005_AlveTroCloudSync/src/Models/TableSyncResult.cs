namespace AlveTro.CloudSync.Models
{
    /// <summary>
    /// Outcome of one table's copy. Only TableName stays settable after construction; every other
    /// member is init-only.
    /// </summary>
    public class TableSyncResult
    {
        public string TableName { get; set; } = string.Empty;
        public bool Success { get; init; }
        public int RecordsSynced { get; init; }
        public TimeSpan Duration { get; init; }
        /// <summary>
        /// Columns of the key picked for this table; order follows the index key order.
        /// </summary>
        public string[] KeyColumns { get; init; }
        public bool IsIdentityKey { get; init; } = false;
        public bool SchemaRecreated { get; init; } = false;
        /// <summary>
        /// ErrorMessage and StackTrace are read from this, so both are null whenever Error is null.
        /// </summary>
        public Exception Error { get; init; }
        // Backwards-compat helpers (read-only)
        public string ErrorMessage => Error?.Message;
        public string StackTrace => Error?.StackTrace;
        public DateTime? FailureTimestamp { get; init; }
        public string FailurePhase { get; init; }
        /// <summary>True when this table's cloud RowVersionTracking was reset (rowversion went backwards)
        /// so the next sync re-reconciled it. Treat as informational — the data is mid-repair.</summary>
        public bool ResyncTriggered { get; init; } = false;
        /// <summary>True when the source has no statistics and the key probe limit was hit,
        /// so the record count could not be determined. Not an error — sync continues.</summary>
        public bool StatisticsUnavailable { get; init; } = false;

        /// <summary>
        /// True when the table FAILED because the cloud/SQL Server was unreachable (timeout,
        /// connection loss) rather than a genuine data problem. The sync aborts on the first
        /// table that sees this so we don't wait out a 20-30 minute timeout on every remaining
        /// table. Retry Failed Tables re-attempts these once the server is back.
        /// </summary>
        public bool IsConnectivityFailure { get; init; } = false;
        // Count validation — compares source vs local for not-deleted rows only
        public long? CloudActiveCount { get; init; }   // active (not-deleted) rows on cloud
        /// <summary>
        /// Both counts are nullable, so null means no count was taken, which is not the same as a
        /// count of zero.
        /// </summary>
        public long? LocalActiveCount { get; init; }   // active (not-deleted) rows after sync
    }
}
