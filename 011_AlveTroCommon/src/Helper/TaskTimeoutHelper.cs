namespace AlveTro.Common.Helper
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public static class TaskTimeoutHelper
    {
        /// <summary>
        /// Awaits <paramref name="task"/> until it completes or <paramref name="timeout"/> elapses or
        /// <paramref name="cancellationToken"/> fires. Returns <c>true</c> if the task completed within the
        /// timeout, <c>false</c> otherwise. Designed as a cheap intermediate safety net between "no
        /// cancellation at all" and "one timeout CTS for the entire operation" so a 30-minute blob transfer
        /// can stall forever on a proxy/firewall without holding the UI.
        /// </summary>
        public static async Task<bool> WaitOrTimeoutAsync(Task task, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(task);

            if (await WonTheRaceAsync(task, timeout, cancellationToken).ConfigureAwait(false))
            {
                // Awaiting the already-finished task rethrows its exception or cancellation to the
                // caller, so a faulted task never reports as a clean true.
                await task.ConfigureAwait(false);
                return true;
            }

            return false;
        }

        /// <inheritdoc cref="WaitOrTimeoutAsync(Task, TimeSpan, CancellationToken)"/>
        public static async Task<(bool Completed, T? Result)> WaitOrTimeoutAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(task);

            if (await WonTheRaceAsync(task, timeout, cancellationToken).ConfigureAwait(false))
            {
                // As above, awaiting here passes on the task's fault instead of handing back a
                // default result.
                var result = await task.ConfigureAwait(false);
                return (true, result);
            }

            return (false, default);
        }

        /// <summary>
        /// Marks <paramref name="task"/>'s exception as observed so the runtime's unobserved-task-exception
        /// detector does not fire later when the GC collects a faulted task the caller abandoned. Use after
        /// a <see cref="WaitOrTimeoutAsync(Task, TimeSpan, CancellationToken)"/> timeout — without this the
        /// faulted task can produce an out-of-band async exception that crashes the process on
        /// finalizer-thread GC.
        /// </summary>
        public static void Observe(this Task task)
        {
            ArgumentNullException.ThrowIfNull(task);

            // The continuation only reads Exception, which marks the fault as observed; it runs
            // only for faulted tasks, so finished and cancelled tasks pay nothing.
            task.ContinueWith(
                static t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private static async Task<bool> WonTheRaceAsync(Task task, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // A task that has already completed wins without starting a timer, even when the token
            // is already cancelled.
            if (task.IsCompleted)
            {
                return true;
            }

            // Linking to the caller's token makes cancellation end the delay early, so a cancelled
            // wait returns false just as a timeout does.
            using var timerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var delayTask = Task.Delay(timeout, timerCts.Token);
            // WhenAny never throws for the losing task, so a fault in either task surfaces only
            // through the later await on the winner.
            var first = await Task.WhenAny(task, delayTask).ConfigureAwait(false);

            if (ReferenceEquals(first, task))
            {
                // The wins-the-race path: cancel the delay so its CancellationTokenRegistration on the linked CTS releases immediately rather than waiting for the timeout to expire.
                timerCts.Cancel();
                return true;
            }

            // Caller is about to dispose / abandon the task. Observe a potential later fault so a slow task
            // whose exception lands after we return doesn't trip the process-wide unobserved-exception path.
            task.Observe();
            return false;
        }
    }
}
