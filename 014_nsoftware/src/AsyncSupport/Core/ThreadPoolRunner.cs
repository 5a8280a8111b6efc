using System;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>Runs work on the thread pool (a listener's accept loop).</summary>
	internal static class ThreadPoolRunner
	{
		public static Task Run(Func<Task> work) { return Task.Run(work); }
		/// <summary>Starts a connection's own worker thread.</summary>
		public static void StartThread(System.Threading.Thread worker) { worker.Start(); }
	}
}
