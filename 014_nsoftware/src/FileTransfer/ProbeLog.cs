/*
 * Writes timestamped diagnostic lines tagged with thread id and category, but only when the
 * NSOFTWARE_ACS_PROBE environment variable is set. The first Log call picks the sink under a lock.
 * A "mem:" prefix buffers lines in a queue that is written to the named file at process exit. Any
 * other value truncates and opens that file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FileTransfer
{
	internal static class ProbeLog
	{
		static readonly object _syncRoot = new object();
		static StreamWriter _writer;
		static Stopwatch _stopwatch;
		static bool _initialized;
		static ConcurrentQueue<string> _memoryQueue;
		static string _memoryPath;

		public static void Log(string category, string message)
		{
			if (!_initialized)
			{
				lock (_syncRoot)
				{
					if (!_initialized)
					{
						string target = null;
						try { target = Environment.GetEnvironmentVariable("NSOFTWARE_ACS_PROBE"); } catch { }
						if (!string.IsNullOrEmpty(target))
						{
							try
							{
								if (target.StartsWith("mem:", StringComparison.Ordinal))
								{
									_memoryPath = target.Substring(4);
									_memoryQueue = new ConcurrentQueue<string>();
									AppDomain.CurrentDomain.ProcessExit += (_, __) => { try { File.WriteAllLines(_memoryPath, _memoryQueue.ToArray()); } catch { } };
								}
								else
								{
									_writer = new StreamWriter(target, false) { AutoFlush = true };
								}
								_stopwatch = Stopwatch.StartNew();
							}
							catch { _writer = null; _memoryQueue = null; }
						}
						// Set even when setup failed, so the variable is read only once and later
						// calls skip the lock.
						_initialized = true;
					}
				}
			}
			var queue = _memoryQueue;
			// Memory entries use raw stopwatch ticks padded to 12 digits, file entries use
			// milliseconds padded to 8; the concurrent queue needs no lock.
			if (queue != null) { queue.Enqueue(_stopwatch.ElapsedTicks.ToString("D12") + " [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] " + category + " | " + message); return; }
			var writer = _writer;
			if (writer == null) return;
			var elapsed = _stopwatch.ElapsedMilliseconds;
			var threadId = Thread.CurrentThread.ManagedThreadId;
			lock (_syncRoot)
			{
				try { writer.WriteLine(elapsed.ToString("D8") + " [" + threadId.ToString() + "] " + category + " | " + message); }
				catch { }
			}
		}
	}
}
