/*
 * Awaits a task the caller does not wait on; any exception is logged when a logger is given,
 * otherwise discarded.
 */
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Helper;

public static class TaskExtensions
{
    public static async void FireAndForget( this Task task, ILogger? logger = null )
    {
        try
        {
            await task;
        }
        catch( Exception ex )
        {
            logger?.LogError( ex, "Unhandled exception in fire-and-forget task." );
        }
    }
}
