using System;
using System.Threading.Tasks;
using DevExpress.Mvvm;

namespace AlveTro.Services.Headless
{
    /// <summary>
    /// DevExpress <see cref="IDispatcherService"/> for headless (no-UI-thread)
    /// hosts. On a background host there is no WPF dispatcher, so this inline
    /// executor is used instead — Invoke/BeginInvoke run the action
    /// synchronously on the calling thread.
    /// </summary>
    public sealed class HeadlessDispatcherService : IDispatcherService
    {
        public void Invoke(Action action) => action();

        public Task BeginInvoke(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        public Task BeginInvoke(Delegate method, params object[] args)
        {
            // DynamicInvoke wraps any exception in TargetInvocationException, which is thrown
            // synchronously instead of being captured in the task.
            method.DynamicInvoke(args);
            return Task.CompletedTask;
        }
    }
}
