using System;
using System.Collections.Generic;
using System.Threading;

namespace AlveTro.Common.Services
{
    /// <summary>
    /// Represents the result of a semaphore wait operation using IDisposable pattern
    /// </summary>
    public class SemaphoreWaitResult : IDisposable
    {
        /// <summary>
        /// Null when there is nothing to release; Dispose then only marks the result disposed.
        /// </summary>
        private readonly Action? _releaseAction;
        private bool _disposed;

        /// <summary>
        /// Whether the lock was successfully acquired
        /// </summary>
        public bool Acquired { get; }
        
        /// <summary>
        /// The semaphore being used (may be null for timeout cases)
        /// </summary>
        public SemaphoreSlim? Semaphore { get; }

        /// <summary>
        /// Pass acquired=false for a timeout; Dispose will then never run the release action, even
        /// when one is supplied.
        /// </summary>
        public SemaphoreWaitResult(bool acquired, SemaphoreSlim? semaphore, Action? releaseAction = null)
        {
            Acquired = acquired;
            Semaphore = semaphore;
            _releaseAction = releaseAction;
        }

        public void Dispose()
        {
            // Releases only when the wait succeeded, so a timed-out result never releases a slot
            // it does not hold.
            if (!_disposed && Acquired)
            {
                _releaseAction?.Invoke();
                // Set after the release, so a second Dispose is a no-op, while a release that
                // throws leaves this false and a later Dispose tries again.
                _disposed = true;
            }
        }

    }
    
    /// <summary>
    /// Represents statistics for semaphore usage across different operations
    /// </summary>
    public class SemaphoreStatistics
    {
        /// <summary>
        /// Total number of semaphores being tracked
        /// </summary>
        public int TotalSemaphores { get; set; }
        
        /// <summary>
        /// Number of currently active wait operations
        /// </summary>
        public int ActiveWaits { get; set; }
        
        /// <summary>
        /// Total number of successful semaphore acquisitions
        /// </summary>
        public long TotalAcquisitions { get; set; }
        
        /// <summary>
        /// Total number of timeout occurrences
        /// </summary>
        public long TotalTimeouts { get; set; }
        
        /// <summary>
        /// Average wait time in milliseconds across all completed waits
        /// </summary>
        public double AverageWaitTimeMs { get; set; }
        
        /// <summary>
        /// Total number of completed wait operations
        /// </summary>
        public int CompletedWaits { get; set; }
        
        /// <summary>
        /// Dictionary containing statistics grouped by operation type
        /// </summary>
        public Dictionary<string, OperationTypeStats> OperationTypeStatistics { get; set; } 
            = new Dictionary<string, OperationTypeStats>();
    }
    
    /// <summary>
    /// Represents statistics for a specific operation type
    /// </summary>
    public class OperationTypeStats
    {
        /// <summary>
        /// Number of operations of this type
        /// </summary>
        public int Count { get; set; }
        
        /// <summary>
        /// Number of timeouts for this operation type
        /// </summary>
        public int TimeoutCount { get; set; }
        
        /// <summary>
        /// Average wait time in milliseconds for this operation type
        /// </summary>
        public double AverageWaitMs { get; set; }
    }

}
