using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of ThreadWaiter.</summary>
	static partial class ThreadWaiter
	{
		public static void Clear(object syncRoot) { NotifyAll(syncRoot); }
		public static void SetValue(Hashtable table, object key, object value) { Put(table, key, value); }
		private static readonly AsyncLocal<object> operationContext = new AsyncLocal<object>();

		/// <summary>
		/// The context the calling code runs in (the sync twin's current thread): an object taken
		/// on first use and seen by the code that awaits from there, so an operation compares it
		/// with the one it started in.
		/// </summary>
		public static object GetCurrentContext()
		{
			object context = operationContext.Value;
			if (context == null)
			{
				context = new object();
				operationContext.Value = context;
			}
			return context;
		}
		public static void Add(Hashtable table, object key, object value) { Put(table, key, value); }
		public static void Pulse(object syncRoot) { PulseAll(syncRoot); }
		/// <summary>Wakes the code waiting on the object (Notify).</summary>
		public static void Set(object signal) { Notify(signal); }
		public static System.Threading.Tasks.Task ProcessEventsAsync(object syncRoot, int milliseconds) { return SleepAsync(syncRoot, milliseconds); }
		public static System.Collections.IEnumerator GetEnumerator(System.Collections.ICollection items) { return Enumerate(items); }
		/// <summary>The local port of a bound socket.</summary>
		public static int GetLocalPort(Socket socket) { return socket.LocalEndPoint is IPEndPoint ep ? ep.Port : 0; }
		/// <summary>The local address of a bound socket.</summary>
		public static string GetLocalAddress(Socket socket) { return socket.LocalEndPoint is IPEndPoint ep ? (ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address).ToString() : ""; }
		/// <summary>The default host of a listener: the machine's name.</summary>
		public static string GetHostName() { return Dns.GetHostName(); }
		/// <summary>Waits the given milliseconds for the state guarded by syncRoot to change.</summary>
		public static System.Threading.Tasks.Task SleepAsync(object syncRoot, int milliseconds) { return System.Threading.Tasks.Task.Delay(milliseconds); }
}
}
