/*
 * Holds back an action until a burst of events pauses, but runs every Nth accepted event at once.
 * Events are first filtered by source name. Each accepted call cancels the pending delayed run
 * through the shared token source and then either schedules a new one or runs immediately.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Helper
{
    public class Debouncer : IDisposable
    {
        private CancellationTokenSource? _cts;
        private readonly TimeSpan _delay;
        private bool _disposed = false;
        /// <summary>
        /// Counts accepted calls since the last forced run.
        /// </summary>
        private int _suppressCounter = 0;
        private readonly int _forceEvery;

        private readonly HashSet<string> _allowedSources = new();

        public Debouncer(TimeSpan? delay = null, int forceEvery = 3)
        {
            _delay = delay ?? TimeSpan.FromMilliseconds(100);
            _forceEvery = forceEvery;
        }

        // Constructor that accepts a source name as a string
        public Debouncer(string name, TimeSpan? delay = null, int forceEvery = 3)
        {
            _delay = delay ?? TimeSpan.FromMilliseconds(100);
            _forceEvery = forceEvery;
            AddSourceListener(name); // Automatically adds the string as an allowed source
        }

        public void AddSourceListener(params string[] sourceNames)
        {
            foreach (var name in sourceNames)
                _allowedSources.Add(name);
        }

        public HashSet<string> AllowedSources => _allowedSources; // Exposes the set for external use

        public void RemoveSourceListener(params string[] sourceNames)
        {
            foreach (var name in sourceNames)
                _allowedSources.Remove(name);
        }

        /// <summary>
        /// Returns false only when the source is filtered out. An event with a null SourceName
        /// always passes.
        /// </summary>
        public bool Debounce(ProgressActionEventArgs args, System.Action<ProgressActionEventArgs> action)
        {
            // Only process actions for allowed sources
            if (args.SourceName != null && !_allowedSources.Contains(args.SourceName))
                return false;

            _suppressCounter++;

            // With the default of 3, call 2 cancels call 1's scheduled run. Call 3 cancels call
            // 2's run, invokes on the caller's thread and resets the count.
            if (_suppressCounter >= _forceEvery)
            {
                _suppressCounter = 0;
                _cts?.Cancel();
                action.Invoke(args);
                return true; // Force execution
            }

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            _ = Task.Delay(_delay).ContinueWith(t =>
            {
                // Skips the run if a later call cancelled it after the continuation was queued.
                if (!token.IsCancellationRequested)
                {
                    action.Invoke(args);
                }
            }, token);
            return true;
        }

        public void Cancel() => _cts?.Cancel();
        public void Dispose()
        {
            // After disposal the source set is empty, so any event with a non-null SourceName is
            // rejected.
            if (_disposed) return;

            _allowedSources.Clear();
            _cts?.Cancel();
            _cts?.Dispose();
            _disposed = true;
        }
    } 
    
}
