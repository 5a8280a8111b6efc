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
		public static void _04(Hashtable table, object key, object value) { AeadCiphers.ThreadWaiter.Put(table, key, value); }
		public static bool _9nE(string path) { return AeadCiphers.ThreadWaiter.FileExists(path); }
		public static object _c3B(Hashtable table, object key) { return AeadCiphers.ThreadWaiter.Get(table, key); }
		public static IEnumerator _fGc(Hashtable table) { return AeadCiphers.ThreadWaiter.Keys(table); }
		public static int _srf(Hashtable table) { return AeadCiphers.ThreadWaiter.Count(table); }

		// A server's connection and channel maps (ConcurrentDictionary): get (null when absent),
		// put, remove, and a snapshot of the keys or values to walk while the map changes.
		public static V Get<K, V>(System.Collections.Concurrent.ConcurrentDictionary<K, V> map, K key) where V : class
		{
			V value;
			return key != null && map.TryGetValue(key, out value) ? value : null;
		}
		public static void Put<K, V>(System.Collections.Concurrent.ConcurrentDictionary<K, V> map, K key, V value) { map[key] = value; }
		public static void Remove<K, V>(System.Collections.Concurrent.ConcurrentDictionary<K, V> map, K key)
		{
			V removed;
			if (key != null) map.TryRemove(key, out removed);
		}
		public static IEnumerator Keys<K, V>(System.Collections.Concurrent.ConcurrentDictionary<K, V> map) { return Enumerate((ICollection)map.Keys); }
		public static IEnumerator _geB(ICollection items) { return AeadCiphers.ThreadWaiter.Enumerate(items); }
		/// <summary>The addresses a host name resolves to; none when it does not resolve.</summary>
		public static System.Net.IPAddress[] GetHostAddresses(string host)
		{
			try { return System.Net.Dns.GetHostAddresses(host); }
			catch (System.Net.Sockets.SocketException) { return new System.Net.IPAddress[0]; }
			catch (ArgumentException) { return new System.Net.IPAddress[0]; }
		}
		/// <summary>The remote address of an accepted socket.</summary>
		public static string _8X(System.Net.Sockets.Socket socket) { return AeadCiphers.ThreadWaiter.GetRemoteAddress(socket); }
		/// <summary>The remote port of an accepted socket.</summary>
		public static int _bEF(System.Net.Sockets.Socket socket) { return AeadCiphers.ThreadWaiter.GetRemotePort(socket); }
	}
}
