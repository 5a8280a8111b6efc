using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CertificateModel
{
	/// <summary>The async engine's untyped list: the sync half's ObjectList.</summary>
	internal partial class AlgorithmList : ScpIO.ObjectList
	{
		public AlgorithmList() { }
		public AlgorithmList(int capacity) : base(capacity) { }
		public AlgorithmList(ICollection items) : base(items) { }

		/// <summary>Trims the list to count entries (a count at or past the end leaves it as it is).</summary>
		public void Truncate(int count)
		{
			if (count >= 0 && count < Count) RemoveRange(count, Count - count);
		}
	}

	/// <summary>A stream over an inner .NET stream: the sync half's StreamAdapter.</summary>
	internal partial class LocalFileStream : ScpIO.StreamAdapter
	{
		public LocalFileStream() { }
		public LocalFileStream(Stream inner) : base(inner) { }

		/// <summary>A component's .NET stream as a LocalFileStream (null stays null).</summary>
		public static new LocalFileStream FromStream(Stream stream) { return stream == null ? null : new LocalFileStream(stream); }
		public static LocalFileStream wrapStream(Stream stream) { return FromStream(stream); }
		/// <summary>A component's .NET stream as a LocalFileStream; a LocalFileStream is returned as it is.</summary>
		public static new LocalFileStream Wrap(Stream stream) { return stream as LocalFileStream ?? FromStream(stream); }
	}

	/// <summary>A local file or directory by path: the sync half's LocalFileInfo.</summary>
	internal partial class FilePath : ScpIO.LocalFileInfo
	{
		public FilePath(string path) : base(path) { }
		public FilePath(string directory, string name) : base(directory, name) { }
	}

	/// <summary>A local file opened for reading: the sync half's ReadOnlyFileStream, as a LocalFileStream.</summary>
	internal class LocalFileReader : LocalFileStream
	{
		internal LocalFileReader(ScpIO.LocalFileInfo file) : base(new ScpIO.ReadOnlyFileStream(file)) { }
		internal LocalFileReader(string fileName) : base(new ScpIO.ReadOnlyFileStream(fileName)) { }
	}

	/// <summary>A local file opened for writing: the sync half's WriteFileStream, as a LocalFileStream.</summary>
	internal class LocalFileWriter : LocalFileStream
	{
		internal LocalFileWriter(ScpIO.LocalFileInfo file) : base(new ScpIO.WriteFileStream(file)) { }
		internal LocalFileWriter(ScpIO.LocalFileInfo file, bool append) : base(new ScpIO.WriteFileStream(file, append)) { }
		internal LocalFileWriter(string name) : base(new ScpIO.WriteFileStream(name)) { }
		internal LocalFileWriter(string name, bool append) : base(new ScpIO.WriteFileStream(name, append)) { }
	}

	/// <summary>A chaining text builder: the sync half's HexDumpBuilder.</summary>
	internal partial class StringAccumulator : ScpIO.HexDumpBuilder
	{
	}

	/// <summary>Splits text at delimiters: the sync half's StringTokenizer.</summary>
	internal partial class StringTokenizer : AeadCiphers.StringTokenizer
	{
		public StringTokenizer(string text, string delimiters, bool returnDelimiters) : base(text, delimiters, returnDelimiters) { }
	}

	/// <summary>Clock and array-copy calls: the sync half's ArrayHelper.</summary>
	internal static class Clock
	{
		/// <summary>Milliseconds since 1970-01-01 UTC.</summary>
		public static long Now() { return ScpIO.ArrayHelper.CurrentTimeMillis(); }
		public static long GetTicks() { return Now(); }
		public static long NowMilliseconds() { return Now(); }

		public static void Copy(Array source, int sourceIndex, Array target, int targetIndex, int length)
		{
			ScpIO.ArrayHelper.Copy(source, sourceIndex, target, targetIndex, length);
		}
	}

	/// <summary>Event bytes to text and back with a charset: the sync half's ByteTextConverter.</summary>
	internal static class TextConverter
	{
		public static string BytesToString(byte[] data, string charset) { return ScpIO.ByteTextConverter.BytesToString(data, charset); }
		public static string DecodeString(byte[] data, string charset) { return BytesToString(data, charset); }
		public static string GetString(byte[] data, string charset) { return BytesToString(data, charset); }
		public static string Decode(byte[] data, string charset) { return BytesToString(data, charset); }
		public static byte[] StringToBytes(string text, string charset) { return ScpIO.ByteTextConverter.StringToBytes(text, charset); }
		public static byte[] Encode(string text, string charset) { return StringToBytes(text, charset); }
	}

	/// <summary>Runs a task to its end from synchronous code, or lets it run unobserved.</summary>
	internal static partial class TaskHelper
	{
		/// <summary>Waits for the task and rethrows its own exception, not an AggregateException.</summary>
		public static void RunSync(Task task)
		{
			task.GetAwaiter().GetResult();
		}

		public static void RunSynchronously(Task task) { RunSync(task); }

		/// <summary>Waits for the task and returns its result, rethrowing its own exception.</summary>
		public static T RunSync<T>(Task<T> task)
		{
			return task.GetAwaiter().GetResult();
		}

		/// <summary>Lets the task run on; a fault is observed so it is not rethrown later.</summary>
		public static void Forget(Task task)
		{
			if (task == null) return;
			task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
		}

	}

	/// <summary>Network defaults of the listeners.</summary>
	internal static class NetworkDefaults
	{
		/// <summary>The IPv4 any-address a listener falls back to when the dual-stack socket fails.</summary>
		public static IPAddress Ipv4AnyAddress() { return IPAddress.Any; }
	}
}
