/*
 * Converts file attribute records to and from Packet bytes for protocol versions 1 to 6, and
 * manages one open file or directory listing per FileHandle. The packet constructor and Write walk
 * the same order of optional fields, each gated by a bit in Fields and by the version, so the two
 * must change together to keep the wire layout aligned. Times are held at TimeScale times their
 * wire value. A FileHandle is opened once through Open with the session version, which routes to a
 * file, a listing or an unsupported path; Read, WriteData and NextEntry then work on its stream or
 * entry list until Close.
 */
using System;
using System.IO;
using CertificateModel;

namespace FileTransfer
{
	internal class VersionCodes
	{
		public const int Version6 = 6;

		public const int Version5 = 5;

		public const int Version4 = 4;

		public const int Version3 = 3;

		public const int Version2 = 2;

		public const int Version1 = 1;
	}

	internal partial class FileInfoRecord
	{
		internal FileInfoRecord()
		{
		}

		/// <summary>
		/// A field is read only when its bit is set in Fields and the version carries it, so
		/// passing the wrong version misaligns every later read.
		/// </summary>
		internal FileInfoRecord(Packet packet, int version)
		{
			this.Fields = packet.ReadInt32();
			if (version >= 4)
			{
				// From version 4 a type byte follows the flags, 2 marking a directory and 3 a
				// symlink; older versions derive both from Mode below.
				this.Revision = packet.ReadByte();
				this.IsDirectory = this.Revision == 2;
				this.IsSymlink = this.Revision == 3;
			}
			if ((this.Fields & 1) == 1)
			{
				this.FileSize = packet.ReadInt64();
			}
			if (version >= 6 && (this.Fields & 1024) == 1024)
			{
				this.DataOffset = packet.ReadInt64();
			}
			// Versions below 4 carry owner and group as two integers under bit 2, kept here as
			// decimal strings; later versions send names under bit 128.
			if (version < 4)
			{
				if ((this.Fields & 2) == 2)
				{
					this.OwnerName = packet.ReadInt32().ToString();
					this.GroupName = packet.ReadInt32().ToString();
				}
			}
			else if ((this.Fields & 128) == 128)
			{
				this.OwnerName = packet.ReadString();
				this.GroupName = packet.ReadString();
			}
			if ((this.Fields & 4) == 4)
			{
				this.Mode = packet.ReadInt32();
				if (version < 4)
				{
					// TypeMask keeps the file-type bits of Mode: mode 16877 (octal 40755) masks to
					// 16384, TypeDirectory.
					this.IsDirectory = (this.Mode & TypeMask) == TypeDirectory;
					this.IsSymlink = (this.Mode & TypeMask) == TypeSymlink;
				}
			}
			if (version < 4)
			{
				if ((this.Fields & 8) == 8)
				{
					// Stored times are TimeScale times the wire value, so 5 is kept as 5000.
					// Versions below 4 send two 32-bit times, the first kept as ModifiedTime and
					// the second as ChangeTime.
					this.ModifiedTime = packet.ReadInt32() * TimeScale;
					this.ChangeTime = packet.ReadInt32() * TimeScale;
				}
			}
			else
			{
				if ((this.Fields & 8) == 8)
				{
					this.ModifiedTime = packet.ReadInt64() * TimeScale;
					// With bit 256 each 64-bit time is followed by a 32-bit value, stored in
					// OwnerId, GroupId and DeviceId in turn.
					if ((this.Fields & 256) == 256)
					{
						this.OwnerId = packet.ReadInt32();
					}
				}
				if ((this.Fields & 16) == 16)
				{
					this.AccessTime = packet.ReadInt64() * TimeScale;
					if ((this.Fields & 256) == 256)
					{
						this.GroupId = packet.ReadInt32();
					}
				}
				if ((this.Fields & 32) == 32)
				{
					this.ChangeTime = packet.ReadInt64() * TimeScale;
					if ((this.Fields & 256) == 256)
					{
						// The modify time's subsecond part, which Write sends from DeviceId.
						this.DeviceId = packet.ReadInt32();
					}
				}
				if ((this.Fields & 32768) == 32768)
				{
					// Bit 32768 carries a time and an optional 32-bit value that are read only to
					// keep the reader aligned; nothing is stored.
					packet.ReadInt64();
					if ((this.Fields & 256) == 256)
					{
						packet.ReadInt32();
					}
				}
			}
			if (version >= 4 && (this.Fields & 64) == 64)
			{
				this.LinkTarget = packet.ReadString();
			}
			if (version >= 5 && (this.Fields & 512) == 512)
			{
				this.MajorVersion = packet.ReadInt32();
				if (version >= 6)
				{
					this.MinorVersion = packet.ReadInt32();
				}
			}
			if (version >= 6)
			{
				if ((this.Fields & 2048) == 2048)
				{
					this.Method = packet.ReadByte();
				}
				if ((this.Fields & 4096) == 4096)
				{
					this.UserName = packet.ReadString();
				}
				if ((this.Fields & 8192) == 8192)
				{
					this.ExtraFlags = packet.ReadInt32();
				}
				if ((this.Fields & 16384) == 16384)
				{
					this.Comment = packet.ReadString();
				}
			}
			// Fields is an int and HighBitMask a uint, so both widen to long; a negative Fields
			// such as int.MinValue still masks to 2147483648 and matches. The count-prefixed
			// string pairs that follow are read and dropped.
			if ((this.Fields & HighBitMask) == HighBitMask)
			{
				int count = packet.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					packet.ReadString();
					packet.ReadString();
				}
			}
		}

		public static int GetBlockSize(int version)
		{
			if (version > 3)
			{
				return 32;
			}
			return 8;
		}

		public void Write(Packet packet, int version)
		{
			// The mask drops bits the target version cannot carry: LowFieldMask keeps 1, 2, 4 and
			// 8; MidFieldMask keeps 1 and 4 through 256 but not 2; HighFieldMask adds 512;
			// AllFieldMask adds 2048 through 16384. Bits 1024, 32768 and the high bit never pass,
			// so DataOffset and the skipped extensions are not written.
			int fields;
			if (version >= 6)
			{
				fields = this.Fields & AllFieldMask;
			}
			else if (version >= 5)
			{
				fields = this.Fields & HighFieldMask;
			}
			else if (version >= 4)
			{
				fields = this.Fields & MidFieldMask;
			}
			else
			{
				fields = this.Fields & LowFieldMask;
			}
			packet.WriteInt32(fields);
			if (version >= 4)
			{
				packet.WriteByte(this.Revision);
			}
			if ((fields & 1) == 1)
			{
				packet.WriteInt64(this.FileSize);
			}
			if (version < 4)
			{
				if ((fields & 2) == 2)
				{
					// Empty names are replaced on the record itself with "0", and a name that does
					// not parse as an integer, such as "staff", is sent as 0.
					if (this.OwnerName.Length == 0)
					{
						this.OwnerName = "0";
					}
					if (this.GroupName.Length == 0)
					{
						this.GroupName = "0";
					}
					try
					{
						packet.WriteInt32(int.Parse(this.OwnerName));
					}
					catch (Exception)
					{
						packet.WriteInt32(0);
					}
					try
					{
						packet.WriteInt32(int.Parse(this.GroupName));
					}
					catch (Exception)
					{
						packet.WriteInt32(0);
					}
				}
			}
			else if ((fields & 128) == 128)
			{
				packet.WriteString(this.OwnerName);
				packet.WriteString(this.GroupName);
			}
			if ((fields & 4) == 4)
			{
				packet.WriteInt32(this.Mode);
			}
			if (version < 4)
			{
				if ((fields & 8) == 8)
				{
					// Integer division by TimeScale drops the remainder: 5999 goes out as 5. The
					// two times go in the order the constructor reads them.
					packet.WriteInt32((int)(this.ModifiedTime / TimeScale));
					packet.WriteInt32((int)(this.ChangeTime / TimeScale));
				}
			}
			else
			{
				if ((fields & 8) == 8)
				{
					packet.WriteInt64(this.ModifiedTime / TimeScale);
					if ((fields & 256) == 256)
					{
						packet.WriteInt32(this.OwnerId);
					}
				}
				if ((fields & 16) == 16)
				{
					packet.WriteInt64(this.AccessTime / TimeScale);
					if ((fields & 256) == 256)
					{
						packet.WriteInt32(this.GroupId);
					}
				}
				if ((fields & 32) == 32)
				{
					packet.WriteInt64(this.ChangeTime / TimeScale);
					if ((fields & 256) == 256)
					{
						packet.WriteInt32(this.DeviceId);
					}
				}
			}
			if (version >= 4 && (fields & 64) == 64)
			{
				packet.WriteString(this.LinkTarget);
			}
			if (version >= 5 && (fields & 512) == 512)
			{
				packet.WriteInt32(this.MajorVersion);
				if (version >= 6)
				{
					packet.WriteInt32(this.MinorVersion);
				}
			}
			if (version >= 6)
			{
				if ((fields & 2048) == 2048)
				{
					packet.WriteByte(this.Method);
				}
				if ((fields & 4096) == 4096)
				{
					packet.WriteString(this.UserName);
				}
				if ((fields & 8192) == 8192)
				{
					packet.WriteInt32(this.ExtraFlags);
				}
				if ((fields & 16384) == 16384)
				{
					packet.WriteString(this.Comment);
				}
			}
		}

		/// <summary>
		/// Starts from full rwx and blanks each position whose Mode bit is clear, so only the low
		/// nine bits show. The symlink mark is applied after the directory mark and wins when both
		/// hold.
		/// </summary>
		public string ToPermissionString()
		{
			byte[] chars = StringHelper.GetBytes("-rwxrwxrwx");
			if (this.IsDirectory || this.GetRevision() == 2)
			{
				chars[0] = (byte)'d';
			}
			if (this.IsSymlink || this.GetRevision() == 3)
			{
				chars[0] = (byte)'l';
			}
			// Bits 256 down to 1 map to positions 1 to 9: Mode 493 (octal 755) gives -rwxr-xr-x.
			int bit = 256;
			int index = 1;
			while (bit > 0)
			{
				if ((bit & this.Mode) != bit)
				{
					chars[index] = (byte)'-';
				}
				bit /= 2;
				index++;
			}
			return StringHelper.GetString(chars);
		}

		public int GetFields()
		{
			return this.Fields;
		}

		public void SetFields(int value)
		{
			this.Fields = value;
		}

		public long GetModifiedTime()
		{
			return this.ModifiedTime;
		}

		public void SetModifiedTime(long value)
		{
			this.ModifiedTime = value;
		}

		public int GetOwnerId()
		{
			return this.OwnerId;
		}

		public void SetOwnerId(int value)
		{
			this.OwnerId = value;
		}

		public string GetLinkTarget()
		{
			return this.LinkTarget;
		}

		public void SetLinkTarget(string value)
		{
			this.LinkTarget = value;
		}

		public long GetDataOffset()
		{
			return this.DataOffset;
		}

		public void SetDataOffset(long value)
		{
			this.DataOffset = value;
		}

		public int GetMajorVersion()
		{
			return this.MajorVersion;
		}

		public void SetMajorVersion(int value)
		{
			this.MajorVersion = value;
		}

		public int GetMinorVersion()
		{
			return this.MinorVersion;
		}

		public void SetMinorVersion(int value)
		{
			this.MinorVersion = value;
		}

		public long GetAccessTime()
		{
			return this.AccessTime;
		}

		public void SetAccessTime(long value)
		{
			this.AccessTime = value;
		}

		public int GetGroupId()
		{
			return this.GroupId;
		}

		public void SetGroupId(int value)
		{
			this.GroupId = value;
		}

		public long GetFileSize()
		{
			return this.FileSize;
		}

		public void SetFileSize(long value)
		{
			this.FileSize = value;
		}

		public int GetRevision()
		{
			return this.Revision;
		}

		public void SetRevision(int value)
		{
			this.Revision = value;
		}

		public string GetGroupName()
		{
			return this.GroupName;
		}

		public void SetGroupName(string value)
		{
			this.GroupName = value;
		}

		public bool GetIsDirectory()
		{
			return this.IsDirectory;
		}

		public void SetIsDirectory(bool value)
		{
			this.IsDirectory = value;
		}

		public bool GetIsSymlink()
		{
			return this.IsSymlink;
		}

		public void SetIsSymlink(bool value)
		{
			this.IsSymlink = value;
		}

		public int GetExtraFlags()
		{
			return this.ExtraFlags;
		}

		public void SetExtraFlags(int value)
		{
			this.ExtraFlags = value;
		}

		public string GetComment()
		{
			return this.Comment;
		}

		public void SetComment(string value)
		{
			this.Comment = value;
		}

		public string GetUserName()
		{
			return this.UserName;
		}

		public void SetUserName(string value)
		{
			this.UserName = value;
		}

		public long GetChangeTime()
		{
			return this.ChangeTime;
		}

		public void SetChangeTime(long value)
		{
			this.ChangeTime = value;
		}

		public int GetDeviceId()
		{
			return this.DeviceId;
		}

		public void SetDeviceId(int value)
		{
			this.DeviceId = value;
		}

		public string GetOwnerName()
		{
			return this.OwnerName;
		}

		public void SetOwnerName(string value)
		{
			this.OwnerName = value;
		}

		public int GetMode()
		{
			return this.Mode;
		}

		public void SetMode(int value)
		{
			this.Mode = value;
		}

		/// <summary>
		/// Mode 493 renders as "755"; SetModeOctal is the inverse, turning "755" into 493, with an
		/// empty value giving 0.
		/// </summary>
		public string GetModeOctal()
		{
			return Convert.ToString(this.Mode, 8);
		}

		public void SetModeOctal(string value)
		{
			if (StringHelper.IsEmpty(value))
			{
				this.Mode = 0;
				return;
			}
			// Convert.ToInt32 with base 8 throws FormatException on a digit such as 8 or 9.
			this.Mode = Convert.ToInt32(value, 8);
		}

		public int GetMethod()
		{
			return this.Method;
		}

		public void SetMethod(int value)
		{
			this.Method = value;
		}

		/// <summary>
		/// MemberwiseClone gives a shallow copy: value fields are copied and the string fields
		/// refer to the same string objects.
		/// </summary>
		public object Clone()
		{
			return base.MemberwiseClone();
		}

		public const int Kind1 = 1;

		public const int Kind2 = 2;

		public const int Kind3 = 3;

		public const int Kind4 = 4;

		public const int Kind5 = 5;

		public const int Kind6 = 6;

		public const int Kind7 = 7;

		public const int Kind8 = 8;

		public const int Kind9 = 9;

		public const int Bit1 = 1;

		public const int Bit2 = 2;

		public const int Bit4 = 4;

		public const int Bit8 = 8;

		public const int Bit16 = 16;

		public const int Bit32 = 32;

		public const int Bit64 = 64;

		public const int Bit128 = 128;

		public const int Bit256 = 256;

		public const int Bit512 = 512;

		public const int Bit1024 = 1024;

		public const int Bit2048 = 2048;

		public const int Bit4096 = 4096;

		public const int Bit8192 = 8192;

		public const int Bit16384 = 16384;

		public const int Bit32768 = 32768;

		public const int LowFieldMask = 15;

		public const int MidFieldMask = 509;

		public const int HighFieldMask = 1021;

		public const int AllFieldMask = 31741;

		public const int ExtendedFieldMask = 4799;

		public const int FullMask = 65535;

		public const int Bit2048Alt = 2048;

		public const int Bit1024Alt = 1024;

		public const int Bit512Alt = 512;

		/// <summary>
		/// 448, 56 and 7 are octal 700, 070 and 007, the three rwx groups of Mode.
		/// </summary>
		public const int PermissionMask = 448;

		public const int Bit256Alt = 256;

		public const int Bit128Alt = 128;

		public const int Bit64Alt = 64;

		public const int OwnerPermissionMask = 56;

		public const int Bit32Alt = 32;

		public const int Bit16Alt = 16;

		public const int Bit8Alt = 8;

		public const int GroupPermissionMask = 7;

		public const int Bit4Alt = 4;

		public const int Bit2Alt = 2;

		public const int Bit1Alt = 1;

		/// <summary>
		/// 61440 is octal 170000, the file-type bits of Mode; the constructor compares that field
		/// against TypeDirectory and TypeSymlink.
		/// </summary>
		public const int TypeMask = 61440;

		public const int TypeFifo = 4096;

		public const int TypeCharDevice = 8192;

		public const int TypeDirectory = 16384;

		public const int TypeBlockDevice = 24576;

		public const int TypeRegular = 32768;

		public const int TypeSymlink = 40960;

		public const int TypeSocket = 49152;

		public const int ExtraMask = 512;

		public const int ValidBitsMask = 33279;

		/// <summary>
		/// Presence bits for the optional attributes; the constructor reads them from the packet
		/// and Write masks them by version.
		/// </summary>
		internal int Fields;

		internal bool IsDirectory;

		internal bool IsSymlink;

		internal long FileSize;

		internal long DataOffset;

		internal int Mode;

		internal long ModifiedTime;

		internal int OwnerId;

		internal long AccessTime;

		internal int GroupId;

		internal long ChangeTime;

		internal int DeviceId;

		internal int MajorVersion;

		internal int MinorVersion;

		internal int Method;

		internal int ExtraFlags;

		public static uint HighBitMask = 2147483648U;

		public static long TimeScale = 1000L;

		/// <summary>
		/// Type byte for versions 4 and up; values 2 and 3 also drive IsDirectory, IsSymlink and
		/// ToPermissionString.
		/// </summary>
		internal int Revision = 1;

		internal string OwnerName = "";

		internal string GroupName = "";

		internal string LinkTarget = "";

		internal string UserName = "";

		internal string Comment = "";
	}

	/// <summary>
	/// Bits of Options: 1 read, 2 write, 4 listing, 128 closed; OpenFile sets the first two from
	/// the request flags.
	/// </summary>
	internal class FileHandle
	{
		/// <summary>
		/// A listing handle starts with Options 4, the bit IsListing tests; otherwise Options
		/// starts at 0.
		/// </summary>
		public FileHandle(string path, bool isListing)
		{
			if (isListing)
			{
				this.Options = 4;
			}
			this.Path = path;
		}

		public void SetStream(RandomAccessFile stream)
		{
			this.Stream = stream;
		}

		public int GetOptions()
		{
			return this.Options;
		}

		public void SetOptions(int value)
		{
			this.Options = value;
		}

		public string GetName()
		{
			return this.Name;
		}

		public void SetName(string value)
		{
			this.Name = value;
		}

		public string GetPath()
		{
			return this.Path;
		}

		public void SetPath(string value)
		{
			this.Path = value;
		}

		public string GetBasePath()
		{
			return this.BasePath;
		}

		public void SetBasePath(string value)
		{
			this.BasePath = value;
		}

		public void SetEntries(string[] value)
		{
			this.Entries = value;
		}

		public void SetMetadata(FileInfoRecord value)
		{
			this.metadata = value;
		}

		public FileInfoRecord GetMetadata()
		{
			return this.metadata;
		}

		public bool IsClosed()
		{
			return (this.Options & 128) != 0;
		}

		public void MarkClosed()
		{
			this.Options = (this.Options | 128);
		}

		public bool IsListing()
		{
			return (this.Options & 4) != 0;
		}

		public bool CanRead()
		{
			return (this.Options & 1) != 0;
		}

		public bool CanWrite()
		{
			return (this.Options & 2) != 0;
		}

		public bool HasNoStream()
		{
			return this.Stream == null;
		}

		public int Open(int access, int flags, FileInfoRecord attributes, int version)
		{
			// Open targets BasePath, not Path. A closed handle returns 0, as success would,
			// without opening anything. Listings go to OpenDirectory, versions up to 4 to
			// OpenFile, and version 5 and above to OpenExtended, which throws SshException; the
			// version is also kept for NextEntry.
			int num = 0;
			this.protocolVersion = version;
			if (this.IsClosed())
			{
				return num;
			}
			FilePath path = new FilePath(this.GetBasePath());
			if (this.IsListing())
			{
				return this.OpenDirectory(path, flags);
			}
			if (version <= 4)
			{
				return this.OpenFile(path, flags, attributes);
			}
			return this.OpenExtended(path, access, flags, attributes);
		}

		public int Read(byte[] buffer, long offset)
		{
			if (this.Stream == null)
			{
				return 0;
			}
			// Reading at or past the end returns 0 without moving the stream; otherwise the count
			// comes from Stream.Read into the whole buffer.
			if (offset >= this.Stream.Length)
			{
				return 0;
			}
			this.Stream.Seek(offset);
			return this.Stream.Read(buffer);
		}

		public void WriteData(byte[] buffer, long offset)
		{
			if (this.Stream == null)
			{
				return;
			}
			// Outside append mode an offset past the end first grows the file, so offset 100 on a
			// 40-byte file sets its length to 100 before writing. In append mode the given offset
			// is ignored and data goes at the current end.
			if (!this.appendMode && offset > this.Stream.Length)
			{
				this.Stream.SetLength(offset);
			}
			if (this.appendMode)
			{
				offset = this.Stream.Length;
			}
			this.Stream.Seek(offset);
			this.Stream.Write(buffer);
		}

		/// <summary>
		/// entry is a one-element output slot. Each pass moves EntryIndex forward and skips names
		/// whose GetFileInfo call returns false; false comes back once the list is spent or the
		/// handle is not a listing. On a closed handle names are returned without filling
		/// attributes.
		/// </summary>
		public bool NextEntry(string[] entry, FileInfoRecord attributes, bool followLinks)
		{
			if (this.IsListing() && this.Entries != null)
			{
				while (this.EntryIndex < this.Entries.Length)
				{
					entry[0] = this.Entries[this.EntryIndex++];
					if (this.IsClosed())
					{
						return true;
					}
					if (FileHelpers.GetFileInfo(new FilePath(this.BasePath, entry[0]), attributes, this.protocolVersion, followLinks))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// An IOException from closing is swallowed; clearing Stream makes later Close calls do
		/// nothing and Read and WriteData return without touching a file.
		/// </summary>
		public void Close()
		{
			if (this.Stream != null)
			{
				try
				{
					this.Stream.Close();
				}
				catch (IOException)
				{
				}
				this.Stream = null;
			}
		}

		/// <summary>
		/// Returns 0 on success, 2 when the file is missing and flag 8 is clear, and 11 when flag
		/// 32 is set and the file exists; the missing-file check runs first, before flags 16 or 32
		/// are looked at.
		/// </summary>
		private int OpenFile(FilePath path, int flags, FileInfoRecord attributes)
		{
			string mode = "r";
			if ((flags & 1) != 0)
			{
				this.Options |= 1;
			}
			if ((flags & 2) != 0)
			{
				// Flag 2 yields mode "rw"; without it the file opens "r" whatever flag 1 says.
				mode += "w";
				this.Options |= 2;
			}
			if ((flags & 8) == 0 && !path.Exists())
			{
				return 2;
			}
			// Flag 16 deletes an existing file unless flag 32 is also set, in which case the next
			// check returns 11 instead.
			if ((flags & 16) != 0 && (flags & 32) == 0 && path.Exists())
			{
				path.Delete();
			}
			if ((flags & 32) != 0 && path.Exists())
			{
				return 11;
			}
			if ((flags & 4) != 0)
			{
				this.appendMode = true;
			}
			try
			{
				this.Stream = new RandomAccessFile(path, mode);
			}
			catch (PathTooLongException ex)
			{
				// On PathTooLongException the path is retried through FilePath.OpenStream; when
				// that returns null the caught exception is rethrown.
				FileStream fileStream = path.OpenStream(mode);
				if (fileStream != null)
				{
					this.Stream = new RandomAccessFile(fileStream);
				}
				else
				{
					throw ex;
				}
			}
			return 0;
		}

		private int OpenExtended(FilePath path, int access, int flags, FileInfoRecord attributes)
		{
			throw new SshException(-1, "Not supported yet");
		}

		/// <summary>
		/// Returns 19 when the path is not a directory and 3 when listing returns null; otherwise
		/// 0, with EntryIndex reset so NextEntry starts from the first name.
		/// </summary>
		private int OpenDirectory(FilePath path, int flags)
		{
			int result = 0;
			if (!path.IsDirectory())
			{
				return 19;
			}
			this.EntryIndex = 0;
			this.Entries = path.List();
			if (this.Entries == null)
			{
				result = 3;
			}
			else
			{
				for (int i = 0; i < this.Entries.Length; i++)
				{
					this.Entries[i] = this.GetEntryName(this.Entries[i]);
				}
				// With flag 1 only names for which FileHelpers.IsValidFile returns false are kept,
				// each checked on BasePath joined with a backslash; survivors are copied into a
				// new array in listing order.
				if ((flags & 1) == 1)
				{
					AlgorithmList validEntries = new AlgorithmList();
					for (int j = 0; j < this.Entries.Length; j++)
					{
						if (!FileHelpers.IsValidFile(new FilePath(this.GetBasePath() + "\\" + this.Entries[j])))
						{
							validEntries.Add(this.Entries[j]);
						}
					}
					this.Entries = new string[validEntries.Count];
					for (int k = 0; k < this.Entries.Length; k++)
					{
						this.Entries[k] = (string)validEntries[k];
					}
				}
			}
			return result;
		}

		private string GetEntryName(string entry)
		{
			return new FilePath(entry).GetName();
		}

		public const int OptionRead = 1;

		public const int OptionWrite = 2;

		public const int OptionCreate = 4;

		public const int OptionClosed = 128;

		public string Name;

		public string Path;

		public string BasePath;

		public int Options;

		/// <summary>
		/// Null until set by OpenFile or SetStream, and again after Close; Read and WriteData check
		/// it first.
		/// </summary>
		public RandomAccessFile Stream;

		public string[] Entries;

		public int EntryIndex;

		private int protocolVersion;

		private bool appendMode;

		private FileInfoRecord metadata;
	}
}
