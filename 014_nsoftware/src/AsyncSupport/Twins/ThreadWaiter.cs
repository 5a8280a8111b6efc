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
		public static void _QmE(Array source, int sourceIndex, Array target, int targetIndex, int length) { BlockCopy(source, sourceIndex, target, targetIndex, length); }
		public static void _04(Hashtable table, object key, object value) { AeadCiphers.ThreadWaiter.Put(table, key, value); }
		public static bool _9nE(string path) { return AeadCiphers.ThreadWaiter.FileExists(path); }
		public static object _c3B(Hashtable table, object key) { return AeadCiphers.ThreadWaiter._0NC(table, key); }
		public static IEnumerator _fGc(Hashtable table) { return AeadCiphers.ThreadWaiter._PoB(table); }
		public static int _srf(Hashtable table) { return AeadCiphers.ThreadWaiter.Count(table); }
	}
}
