/*
 * Routes a Debouncer callback onto a WPF Dispatcher, so the given action runs on that dispatcher's
 * thread at ApplicationIdle priority.
 */
using AlveTro.Common.Helper;
using System;
using System.Windows.Threading;

namespace AlveTro.Common
{
    public static class DebouncerExtensions
    {
        public static void DebounceUi(
            this Debouncer debouncer,
            Dispatcher dispatcher,
            ProgressActionEventArgs args,
            Action<ProgressActionEventArgs> action)
        {
            debouncer.Debounce(args, a =>
            {
                // A null dispatcher means the action never runs.
                dispatcher?.BeginInvoke(() => action(a), DispatcherPriority.ApplicationIdle);
            });
        }
    }
}
