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
		/// <summary>The addresses a host name resolves to; none when it does not resolve.</summary>
		public static System.Net.IPAddress[] GetHostAddresses(string host)
		{
			try { return System.Net.Dns.GetHostAddresses(host); }
			catch (System.Net.Sockets.SocketException) { return new System.Net.IPAddress[0]; }
			catch (ArgumentException) { return new System.Net.IPAddress[0]; }
		}
	}
}
