/*
 * Queues an async delegate on a DevExpress dispatcher service and awaits it inside the queued
 * lambda, so any exception is caught and written to the console rather than left to escape the
 * callback.
 */
using DevExpress.Mvvm;
namespace AlveTro.Extensions;

public static class DispatcherServiceExtensions
{
    public static void BeginInvokeAsync(this IDispatcherService dispatcherService, Func<Task> asyncAction)
    {
        dispatcherService.BeginInvoke(async () =>
        {
            try
            {
                await asyncAction();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DispatcherService async error: {ex}");
            }
        });
    }
}
