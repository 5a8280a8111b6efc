using System.Threading.Tasks;

namespace AeadCiphers
{
	/// <summary>The names the async channel classes use for members of ThreadWaiter (CollectionHelper).</summary>
	static partial class ThreadWaiter
	{
		/// <summary>Waits, off the caller's thread, until the lock object is signalled or the time is up.</summary>
		public static Task DelayAsync(object syncRoot, int milliseconds) { return Task.Run(() => Wait(syncRoot, milliseconds)); }
		public static void Signal(object syncRoot) { NotifyAll(syncRoot); }
	}
}
