using System;

namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// Snapshot of a background job's lifecycle state, suitable for
    /// serialization or returning from a status query.
    /// </summary>
    /// <remarks>
    /// SAFETY: Message should be a redacted, short summary.
    /// NEVER assign raw exception messages or log content here — they may contain
    /// connection strings with credentials.
    /// </remarks>
    public sealed class BackgroundJobStatusRecord
    {
        public BackgroundJobType JobType { get; set; }
        public BackgroundJobState State { get; set; }
        /// <summary>
        /// Free-form phase label; the enum types give no set of allowed values for it.
        /// </summary>
        public string CurrentPhase { get; set; }
        public int ProgressCurrent { get; set; }
        public int ProgressTotal { get; set; }
        /// <summary>
        /// Keep this a short redacted summary, because raw exception text can carry connection
        /// strings.
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Null when no process has been recorded for the job.
        /// </summary>
        public int? ProcessId { get; set; }
        public BackgroundJobOwnerKind? TriggeredBy { get; set; }
        public DateTime? StartedUtc { get; set; }
        /// <summary>
        /// Null until the job has finished.
        /// </summary>
        public DateTime? FinishedUtc { get; set; }
        public DateTime? HeartbeatUtc { get; set; }
        public string SidesRefreshed { get; set; }
        public bool IsDestructivePhase { get; set; }

        /// <summary>
        /// True while the job is running and its last heartbeat is younger than
        /// <paramref name="staleAfter"/>; a running job that stopped beating (its process died) is
        /// stale, as the job lock treats it.
        /// </summary>
        public bool IsLive(TimeSpan staleAfter)
        {
            return State == BackgroundJobState.Running
                && HeartbeatUtc.HasValue
                && DateTime.UtcNow - HeartbeatUtc.Value < staleAfter;
        }
    }
}
