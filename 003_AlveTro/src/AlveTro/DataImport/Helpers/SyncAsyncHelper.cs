using System;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Helpers;

public static class SyncAsyncHelper
{
    /// <summary>
    /// Blocks until the asynchronous work finishes and returns its result. The work starts on the
    /// thread pool, so a caller holding a UI or other single-threaded context cannot deadlock on
    /// its own continuation; an exception surfaces unwrapped, as with await.
    /// </summary>
    public static T RunSync<T>(Func<Task<T>> work)
    {
        return Task.Run(work).GetAwaiter().GetResult();
    }
}
