using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AeadCiphers;

namespace ScpIO
{
	/// <summary>
	/// A stream over an inner .NET stream, with the extra calls the transfer code uses
	/// (Available, Seek to an offset, WriteBytes write-all, GetPosition position). Subclasses set
	/// InnerStream.
	/// </summary>
	internal class StreamAdapter : Stream
	{
		protected internal Stream InnerStream;

		public StreamAdapter() { }

		public StreamAdapter(Stream inner)
		{
			InnerStream = inner;
		}

		/// <summary>Wraps any stream; a stream that already is an adapter is returned as it is.</summary>
		public static StreamAdapter Wrap(Stream stream)
		{
			if (stream == null) return null;
			return stream as StreamAdapter ?? new StreamAdapter(stream);
		}

		public static StreamAdapter FromStream(Stream stream) { return Wrap(stream); }
		public static StreamAdapter FromRelay(RelayStream relay) { return Wrap(relay); }

		/// <summary>The stream an adapter wraps (or the stream itself when it wraps none).</summary>
		public static Stream GetBaseStream(StreamAdapter adapter)
		{
			if (adapter == null) return null;
			return adapter.InnerStream ?? adapter;
		}

		public override bool CanRead { get { return InnerStream != null && InnerStream.CanRead; } }
		public override bool CanSeek { get { return InnerStream != null && InnerStream.CanSeek; } }
		public override bool CanWrite { get { return InnerStream != null && InnerStream.CanWrite; } }
		public override long Length { get { return InnerStream.Length; } }

		public override long Position
		{
			get { return InnerStream.Position; }
			set { InnerStream.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count) { return InnerStream.Read(buffer, offset, count); }
		public override int ReadByte() { return InnerStream.ReadByte(); }
		public override void Write(byte[] buffer, int offset, int count) { InnerStream.Write(buffer, offset, count); }
		public override void WriteByte(byte value) { InnerStream.WriteByte(value); }
		public void WriteByte(int value) { ((Stream)this).WriteByte((byte)value); }
		public void Write(byte[] buffer) { Write(buffer, 0, buffer.Length); }
		public override void Flush() { if (InnerStream != null) InnerStream.Flush(); }
		public override long Seek(long offset, SeekOrigin origin) { return InnerStream.Seek(offset, origin); }
		public override void SetLength(long value) { InnerStream.SetLength(value); }

		/// <summary>Moves to an absolute offset; a stream that cannot seek is read forward to it.</summary>
		public void Seek(long offset)
		{
			if (CanSeek)
			{
				Position = offset;
				return;
			}
			byte[] skip = new byte[8192];
			while (offset > 0)
			{
				int read = Read(skip, 0, (int)Math.Min(skip.Length, offset));
				if (read <= 0) break;
				offset -= read;
			}
		}

		/// <summary>Bytes that can be read without waiting: what is left of a seekable stream.</summary>
		public virtual int Available()
		{
			if (InnerStream == null || !InnerStream.CanSeek) return 0;
			return (int)Math.Min(int.MaxValue, Math.Max(0L, InnerStream.Length - InnerStream.Position));
		}

		public void WriteBytes(byte[] buffer) { Write(buffer, 0, buffer.Length); }
		public long GetPosition() { return CanSeek ? Position : 0L; }
		public long GetLength() { return CanSeek ? Length : 0L; }

		/// <summary>Skips forward <paramref name="count"/> bytes.</summary>
		public void Skip(long count) { Seek((CanSeek ? Position : 0L) + count); }

		protected override void Dispose(bool disposing)
		{
			if (disposing && InnerStream != null)
			{
				InnerStream.Dispose();
				InnerStream = null;
			}
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// A local file or directory by path (the engine's view of the local file system). Times
	/// are milliseconds since 1970-01-01 UTC.
	/// </summary>
	internal class LocalFileInfo
	{
		public static readonly char Separator = Path.DirectorySeparatorChar;
		public static readonly char SeparatorChar = Path.DirectorySeparatorChar;

		private readonly string path;

		public LocalFileInfo(string path)
		{
			this.path = path ?? "";
		}

		public LocalFileInfo(string directory, string name)
		{
			this.path = string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
		}

		public string GetPath() { return path; }
		public string GetAbsolutePath() { return Path.GetFullPath(path.Length == 0 ? "." : path); }
		public string GetCanonicalPath() { return GetAbsolutePath(); }
		public string GetName() { return Path.GetFileName(path.TrimEnd('/', '\\')); }

		public bool Exists() { return File.Exists(path) || Directory.Exists(path); }
		public bool IsDirectory() { return Directory.Exists(path); }

		/// <summary>True when the path is a symbolic link or other reparse point.</summary>
		public bool IsConnected()
		{
			FileSystemInfo info = IsDirectory() ? new DirectoryInfo(path) : new FileInfo(path);
			return info.Exists && info.LinkTarget != null;
		}

		/// <summary>The size of the file (0 for a directory or a missing file).</summary>
		public long Length { get { return File.Exists(path) ? new FileInfo(path).Length : 0L; } }
		public LocalFileInfo GetAbsoluteFile() { return new LocalFileInfo(GetAbsolutePath()); }
		public LocalFileInfo GetCanonicalFile() { return new LocalFileInfo(GetCanonicalPath()); }

		/// <summary>Creates the directory; false when it could not be created.</summary>
		public bool CreateDirectory()
		{
			try
			{
				Directory.CreateDirectory(path);
				return true;
			}
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		/// <summary>Deletes the file or (empty) directory; false when nothing was deleted.</summary>
		public bool Delete()
		{
			try
			{
				if (Directory.Exists(path)) Directory.Delete(path);
				else if (File.Exists(path)) File.Delete(path);
				else return false;
				return true;
			}
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		public void _jwc() { Delete(); }

		public void MakeDirectories() { Directory.CreateDirectory(path); }

		public bool RenameTo(LocalFileInfo target)
		{
			try
			{
				if (Directory.Exists(path)) Directory.Move(path, target.path);
				else File.Move(path, target.path);
				return true;
			}
			catch (IOException) { return false; }
			catch (UnauthorizedAccessException) { return false; }
		}

		/// <summary>The entries of a directory (full paths), or null when it cannot be listed.</summary>
		public string[] List()
		{
			try { return Directory.GetFileSystemEntries(path); }
			catch (IOException) { return null; }
			catch (UnauthorizedAccessException) { return null; }
		}

		private FileSystemInfo Info() { return Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path); }
		private static long ToMillis(DateTime utc) { return new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds(); }
		private static DateTime FromMillis(long ms) { return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime; }

		public long GetCreationTime() { return ToMillis(Info().CreationTimeUtc); }
		public long GetLastAccessTime() { return ToMillis(Info().LastAccessTimeUtc); }
		public long GetLastWriteTime() { return ToMillis(Info().LastWriteTimeUtc); }
		public long LastModified() { return Exists() ? GetLastWriteTime() : 0L; }

		public void SetCreationTime(long ms) { Info().CreationTimeUtc = FromMillis(ms); }
		public void SetLastAccessTime(long ms) { Info().LastAccessTimeUtc = FromMillis(ms); }
		public void SetLastWriteTime(long ms) { Info().LastWriteTimeUtc = FromMillis(ms); }
		public void SetLastModified(long ms) { SetLastWriteTime(ms); }

		public static FileStream OpenFile(string name, FileMode mode, FileAccess access, FileShare share)
		{
			return new FileStream(name, mode, access, share);
		}

		public static FileStream Open(string name, FileMode mode, FileAccess access, FileShare share)
		{
			return OpenFile(name, mode, access, share);
		}

		/// <summary>Opens this file for a RandomAccessFile-style mode ("r", "rw").</summary>
		public FileStream OpenStream(string mode)
		{
			bool write = mode != null && mode.IndexOf('w') >= 0;
			return new FileStream(path, write ? FileMode.OpenOrCreate : FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite);
		}
	}

	/// <summary>
	/// A pass-through stream placed in front of a transfer's output stream.
	/// </summary>
	internal class RelayStream : Stream
	{
		private readonly Stream target;

		public RelayStream(Stream target)
		{
			this.target = target;
		}

		public override bool CanRead { get { return target.CanRead; } }
		public override bool CanSeek { get { return target.CanSeek; } }
		public override bool CanWrite { get { return target.CanWrite; } }
		public override long Length { get { return target.Length; } }
		public override long Position { get { return target.Position; } set { target.Position = value; } }
		public override void Flush() { target.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { return target.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return target.Seek(offset, origin); }
		public override void SetLength(long value) { target.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { target.Write(buffer, offset, count); }

		protected override void Dispose(bool disposing)
		{
			if (disposing) target.Dispose();
			base.Dispose(disposing);
		}
	}
}

namespace AeadCiphers
{
	using ScpIO;

	/// <summary>
	/// A local file opened for the SFTP server, in the manner of a random-access file: "r" reads,
	/// "rw" reads and writes (creating the file).
	/// </summary>
	internal class RemoteFile
	{
		private readonly FileStream stream;

		public RemoteFile(LocalFileInfo file, string mode)
		{
			stream = file.OpenStream(mode);
		}

		public RemoteFile(FileStream stream)
		{
			this.stream = stream;
		}

		public int Read(byte[] buffer) { return stream.Read(buffer, 0, buffer.Length); }
		public long Length { get { return stream.Length; } }
		public void SetLength(long value) { stream.SetLength(value); }
		public void Write(byte[] buffer) { stream.Write(buffer, 0, buffer.Length); }
		public void Seek(long position) { stream.Position = position; }
		public void Close() { stream.Dispose(); }
	}

	/// <summary>
	/// A point in time (milliseconds since 1970-01-01 UTC, like java.util.Date) with .NET-style
	/// formatting. Start makes deadlines; GetRemainingDelay and GetRemainingDelayAsInt tell how long is
	/// left until one.
	/// </summary>
	internal partial class DateFormatter
	{
		private long millis;
		private bool utc;

		public DateFormatter() : this(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { }

		public DateFormatter(long millis)
		{
			this.millis = millis;
		}

		/// <summary>Parses "yyyyMMddHHmmss" with an optional "+hh:mm" offset.</summary>
		public DateFormatter(string text)
		{
			DateTimeOffset value = DateTimeOffset.ParseExact(text, new[] { "yyyyMMddHHmmsszzz", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
			millis = value.ToUnixTimeMilliseconds();
		}

		public static DateFormatter Now() { return new DateFormatter(); }

		public long GetTime() { return millis; }
		public DateFormatter AsUtc() { return new DateFormatter(millis) { utc = true }; }
		public DateFormatter ToLocal() { return new DateFormatter(millis) { utc = false }; }
		public DateFormatter AddSeconds(int seconds) { return new DateFormatter(millis + seconds * 1000L) { utc = utc }; }

		private DateTime Value()
		{
			DateTimeOffset dto = DateTimeOffset.FromUnixTimeMilliseconds(millis);
			return utc ? dto.UtcDateTime : dto.LocalDateTime;
		}

		public int GetYear() { return Value().Year; }
		public string Format(string format) { return Value().ToString(format, CultureInfo.InvariantCulture); }
		public static string Format(DateTime value, string format) { return value.ToString(format, CultureInfo.InvariantCulture); }

		/// <summary>A deadline <paramref name="seconds"/> from this time.</summary>
		public DateFormatter Start(int seconds) { return new DateFormatter(millis + seconds * 1000L); }

		/// <summary>Milliseconds from <paramref name="now"/> until this deadline (negative when past).</summary>
		public long GetRemainingDelay(DateFormatter now) { return millis - now.millis; }
		public int GetRemainingDelayAsInt(DateFormatter now) { return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, GetRemainingDelay(now))); }

		/// <summary>Parses a date and time given in invariant-culture text.</summary>
		public static DateTime Parse(string text)
		{
			return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
		}

		/// <summary>Parses with the given exact formats; with utc the text is taken as UTC.</summary>
		public static DateTime ParseExact(string text, string[] formats, bool utc)
		{
			DateTimeStyles style = utc ? DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal : DateTimeStyles.AssumeLocal;
			return DateTime.ParseExact(text.TrimEnd('Z'), formats, CultureInfo.InvariantCulture, style);
		}

		/// <summary>
		/// An ASN.1 time text: UTCTime ("yyMMddHHmmssZ") when <paramref name="utcTime"/>, else
		/// GeneralizedTime ("yyyyMMddHHmmssZ").
		/// </summary>
		public static DateFormatter ParseAsn1Time(string text, bool utcTime)
		{
			DateTime value = ParseExact(text, new[] { utcTime ? "yyMMddHHmmss" : "yyyyMMddHHmmss" }, true);
			return new DateFormatter(new DateTimeOffset(value, TimeSpan.Zero).ToUnixTimeMilliseconds());
		}
	}

	internal static partial class FileTimeConverter
	{
		/// <summary>DateTime ticks (UTC) for milliseconds since 1970-01-01 UTC.</summary>
		public static long ToTicks(long millis) { return DateTime.UnixEpoch.Ticks + millis * TimeSpan.TicksPerMillisecond; }
	}

	/// <summary>
	/// Wildcard matching: '*' any run, '?' one character, '[abc]' / '[a-z]' / '[!abc]' one of a
	/// set.
	/// </summary>
	internal static partial class FileMaskMatcher
	{
		public static bool Matches(string name, string mask, bool ignoreCase)
		{
			if (name == null || mask == null) return false;
			if (ignoreCase)
			{
				name = name.ToLowerInvariant();
				mask = mask.ToLowerInvariant();
			}
			return Match(name, 0, mask, 0);
		}

		public static bool IsMatch(string name, string mask) { return Matches(name, mask, false); }
		public static bool MatchesIgnoreCase(string name, string mask) { return Matches(name, mask, true); }

		private static bool Match(string s, int si, string p, int pi)
		{
			while (pi < p.Length)
			{
				char c = p[pi];
				if (c == '*')
				{
					while (pi < p.Length && p[pi] == '*') pi++;
					if (pi == p.Length) return true;
					for (int k = si; k <= s.Length; k++)
					{
						if (Match(s, k, p, pi)) return true;
					}
					return false;
				}
				if (si >= s.Length) return false;
				if (c == '?')
				{
					si++;
					pi++;
					continue;
				}
				if (c == '[')
				{
					int end = p.IndexOf(']', pi + 1);
					if (end > pi + 1)
					{
						if (!InSet(s[si], p, pi + 1, end)) return false;
						si++;
						pi = end + 1;
						continue;
					}
				}
				if (s[si] != c) return false;
				si++;
				pi++;
			}
			return si == s.Length;
		}

		private static bool InSet(char ch, string p, int start, int end)
		{
			bool negate = p[start] == '!' || p[start] == '^';
			if (negate) start++;
			bool found = false;
			for (int i = start; i < end; i++)
			{
				if (i + 2 < end && p[i + 1] == '-')
				{
					if (ch >= p[i] && ch <= p[i + 2]) found = true;
					i += 2;
				}
				else if (p[i] == ch)
				{
					found = true;
				}
			}
			return found != negate;
		}
	}

	/// <summary>
	/// One entry of a remote directory listing, as reported through DirList.
	/// </summary>
	internal partial class DirectoryEntry
	{
		private readonly string entryText;
		private readonly string fileName;
		private readonly bool isDirectory;
		private readonly bool isSymlink;
		private readonly long fileSize;
		private readonly string modifiedTime;
		private string accessTime = "";
		private int permissions;
		private int ownerId;
		private int groupId;

		public DirectoryEntry(string entryText, string fileName, bool isDirectory, bool isSymlink, long fileSize, string modifiedTime)
		{
			this.entryText = entryText ?? "";
			this.fileName = fileName ?? "";
			this.isDirectory = isDirectory;
			this.isSymlink = isSymlink;
			this.fileSize = fileSize;
			this.modifiedTime = modifiedTime ?? "";
		}

		public string GetEntryText() { return entryText; }
		public string GetFileName() { return fileName; }
		public long GetFileSize() { return fileSize; }
		public string GetModifiedTime() { return modifiedTime; }
		public bool IsDirectory() { return isDirectory; }
		public bool IsSymlink() { return isSymlink; }
		public string GetAccessTime() { return accessTime; }
		public int GetPermissions() { return permissions; }
		public int GetOwnerId() { return ownerId; }
		public int GetGroupId() { return groupId; }

		public void SetAccessTime(string value) { accessTime = value ?? ""; }
		public void SetPermissions(int value) { permissions = value; }
		public void SetOwnerId(int value) { ownerId = value; }
		public void SetGroupId(int value) { groupId = value; }
	}

	/// <summary>
	/// A cached open handle of the SFTP session: the handle, its users and when it expires.
	/// </summary>
	internal class HandleCacheEntry
	{
		public byte[] Handle;
		public int RefCount;
		public long ExpiresAt;

		public HandleCacheEntry(byte[] handle)
		{
			Handle = handle;
		}
	}

	/// <summary>
	/// An input stream over a byte array (terminal and command stdin data).
	/// </summary>
	internal class ByteArrayInput : StreamAdapter
	{
		public ByteArrayInput(byte[] data) : base(new MemoryStream(data ?? EmptyBytes.Empty, false)) { }
	}

	/// <summary>
	/// The state of one queued SFTP operation of SftpSession: what to do, where, the transfer
	/// progress, and the ids of the requests still waiting for a reply with the replies already
	/// received.
	/// </summary>
	internal class SftpRequest
	{
		public string Id = "";
		public int Operation;
		public int State;
		public int Priority;
		public int RetryCount;
		public EngineException Error;

		public string LocalFile = "";
		public string RemoteFile = "";
		public string RemotePath = "";
		public string TargetPath = "";
		public string NewName = "";
		public string TimeZone = "";
		public string FilterSeparator = "";
		public ObjectList PathParts = new ObjectList();
		public bool WindowsPaths;
		public bool MatchPatterns;
		public bool Overwrite;
		public bool PreserveTimes;
		public bool UseLstat;
		public bool Exists;
		public bool ForWrite;
		public int CanonicalizeControl;
		public int MaxVersion;

		public byte[] Handle;
		public byte[] FileHandle;
		public SftpAttributes Attributes;
		public int TransferFlags;
		public byte[] TextEncoding = EmptyBytes.DefaultEncoding;
		public byte[] Newline = EmptyBytes.DefaultNewline;
		public int NewlineState;

		public long StartOffset;
		public long InitialOffset;
		public long Offset;
		public long TotalSize;
		public int Length;
		public long TransferLimit;
		public long BytesWritten;
		public int BytesTransferred;
		public byte[] Buffer;
		public int MaxPayload;
		public int PipelineDepth;
		public bool Throttle;
		public DateFormatter Throttler;

		public StreamAdapter UploadStream;
		public StreamAdapter DownloadStream;
		public bool CloseStreamOnEnd;

		private readonly Queue<int> requestIds = new Queue<int>();
		private readonly Queue<DataEventArgs> responses = new Queue<DataEventArgs>();

		public void AddRequestId(int id) { requestIds.Enqueue(id); }
		public int GetFirstRequestId() { return requestIds.Peek(); }
		public void RemoveRequestId() { requestIds.Dequeue(); }
		public bool HasRequestId(int id) { return requestIds.Contains(id); }
		public int GetPendingCount() { return requestIds.Count; }

		public void AddResponse(DataEventArgs packet) { responses.Enqueue(packet); }
		public DataEventArgs PeekResponse() { return responses.Peek(); }
		public void RemoveResponse() { responses.Dequeue(); }
		public int GetResponseCount() { return responses.Count; }

		/// <summary>Closes the transfer streams when the request owns them.</summary>
		public void CloseStreams()
		{
			if (!CloseStreamOnEnd) return;
			if (UploadStream != null)
			{
				try { UploadStream.Close(); } catch (IOException) { }
				UploadStream = null;
			}
			if (DownloadStream != null)
			{
				try { DownloadStream.Close(); } catch (IOException) { }
				DownloadStream = null;
			}
		}
	}
}

namespace nsoftware.RaldaRix
{
	/// <summary>One entry of the last directory listing.</summary>
	public class DirEntry
	{
		internal DirEntry(AeadCiphers.DirectoryEntry entry)
		{
			EntryText = entry.GetEntryText();
			FileName = entry.GetFileName();
			IsDir = entry.IsDirectory();
			IsSymlink = entry.IsSymlink();
			FileSize = entry.GetFileSize();
			FileTime = entry.GetModifiedTime();
		}

		/// <summary>The raw listing line the server sent.</summary>
		public string EntryText { get; }
		public string FileName { get; }
		public bool IsDir { get; }
		public bool IsSymlink { get; }
		public long FileSize { get; }
		public string FileTime { get; }
	}

	/// <summary>The entries of the last directory listing (read-only).</summary>
	public class DirEntryList : System.Collections.ObjectModel.ReadOnlyCollection<DirEntry>
	{
		internal DirEntryList(ScpIO.ObjectList entries, bool readOnly) : base(Wrap(entries)) { }

		private static IList<DirEntry> Wrap(ScpIO.ObjectList entries)
		{
			List<DirEntry> list = new List<DirEntry>();
			if (entries != null)
			{
				foreach (object o in entries)
				{
					if (o is AeadCiphers.DirectoryEntry entry) list.Add(new DirEntry(entry));
				}
			}
			return list;
		}
	}
}
