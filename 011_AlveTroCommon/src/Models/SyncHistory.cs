using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Tracks table synchronization history for incremental sync operations.
    /// Records each sync attempt with timing, record counts, and error information.
    /// </summary>
    [Table("SyncHistory")]
    public class SyncHistory
    {
        /// <summary>
        /// Primary key - auto-incrementing ID
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        /// <summary>
        /// Name of the table that was synchronized
        /// </summary>
        [Required]
        [MaxLength(256)]
        public string TableName { get; set; } = string.Empty;

        /// <summary>
        /// When the sync operation started (UTC)
        /// </summary>
        [Required]
        public DateTime SyncStartTime { get; set; }

        /// <summary>
        /// When the sync operation completed (UTC, NULL if in progress)
        /// </summary>
        public DateTime? SyncEndTime { get; set; }

        /// <summary>
        /// Status of sync operation: InProgress, Success, Failed, Cancelled
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Status { get; set; } = "InProgress";

        /// <summary>
        /// ROWVERSION value at start of sync (as hex string for readability)
        /// </summary>
        [MaxLength(20)]
        public string StartingRowVersionHex { get; set; }

        /// <summary>
        /// ROWVERSION value at end of sync (as hex string)
        /// </summary>
        [MaxLength(20)]
        public string EndingRowVersionHex { get; set; }

        /// <summary>
        /// Minimum ROWVERSION value actually synced (for incremental detection)
        /// </summary>
        [MaxLength(20)]
        public string MinRowVersionSyncedHex { get; set; }

        /// <summary>
        /// Maximum ROWVERSION value actually synced (for incremental detection)
        /// </summary>
        [MaxLength(20)]
        public string MaxRowVersionSyncedHex { get; set; }

        /// <summary>
        /// Total records processed from source
        /// </summary>
        public int RecordsProcessed { get; set; } = 0;

        /// <summary>
        /// Records inserted into destination
        /// </summary>
        public int? RecordsInserted { get; set; } = null;

        /// <summary>
        /// Records updated in destination
        /// </summary>
        public int? RecordsUpdated { get; set; } = null;

        /// <summary>
        /// Records deleted from destination
        /// </summary>
        public int? RecordsDeleted { get; set; } = null;

        /// <summary>
        /// Tombstone records kept for versioning (soft deletes)
        /// </summary>
        public int? TombstonesKept { get; set; } = null;

        /// <summary>
        /// Total destination table row count before sync
        /// </summary>
        public long? TotalRowsBefore { get; set; } = null;

        /// <summary>
        /// Total destination table row count after sync
        /// </summary>
        public long? TotalRowsAfter { get; set; } = null;

        /// <summary>
        /// Duration of sync in milliseconds
        /// </summary>
        public long? DurationMs { get; set; } = null;

        /// <summary>
        /// Batch count (if batched/paginated)
        /// </summary>
        public int? BatchCount { get; set; } = null;

        /// <summary>
        /// Batch size used for pagination
        /// </summary>
        public int? BatchSize { get; set; } = null;

        /// <summary>
        /// Source filter applied to query
        /// </summary>
        [MaxLength(1000)]
        public string SourceFilter { get; set; }

        /// <summary>
        /// Error message if sync failed
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Detailed exception information (if any)
        /// </summary>
        public string ExceptionDetails { get; set; }

        /// <summary>
        /// Computer name that performed the sync
        /// </summary>
        [MaxLength(256)]
        public string MachineName { get; set; }

        /// <summary>
        /// User name that performed the sync
        /// </summary>
        [MaxLength(256)]
        public string UserName { get; set; }

        /// <summary>
        /// Application version performing sync
        /// </summary>
        [MaxLength(50)]
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Whether schema was recreated during sync
        /// </summary>
        public bool SchemaRecreated { get; set; } = false;

        /// <summary>
        /// Whether this is an incremental sync (true) or full sync (false)
        /// </summary>
        public bool IsIncrementalSync { get; set; }

        /// <summary>
        /// Optional JSON metadata with additional sync details
        /// </summary>
        public string Metadata { get; set; }

        /// <summary>
        /// Calculated net change: TotalRowsAfter - TotalRowsBefore
        /// </summary>
        [NotMapped]
        public long? NetChange => 
            (TotalRowsAfter.HasValue && TotalRowsBefore.HasValue)
                ? TotalRowsAfter.Value - TotalRowsBefore.Value
                : null;

        /// <summary>
        /// Calculated records per second
        /// </summary>
        [NotMapped]
        public double? RecordsPerSecond =>
            (DurationMs.HasValue && DurationMs.Value > 0)
                ? RecordsProcessed / (DurationMs.Value / 1000.0)
                : null;

        /// <summary>
        /// Sync duration as formatted TimeSpan
        /// </summary>
        [NotMapped]
        public string DurationDisplay =>
            DurationMs.HasValue
                ? TimeSpan.FromMilliseconds(DurationMs.Value).ToString(@"hh\:mm\:ss\.fff")
                : "N/A";
    }

    /// <summary>
    /// Summary view of a table's sync history (last sync info)
    /// </summary>
    public class SyncHistorySummary
    {
        /// <summary>
        /// Matches SyncHistory.TableName for the table this summary covers.
        /// </summary>
        public string TableName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty; // Nice name for UI
        /// <summary>
        /// Holds the status text of the last recorded attempt.
        /// </summary>
        public string Status { get; set; } = string.Empty; // InProgress, Success, Failed
        public DateTime LastSyncDate { get; set; }
        public long RecordCount { get; set; }
        /// <summary>
        /// Flags the last attempt separately from Status, with its error text in LastAttemptError;
        /// the error is empty when nothing is set.
        /// </summary>
        public bool LastAttemptFailed { get; set; }
        public string LastAttemptError { get; set; } = string.Empty;
    }
}
