using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ScpIO
{
	/// <summary>
	/// The engine's untyped list.
	/// </summary>
	internal class ObjectList : ArrayList
	{
		public ObjectList() { }
		public ObjectList(int capacity) : base(capacity) { }
		public ObjectList(ICollection items) : base(items) { }

		public void Insert(object item, int index) { base.Insert(index, item); }
		public void InsertAt(object item, int index) { base.Insert(index, item); }
		public void SetAt(object item, int index) { this[index] = item; }
		public void RemoveItem(object item) { Remove(item); }
		public void AddItem(object item) { Add(item); }
		public object GetAt(int index) { return this[index]; }
		public int GetCount() { return Count; }
	}

	/// <summary>
	/// Array copies and clocks.
	/// </summary>
	internal static class ArrayHelper
	{
		private static int idCounter;

		public static void Copy(Array source, int sourceIndex, Array target, int targetIndex, int length)
		{
			Array.Copy(source, sourceIndex, target, targetIndex, length);
		}

		/// <summary>Milliseconds since 1970-01-01 UTC.</summary>
		public static long CurrentTimeMillis() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
		public static long NowMillis() { return CurrentTimeMillis(); }

		/// <summary>A process-wide counter, as text, to keep generated ids unique.</summary>
		public static string NextId() { return Interlocked.Increment(ref idCounter).ToString(); }
	}

	/// <summary>
	/// Turns event bytes into text with the event's charset.
	/// </summary>
	internal static class ByteTextConverter
	{
		public static string BytesToString(byte[] data, string charset) { return AeadCiphers.BufferHelper.GetString(data, charset); }
		public static string DecodeBytes(byte[] data, string charset) { return BytesToString(data, charset); }
		public static string Decode(byte[] data, string charset) { return BytesToString(data, charset); }
		public static string ToText(byte[] data, string charset) { return BytesToString(data, charset); }
		public static string GetConvertCodepage(byte[] data, string charset) { return BytesToString(data, charset); }
		public static byte[] StringToBytes(string text, string charset) { return AeadCiphers.BufferHelper.GetBytes(text, charset); }
		public static string GetString(byte[] data, string charset) { return BytesToString(data, charset); }
		public static byte[] GetBytes(string text, string charset) { return StringToBytes(text, charset); }
	}

	/// <summary>
	/// A text builder whose Append/AppendValue calls chain.
	/// </summary>
	internal partial class HexDumpBuilder
	{
		private readonly StringBuilder sb = new StringBuilder();

		public HexDumpBuilder Append(string text) { sb.Append(text); return this; }
		public HexDumpBuilder Append(char c) { sb.Append(c); return this; }
		public HexDumpBuilder AppendValue(object value) { sb.Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); return this; }
		public int Length { get { return sb.Length; } }
		public string Build() { return sb.ToString(); }
		public string GetText() { return sb.ToString(); }
		public string ToText() { return sb.ToString(); }
		public override string ToString() { return sb.ToString(); }
	}
}

namespace AeadCiphers
{
	using ScpIO;

	/// <summary>
	/// Monitor, hashtable and file-system helpers. Wait and the pulse calls take the lock
	/// themselves when the caller does not hold it.
	/// </summary>
	internal static partial class ThreadWaiter
	{
		public static void Wait(object syncRoot, int milliseconds)
		{
			if (Monitor.IsEntered(syncRoot))
				Monitor.Wait(syncRoot, milliseconds);
			else
				lock (syncRoot) Monitor.Wait(syncRoot, milliseconds);
		}

		public static void PulseAll(object syncRoot) { lock (syncRoot) Monitor.PulseAll(syncRoot); }
		public static void NotifyAll(object syncRoot) { PulseAll(syncRoot); }
		public static void Notify(object syncRoot) { PulseAll(syncRoot); }
		public static void WakeAll(object syncRoot) { PulseAll(syncRoot); }

		public static Thread CurrentThread() { return Thread.CurrentThread; }

		public static void Put(Hashtable table, object key, object value) { lock (table.SyncRoot) table[key] = value; }
		public static object Get(Hashtable table, object key) { return key == null ? null : table[key]; }
		public static object GetValue(Hashtable table, object key) { return Get(table, key); }
		public static void Remove(Hashtable table, object key) { lock (table.SyncRoot) table.Remove(key); }
		public static bool ContainsKey(Hashtable table, object key) { return key != null && table.ContainsKey(key); }
		public static int Count(Hashtable table) { return table.Count; }

		/// <summary>
		/// Enumerates a snapshot of the keys, so callers may change the table while iterating.
		/// </summary>
		public static IEnumerator Keys(Hashtable table)
		{
			lock (table.SyncRoot) return new ArrayList(table.Keys).GetEnumerator();
		}

		public static IEnumerator GetKeys(Hashtable table) { return Keys(table); }
		public static IEnumerator GetKeyEnumerator(Hashtable table) { return Keys(table); }
		public static IEnumerator Enumerate(ICollection items) { return new ArrayList(items).GetEnumerator(); }

		public static void BlockCopy(Array source, int sourceIndex, Array target, int targetIndex, int length) { Array.Copy(source, sourceIndex, target, targetIndex, length); }
		public static void CopyArray(Array source, int sourceIndex, Array target, int targetIndex, int length) { Array.Copy(source, sourceIndex, target, targetIndex, length); }
		public static void CopyBytes(Array source, int sourceIndex, Array target, int targetIndex, int length) { Array.Copy(source, sourceIndex, target, targetIndex, length); }

		public static bool FileExists(string path) { return File.Exists(path); }

		/// <summary>A path relative to a base directory, made absolute.</summary>
		public static string ResolvePath(string basePath, string path)
		{
			return Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(basePath) ? "." : basePath, path));
		}

		/// <summary>The addresses a host name resolves to; nothing when it does not resolve.</summary>
		public static string[] ResolveHostAddresses(string host)
		{
			try
			{
				IPAddress[] addresses = Dns.GetHostAddresses(host);
				string[] result = new string[addresses.Length];
				for (int i = 0; i < addresses.Length; i++) result[i] = addresses[i].ToString();
				return result;
			}
			catch (SocketException)
			{
				return new string[0];
			}
		}

		/// <summary>The remote address of a connected socket.</summary>
		public static string GetRemoteAddress(Socket socket)
		{
			IPEndPoint ep = socket.RemoteEndPoint as IPEndPoint;
			return ep == null ? "" : (ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address).ToString();
		}

		/// <summary>The remote port of a connected socket.</summary>
		public static int GetRemotePort(Socket socket)
		{
			IPEndPoint ep = socket.RemoteEndPoint as IPEndPoint;
			return ep == null ? 0 : ep.Port;
		}
	}

	internal static class CollectionHelper
	{
		public static object Last(ObjectList list) { return list[list.Count - 1]; }
	}

	/// <summary>
	/// A growable byte buffer read from the front: append at the end, take and remove from the
	/// start.
	/// </summary>
	internal partial class ByteQueue2
	{
		private byte[] data = new byte[256];
		private int count;
		private bool blocked;

		private void Ensure(int extra)
		{
			if (count + extra <= data.Length) return;
			int size = data.Length;
			while (size < count + extra) size *= 2;
			Array.Resize(ref data, size);
		}

		public int GetLength() { return count; }
		public int Length() { return count; }

		/// <summary>Replaces the contents with the given bytes.</summary>
		public void Replace(byte[] source)
		{
			count = 0;
			Append(source);
		}

		public void Write(byte[] source, int offset, int length)
		{
			Ensure(length);
			Buffer.BlockCopy(source, offset, data, count, length);
			count += length;
		}

		public void Append(byte[] source) { if (source != null) Write(source, 0, source.Length); }
		public void Append(byte[] source, int offset, int length) { Write(source, offset, length); }
		public void AppendSegment(byte[] source, int offset, int length) { Write(source, offset, length); }
		public void AppendRange(byte[] source, int offset, int length) { Write(source, offset, length); }
		public void AppendString(string text) { Append(BufferHelper.GetBytes(text)); }

		public void Add(byte b)
		{
			Ensure(1);
			data[count++] = b;
		}

		public void AppendByte(int b) { Add((byte)b); }

		public byte ByteAt(int index) { return data[index]; }

		/// <summary>The underlying array; only the first GetLength() bytes are data.</summary>
		public byte[] GetBuffer() { return data; }

		public byte[] ToArray() { return BufferHelper.Copy(data, 0, count); }

		/// <summary>Bytes from start up to (not including) end.</summary>
		public byte[] Slice(int start, int end) { return BufferHelper.Copy(data, start, end - start); }

		public string ToHexString() { return BufferHelper.ToHexString(data, 0, count, false); }

		public void Clear() { count = 0; }

		/// <summary>Removes the bytes from start up to end and returns this buffer.</summary>
		public ByteQueue2 Remove(int start, int end)
		{
			end = Math.Min(end, count);
			if (end > start)
			{
				Buffer.BlockCopy(data, end, data, start, count - end);
				count -= end - start;
			}
			return this;
		}

		/// <summary>
		/// Trims the buffer down to the given latest chunk, so a rolling window of output does
		/// not grow without bound.
		/// </summary>
		public void KeepTail(byte[] source)
		{
			count = 0;
			Append(source);
		}

		public void SetBlocked(bool value) { blocked = value; }
		public bool IsBlocked() { return blocked; }

		public static bool BytesEqual(byte[] a, byte[] b) { return BufferHelper.BytesEqual(a, b); }

		public static bool RangeEquals(byte[] a, int aOffset, byte[] b, int bOffset, int length)
		{
			if (a == null || b == null || a.Length - aOffset < length || b.Length - bOffset < length) return false;
			return a.AsSpan(aOffset, length).SequenceEqual(b.AsSpan(bOffset, length));
		}

		public static bool RegionEquals(byte[] a, int aOffset, byte[] b, int bOffset, int length) { return RangeEquals(a, aOffset, b, bOffset, length); }

		public int IndexOf(byte[] pattern) { return IndexOf(ToArray(), pattern); }

		public static int IndexOf(byte[] data, byte[] pattern)
		{
			if (data == null || pattern == null) return -1;
			return data.AsSpan().IndexOf(pattern);
		}

		public static bool EndsWith(byte[] data, byte[] pattern)
		{
			if (data == null || pattern == null) return false;
			return data.AsSpan().EndsWith(pattern);
		}

		/// <summary>True when the pattern occurs anywhere in the data.</summary>
		public static bool Contains(byte[] data, byte[] pattern) { return IndexOf(data, pattern) >= 0; }
	}

	/// <summary>
	/// Splits text into tokens on any of the delimiter characters; with returnDelimiters the
	/// delimiters come back as tokens of their own.
	/// </summary>
	internal class StringTokenizer
	{
		private readonly List<string> tokens = new List<string>();
		private int position;

		public StringTokenizer(string text, string delimiters, bool returnDelimiters)
		{
			StringBuilder current = new StringBuilder();
			foreach (char c in text ?? "")
			{
				if (delimiters.IndexOf(c) >= 0)
				{
					if (current.Length > 0) tokens.Add(current.ToString());
					current.Clear();
					if (returnDelimiters) tokens.Add(c.ToString());
				}
				else
				{
					current.Append(c);
				}
			}
			if (current.Length > 0) tokens.Add(current.ToString());
		}

		public bool HasMoreTokens() { return position < tokens.Count; }
		public string NextToken() { return tokens[position++]; }
	}

	/// <summary>
	/// A regular-expression test on text; the flags value 2 asks for case-insensitive matching.
	/// </summary>
	internal class RegexMatcher
	{
		private readonly Regex regex;

		public RegexMatcher(string pattern, int flags)
		{
			regex = new Regex(pattern, (flags & 2) != 0 ? RegexOptions.IgnoreCase : RegexOptions.None);
		}

		public bool IsMatch(string text) { return text != null && regex.IsMatch(text); }
	}

	internal static class TextEncoder
	{
		public static byte[] GetBytes(string text) { return BufferHelper.GetBytes(text); }
	}

	/// <summary>
	/// A list of int positions.
	/// </summary>
	internal class IndexList
	{
		private readonly List<int> items = new List<int>();

		public void Add(int value) { items.Add(value); }
		public int GetCount() { return items.Count; }
		public int GetAt(int index) { return items[index]; }
	}

	/// <summary>
	/// A read-only view over the keys of a map.
	/// </summary>
	internal class KeyCollection : ICollection<object>
	{
		private readonly ICollection keys;
		private readonly bool readOnly;

		public KeyCollection(ICollection keys, bool readOnly)
		{
			this.keys = keys;
			this.readOnly = readOnly;
		}

		public int Count { get { return keys.Count; } }
		public bool IsReadOnly { get { return readOnly; } }
		public void Add(object item) { throw new NotSupportedException("The key collection is read-only."); }
		public void Clear() { throw new NotSupportedException("The key collection is read-only."); }
		public bool Remove(object item) { throw new NotSupportedException("The key collection is read-only."); }

		public bool Contains(object item)
		{
			foreach (object k in keys) if (Equals(k, item)) return true;
			return false;
		}

		public void CopyTo(object[] array, int arrayIndex) { keys.CopyTo(array, arrayIndex); }

		public IEnumerator<object> GetEnumerator()
		{
			foreach (object k in keys) yield return k;
		}

		IEnumerator IEnumerable.GetEnumerator() { return keys.GetEnumerator(); }
	}

	/// <summary>
	/// Enumerates a list, passing each item through a converter (engine object to wrapper).
	/// </summary>
	internal class WrappingEnumerator : IEnumerator
	{
		private IEnumerator inner;
		private readonly ObjectConverter convert;

		public WrappingEnumerator(IEnumerator inner, ObjectConverter convert)
		{
			this.inner = inner;
			this.convert = convert;
		}

		public object Current
		{
			get
			{
				object o = inner.Current;
				return o == null ? null : convert(o);
			}
		}

		public bool MoveNext() { return inner.MoveNext(); }
		public void Reset() { inner.Reset(); }
	}

	/// <summary>
	/// Enumerates a dictionary, passing each value through a converter.
	/// </summary>
	internal class WrappingDictionaryEnumerator : IDictionaryEnumerator
	{
		private readonly IDictionaryEnumerator inner;
		private readonly ObjectConverter convert;

		public WrappingDictionaryEnumerator(IDictionaryEnumerator inner, ObjectConverter convert)
		{
			this.inner = inner;
			this.convert = convert;
		}

		public DictionaryEntry Entry { get { return new DictionaryEntry(inner.Key, Value); } }
		public object Key { get { return inner.Key; } }
		public object Value
		{
			get
			{
				object o = inner.Value;
				return o == null ? null : convert(o);
			}
		}

		public object Current { get { return Entry; } }
		public bool MoveNext() { return inner.MoveNext(); }
		public void Reset() { inner.Reset(); }
	}
}
