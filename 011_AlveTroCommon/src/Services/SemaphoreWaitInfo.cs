/*
 * Holds the state of one semaphore wait: which operation waited, when it started, was acquired and
 * was released, its timeout, and the key, thread and calling location; it only stores these
 * values.
 */
namespace AlveTro.Common.Services
{
    /// <summary>
    /// Tracks the current state of a semaphore wait operation.
    /// </summary>
    public class SemaphoreWaitInfo
    {
        public SqlOperationType OperationType { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Nullable, so a wait that never acquired or released can leave these unset.
        /// </summary>
        public DateTime? AcquiredTime { get; set; }
        public DateTime? ReleasedTime { get; set; }
        public TimeSpan TimeoutDuration { get; set; }
        public bool WasAcquired { get; set; }
        public string Key { get; set; } = string.Empty;
        public string ThreadId { get; set; } = string.Empty;
        public string CallerMemberName { get; set; }
        public string CallerFilePath { get; set; }
        public int CallerLineNumber { get; set; }
    }
}
