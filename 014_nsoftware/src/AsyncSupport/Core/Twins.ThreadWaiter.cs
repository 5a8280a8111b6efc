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
		public static void _ND(object syncRoot) { _bfE(syncRoot); }
			/// <summary>The id of the running thread (an operation compares it with the one it started on).</summary>
		public static object _pcC() { return Environment.CurrentManagedThreadId; }
		public static System.Collections.IEnumerator GetEnumerator(System.Collections.ICollection items) { return Enumerate(items); }
}
}
