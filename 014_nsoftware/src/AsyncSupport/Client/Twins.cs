using System;
using System.Threading;
using System.Threading.Tasks;

// The names the client engines (SftpSession2, ScpSession2, the shell sessions) use for members of
// the shared helper types, each forwarding to the member of the same role the sync twin calls.

namespace AeadCiphers
{
	partial class BufferHelper
	{
		/// <summary>Text to bytes and back, one character per byte as the sync twin stores terminal modes.</summary>
		public static byte[] GetRawBytes(string s) { return StringToBytes(s); }
		public static string GetRawString(byte[] b) { return BytesToString(b); }
		public static byte[] ToBytes(string s, string charset) { return GetBytes(s, charset); }
		public static string[] SplitToList(string s, string delimiter, bool trim, bool skipEmpty) { return SplitList(s, delimiter, trim, skipEmpty); }
		/// <summary>The escaped line end of the "newline" extension.</summary>
		public static byte[] Unescape(string s) { return GetBytes(s); }
	}

	partial class ByteQueue2
	{
		public void Advance(byte[] source) { KeepTail(source); }
	}

	partial class DateFormatter
	{
		public static DateFormatter EmptyBuffer() { return Now(); }
		public DateFormatter Init(int seconds) { return Start(seconds); }
	}

	partial class DirectoryEntry
	{
		public bool GetIsDir() { return IsDirectory(); }
		public bool GetIsLink() { return IsSymlink(); }
		public string GetName() { return GetFileName(); }
		public string GetRawText() { return GetEntryText(); }
		public long GetSize() { return GetFileSize(); }
		public string GetTime() { return GetModifiedTime(); }
		public void SetMode(int value) { SetPermissions(value); }
	}

	partial class DnReader
	{
	}

	partial class TransformFilter
	{
		/// <summary>The data with the terminal's control sequences removed.</summary>
		public byte[] Strip(byte[] data) { return Apply(data); }
	}
}

namespace CertificateModel
{
	partial class FilePath
	{
		public long GetChangeTime() { return GetCreationTime(); }
	}

	partial class LocalFileStream
	{
	}
}

namespace FileTransfer
{
	partial class Packet
	{
		public void AddBytes(byte[] value) { WriteBlob(value); }
		public void AddInt(int value) { WriteInt32(value); }
		public void AddLong(long value) { WriteInt64(value); }
		public void AddPath(string value, string charset) { WriteString(value, charset); }
		public void AddString(string value) { WriteString(value); }
		public void AppendBoolean(bool value) { WriteBoolean(value); }
		public void AppendBytes(byte[] value) { WriteBlob(value); }
		public void AppendInt64(long value) { WriteInt64(value); }
		public void AppendString(string value) { WriteString(value); }
		public int Length() { return GetLength(); }
		public int Position() { return GetPosition(); }
		/// <summary>The 32-bit value at the index, the read position unchanged.</summary>
		public int PeekInt(int index) { return _97B(index); }
		public int ReadIntAt(int index) { return _97B(index); }
		/// <summary>The whole packet.</summary>
		public byte[] ReadBinary() { return ToArray(); }
		public string ReadEncodedString(string charset) { return ReadString(charset); }
		/// <summary>The message type byte.</summary>
		public void SetType(int value) { WriteByteValue(value); }
		/// <summary>A read length, as a 32-bit value.</summary>
		public void WriteLength(long value) { WriteInt(value); }
		public void WriteUInt8(int value) { WriteByteValue(value); }
		/// <summary>The closing zero byte of a terminal mode list.</summary>
		public void WriteEnd(int value) { WriteByteValue(value); }
	}

	partial class SshException
	{
		public static string GetErrorMessage(Exception e) { return AeadCiphers.EngineException.MessageOf(e); }
		public string GetErrorMessage() { return Message; }
		public string GetMessageText() { return Message; }
		public string GetText() { return Message; }
	}

	partial class FileInfoRecord
	{
		// The same fields under the names of the multiplexing client's attribute queries.
		internal long CreationTime { get { return AccessTime; } }
		internal int FileType { get { return Revision; } }
		internal int LinkCount { get { return ExtraFlags; } }
		internal int Permissions { get { return Mode; } }
	}

	partial class WrappingRange
	{
		// The discard range of the SFTP client: request ids whose replies are dropped.
		internal bool UsesRanges() { return IsEmpty(); }
		internal bool IsMarked() { return IsEmpty(); }
		internal void AddRange(int start, int end) { SetRange(start, end); }
		internal void Mark(int start, int end) { SetRange(start, end); }
		internal void Add(int end) { SetEnd(end); }
		internal void Restore(int end) { SetEnd(end); }
		internal void Reset() { Clear(); }
	}
}
