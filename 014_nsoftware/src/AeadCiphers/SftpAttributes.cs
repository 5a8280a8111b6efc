/*
 * Holds one file's SFTP attributes and converts them to and from the packet layout of a given
 * protocol version. The constructor parses fields from a DataEventArgs in flag order, and WriteTo
 * emits them again after masking Flags with a per-version mask. Times are stored in milliseconds
 * and carried as whole seconds on the wire. The remaining members are plain accessors, plus
 * helpers that render Permissions as an ls-style string or as octal text.
 */
using System;
using System.Runtime;


using AeadCiphers;

namespace AeadCiphers
{
	internal class SftpAttributes
	{
		/// <summary>
		/// File-type codes carried in the Version field; the constructor and ToPermissionString
		/// treat 2 as directory and 3 as symlink.
		/// </summary>
		public const int TypeRegular = 1;
		public const int TypeDirectory = 2;
		public const int TypeSymlink = 3;
		public const int TypeSpecial = 4;
		public const int TypeUnknown = 5;
		public const int TypeSocket = 6;
		public const int TypeCharDevice = 7;
		public const int TypeBlockDevice = 8;
		public const int TypeFifo = 9;

		/// <summary>
		/// Single-bit flags tested against Flags; a set bit means the matching field is present in
		/// the packet.
		/// </summary>
		public const int AttrSize = 1;
		public const int AttrUidGid = 2;
		public const int AttrPermissions = 4;
		public const int AttrAccessModifyTime = 8;
		public const int AttrCreateTime = 16;
		public const int AttrExtended = 32;
		public const int AttrAcl = 64;
		public const int AttrOwnerGroup = 128;
		public const int AttrSubsecond = 256;
		public const int AttrBits = 512;
		public const int AttrAllocation = 1024;
		public const int AttrTextHint = 2048;
		public const int AttrMimeType = 4096;
		public const int AttrLinkCount = 8192;
		public const int AttrOwner = 16384;
		public const int AttrExtendedData = 32768;

		/// <summary>
		/// Write masks built from the flags above: 15 is Size, UidGid, Permissions and
		/// AccessModifyTime; 509 is 1+4+8+16+32+64+128+256, which drops UidGid; 1021 adds Bits
		/// (512); 31741 further adds 1024 through 16384. None of the four includes ExtendedData
		/// (32768).
		/// </summary>
		public const int MaskV3 = 15;
		public const int MaskV4 = 509;
		public const int MaskV5 = 1021;
		public const int MaskV6 = 31741;
		public const int MaskLegacy = 4799;
		public const int MaskAll = 65535;

		/// <summary>
		/// Unix permission bits, e.g. PermOwnerAll 448 is octal 700 and PermOtherAll 7 is octal
		/// 007.
		/// </summary>
		public const int PermSetUid = 2048;
		public const int PermSetGid = 1024;
		public const int PermSetSticky = 512;
		public const int PermOwnerAll = 448;
		public const int PermOwnerRead = 256;
		public const int PermOwnerWrite = 128;
		public const int PermOwnerExecute = 64;
		public const int PermGroupAll = 56;
		public const int PermGroupRead = 32;
		public const int PermGroupWrite = 16;
		public const int PermGroupExecute = 8;
		public const int PermOtherAll = 7;
		public const int PermOtherRead = 4;
		public const int PermOtherWrite = 2;
		public const int PermOtherExecute = 1;

		/// <summary>
		/// ModeMask 61440 (octal 170000) isolates the file-type field of a Unix mode.
		/// ModeRegularAll 33279 is ModeRegular plus 511, all nine permission bits.
		/// </summary>
		public const int ModeMask = 61440;
		public const int ModeFifo = 4096;
		public const int ModeCharDevice = 8192;
		public const int ModeDirectory = 16384;
		public const int ModeBlockDevice = 24576;
		public const int ModeRegular = 32768;
		public const int ModeSymlink = 40960;
		public const int ModeSocket = 49152;
		public const int PermStickyBit = 512;
		public const int ModeRegularAll = 33279;

		internal int Flags = 0;

		internal bool IsDirectory = false;
		internal bool IsSymlink = false;

		internal long Size = 0;
		internal long Allocation = 0;

		internal int Permissions = 0;
		internal long AccessTime = 0;
		internal int AccessTimeSubsecond = 0;
		internal long ModifyTime = 0;
		internal int ModifyTimeSubsecond = 0;
		internal long CreateTime = 0;
		internal int CreateTimeSubsecond = 0;
		internal int UserId = 0;
		internal int GroupId = 0;
		internal int TextHint = 0;
		internal int LinkCount = 0;
		/// <summary>
		/// Bit 31 of Flags; when it is set, the constructor reads a count followed by that many
		/// string pairs and discards them. The int Flags and this uint are both widened to long,
		/// and sign extension keeps the test true for a negative Flags that has bit 31 set.
		/// </summary>
		public static uint ExtendedFlag = 0x80000000;
		/// <summary>
		/// Multiplier between wire seconds and stored milliseconds: 90 seconds is stored as 90000.
		/// </summary>
		public static long MillisecondsPerSecond = 1000;
		
		public static int ChooseBufferSize(int version)
		{
			if (version <= 3) { return 8; }
			return 32;
		}
		/// <summary>
		/// File-type code (one of the Type constants), defaulting to TypeRegular; it is read and
		/// written as one byte, and only from protocol version 4 on.
		/// </summary>
		internal int Version = TypeRegular;
		internal string OwnerName = "";
		internal string GroupName = "";
		internal string AclText = "";
		internal string MimeType = "";
		internal string ExtendedOwner = "";
		
		internal SftpAttributes() { }

		/// <summary>
		/// Reads fields in a fixed order: the Flags word, the type byte from version 4, then each
		/// optional field only when its flag and the version say it is present. Reordering or
		/// skipping a read would misalign every read after it. Fields whose flag is clear keep
		/// their defaults.
		/// </summary>
		internal SftpAttributes(DataEventArgs packet, int protocolVersion)
		{
			Flags = packet.ReadInt32();
			if (protocolVersion >= 4)
			{
				Version = packet.ReadByte();
				IsDirectory = Version == 2;
				IsSymlink = Version == 3;
			}
			if ((Flags & AttrSize) == AttrSize)
			{
				Size = packet.ReadInt64();
			}
			if (protocolVersion >= 6 && (Flags & AttrAllocation) == AttrAllocation)
			{
				Allocation = packet.ReadInt64();
			}
			if (protocolVersion < 4)
			{
				if ((Flags & AttrUidGid) == AttrUidGid)
				{
					// Versions below 4 carry numeric ids, which are kept as decimal text: uid 1000
					// becomes "1000". WriteTo parses the text back.
					OwnerName = packet.ReadInt32().ToString() ?? "";
					GroupName = packet.ReadInt32().ToString() ?? "";
				}
			}
			else
			{
				if ((Flags & AttrOwnerGroup) == AttrOwnerGroup)
				{
					OwnerName = packet.ReadString();
					GroupName = packet.ReadString();
				}
			}
			if ((Flags & AttrPermissions) == AttrPermissions)
			{
				Permissions = packet.ReadInt32();
				if (protocolVersion < 4)
				{
					// Before version 4 there is no type byte, so directory and symlink status come
					// from the mode bits: Permissions 16877 masked with 61440 gives 16384, which
					// is ModeDirectory.
					IsDirectory = (Permissions & ModeMask) == ModeDirectory;
					IsSymlink = (Permissions & ModeMask) == ModeSymlink;
				}
			}
			if (protocolVersion < 4)
			{
				if ((Flags & AttrAccessModifyTime) == AttrAccessModifyTime)
				{
					// The int32 seconds are widened to long before multiplying, so values near
					// int.MaxValue do not overflow.
					AccessTime = packet.ReadInt32() * MillisecondsPerSecond;
					CreateTime = packet.ReadInt32() * MillisecondsPerSecond;
				}
			}
			else
			{
				if ((Flags & AttrAccessModifyTime) == AttrAccessModifyTime)
				{
					// From version 4, times are int64 seconds, each optionally followed by an
					// int32 subsecond value when AttrSubsecond is set. The three time flags fill
					// AccessTime, ModifyTime and CreateTime in that order.
					AccessTime = packet.ReadInt64() * MillisecondsPerSecond;
					if ((Flags & AttrSubsecond) == AttrSubsecond)
					{
						AccessTimeSubsecond = packet.ReadInt32();
					}
				}
				if ((Flags & AttrCreateTime) == AttrCreateTime)
				{
					ModifyTime = packet.ReadInt64() * MillisecondsPerSecond;
					if ((Flags & AttrSubsecond) == AttrSubsecond)
					{
						ModifyTimeSubsecond = packet.ReadInt32();
					}
				}
				if ((Flags & AttrExtended) == AttrExtended)
				{
					CreateTime = packet.ReadInt64() * MillisecondsPerSecond;
					// The modify time's subsecond part, which WriteTo sends from CreateTimeSubsecond.
					if ((Flags & AttrSubsecond) == AttrSubsecond) { CreateTimeSubsecond = packet.ReadInt32(); }
				}
				if ((Flags & AttrExtendedData) == AttrExtendedData)
				{
					// These values are read only to advance past them and are then dropped.
					packet.ReadInt64();
					if ((Flags & AttrSubsecond) == AttrSubsecond) { packet.ReadInt32(); }
				}
			}
			if (protocolVersion >= 4 && (Flags & AttrAcl) == AttrAcl)
			{
				AclText = packet.ReadString();
			}
			if (protocolVersion >= 5 && (Flags & AttrBits) == AttrBits)
			{
				UserId = packet.ReadInt32();
				if (protocolVersion >= 6)
				{
					GroupId = packet.ReadInt32();
				}
			}
			if (protocolVersion >= 6)
			{
				if ((Flags & AttrTextHint) == AttrTextHint)
				{
					TextHint = packet.ReadByte();
				}
				if ((Flags & AttrMimeType) == AttrMimeType)
				{
					MimeType = packet.ReadString();
				}
				if ((Flags & AttrLinkCount) == AttrLinkCount)
				{
					LinkCount = packet.ReadInt32();
				}
				if ((Flags & AttrOwner) == AttrOwner)
				{
					ExtendedOwner = packet.ReadString();
				}
			}
			if ((Flags & ExtendedFlag) == ExtendedFlag)
			{
				for (int count = packet.ReadInt32(), index = 0; index < count; index++)
				{
					packet.ReadString();
					packet.ReadString();
				}
			}
		}

		/// <summary>
		/// Picks the mask by the highest version the argument reaches, so version 5 uses MaskV5 and
		/// versions 3 and below use MaskV3. Every later presence test uses mask rather than Flags,
		/// so a field is sent only when it is both set and allowed.
		/// </summary>
		public void WriteTo(DataEventArgs packet, int protocolVersion)
		{
			int mask = 0;
			if (protocolVersion >= 6)
			{
				mask = Flags & MaskV6;
			}
			else
			if (protocolVersion >= 5)
			{
				mask = Flags & MaskV5;
			}
			else
			if (protocolVersion >= 4)
			{
				mask = Flags & MaskV4;
			}
			else
			{
				mask = Flags & MaskV3;
			}

			packet.WriteInt32(mask);

			if (protocolVersion >= 4)
			{
				packet.WriteByte(Version);
			}
			if ((mask & AttrSize) == AttrSize)
			{
				packet.WriteInt64(Size);
			}
			if (protocolVersion < 4)
			{
				if ((mask & AttrUidGid) == AttrUidGid)
				{
					// Empty names are replaced with "0" on this object itself. A name that
					// int.Parse rejects, such as non-numeric text, is sent as 0.
					if (OwnerName.Length == 0) { OwnerName = "0"; }
					if (GroupName.Length == 0) { GroupName = "0"; }
					try { packet.WriteInt32(int.Parse(OwnerName)); }
					catch (Exception) { packet.WriteInt32(0); }
					try { packet.WriteInt32(int.Parse(GroupName)); }
					catch (Exception) { packet.WriteInt32(0); }
				}
			}
			else
			{
				if ((mask & AttrOwnerGroup) == AttrOwnerGroup)
				{
					packet.WriteString(OwnerName);
					packet.WriteString(GroupName);
				}
			}
			if ((mask & AttrPermissions) == AttrPermissions)
			{
				packet.WriteInt32(Permissions);
			}
			if (protocolVersion < 4)
			{
				if ((mask & AttrAccessModifyTime) == AttrAccessModifyTime)
				{
					// Milliseconds are divided back to seconds and cast to int, dropping the
					// remainder: 90500 becomes 90.
					packet.WriteInt32((int)(AccessTime / MillisecondsPerSecond));
					packet.WriteInt32((int)(CreateTime / MillisecondsPerSecond));
				}
			}
			else
			{
				if ((mask & AttrAccessModifyTime) == AttrAccessModifyTime)
				{
					packet.WriteInt64(AccessTime / MillisecondsPerSecond);
					if ((mask & AttrSubsecond) == AttrSubsecond)
					{
						packet.WriteInt32(AccessTimeSubsecond);
					}
				}
				if ((mask & AttrCreateTime) == AttrCreateTime)
				{
					packet.WriteInt64(ModifyTime / MillisecondsPerSecond);
					if ((mask & AttrSubsecond) == AttrSubsecond)
					{
						packet.WriteInt32(ModifyTimeSubsecond);
					}
				}
				if ((mask & AttrExtended) == AttrExtended)
				{
					packet.WriteInt64(CreateTime / MillisecondsPerSecond);
					if ((mask & AttrSubsecond) == AttrSubsecond) { packet.WriteInt32(CreateTimeSubsecond); }
				}
			}
			if (protocolVersion >= 4 && (mask & AttrAcl) == AttrAcl)
			{
				packet.WriteString(AclText);
			}
			if (protocolVersion >= 5 && (mask & AttrBits) == AttrBits)
			{
				packet.WriteInt32(UserId);
				if (protocolVersion >= 6)
				{
					packet.WriteInt32(GroupId);
				}
			}
			if (protocolVersion >= 6)
			{
				if ((mask & AttrTextHint) == AttrTextHint)
				{
					packet.WriteByte(TextHint);
				}
				if ((mask & AttrMimeType) == AttrMimeType)
				{
					packet.WriteString(MimeType);
				}
				if ((mask & AttrLinkCount) == AttrLinkCount)
				{
					packet.WriteInt32(LinkCount);
				}
				if ((mask & AttrOwner) == AttrOwner)
				{
					packet.WriteString(ExtendedOwner);
				}
			}
		}

		/// <summary>
		/// Starts from "-rwxrwxrwx" and sets the first character to 'd' or 'l'; symlink wins if
		/// both apply. bit then walks from 256 down to 1 across positions 1 to 9, and each position
		/// whose bit is clear becomes '-'. Permissions 493 (octal 755) gives "-rwxr-xr-x".
		/// </summary>
		public String ToPermissionString()
		{
			byte[] chars = BufferHelper.GetBytes("-rwxrwxrwx");
			if (IsDirectory || GetVersion() == TypeDirectory)
			{
				chars[0] = 100;
			}
			if (IsSymlink || GetVersion() == TypeSymlink)
			{
				chars[0] = 108;
			}
			int bit = 256;
			int index = 1;
			while (bit > 0)
			{
				if ((bit & Permissions) != bit)
				{
					chars[index] = 45;
				}
				bit /= 2;
				index++;
			}
			return BufferHelper.GetString(chars);
		}

		/// <summary>
		/// Flags used to indicate which extended attributes of a file are set.
		/// </summary>
		public int GetFlags()
		{
			return Flags;
		}
		public void SetFlags(int value)
		{
			Flags = value;
		}
		public long GetAccessTime()
		{
			return AccessTime;
		}
		public void SetAccessTime(long value)
		{
			AccessTime = value;
		}
		public int GetAccessTimeSubsecond()
		{
			return AccessTimeSubsecond;
		}
		public void SetAccessTimeSubsecond(int value)
		{
			AccessTimeSubsecond = value;
		}
		public string GetAclText()
		{
			return AclText;
		}
		public void SetAclText(string value)
		{
			AclText = value;
		}
		public long GetAllocation()
		{
			return Allocation;
		}
		public void SetAllocation(long value)
		{
			Allocation = value;
		}
		public int GetUserId()
		{
			return UserId;
		}
		public void SetUserId(int value)
		{
			UserId = value;
		}
		public int GetGroupId()
		{
			return GroupId;
		}
		public void SetGroupId(int value)
		{
			GroupId = value;
		}
		public long GetModifyTime()
		{
			return ModifyTime;
		}
		public void SetModifyTime(long value)
		{
			ModifyTime = value;
		}
		public int GetModifyTimeSubsecond()
		{
			return ModifyTimeSubsecond;
		}
		public void SetModifyTimeSubsecond(int value)
		{
			ModifyTimeSubsecond = value;
		}
		public long GetSize()
		{
			return Size;
		}
		public void SetSize(long value)
		{
			Size = value;
		}
		public int GetVersion()
		{
			return Version;
		}
		public void SetVersion(int value)
		{
			Version = value;
		}
		public string GetGroupName()
		{
			return GroupName;
		}
		public void SetGroupName(string value)
		{
			GroupName = value;
		}
		public bool GetIsDirectory()
		{
			return IsDirectory;
		}
		public void SetIsDirectory(bool value)
		{
			IsDirectory = value;
		}
		public bool GetIsSymlink()
		{
			return IsSymlink;
		}
		public void SetIsSymlink(bool value)
		{
			IsSymlink = value;
		}
		public int GetLinkCount()
		{
			return LinkCount;
		}
		public void SetLinkCount(int value)
		{
			LinkCount = value;
		}
		public string GetExtendedOwner()
		{
			return ExtendedOwner;
		}
		public void SetExtendedOwner(string value)
		{
			ExtendedOwner = value;
		}
		public string GetMimeType()
		{
			return MimeType;
		}
		public void SetMimeType(string value)
		{
			MimeType = value;
		}
		public long GetCreateTime()
		{
			return CreateTime;
		}
		public void SetCreateTime(long value)
		{
			CreateTime = value;
		}
		public int GetCreateTimeSubsecond()
		{
			return CreateTimeSubsecond;
		}
		public void SetCreateTimeSubsecond(int value)
		{
			CreateTimeSubsecond = value;
		}
		/// <summary>
		/// Specifies an implementation-specific alphanumeric string that identifies the owner of the file.
		/// </summary>
		public string GetOwnerName()
		{
			return OwnerName;
		}
		public void SetOwnerName(string value)
		{
			OwnerName = value;
		}
		/// <summary>
		/// Specifies the Unix permissions of the resource.
		/// </summary>
		public int GetPermissions()
		{
			return Permissions;
		}
		public void SetPermissions(int value)
		{
			Permissions = value;
		}
		/// <summary>
		/// Renders Permissions in base 8: 493 returns "755".
		/// </summary>
		public string GetOctalPermissions()
		{
			return System.Convert.ToString(Permissions, 8);
		}
		/// <summary>
		/// Null or empty text sets Permissions to 0. Otherwise the text is parsed as base 8, so
		/// "755" gives 493, and Convert.ToInt32 throws FormatException on a digit such as 8 or 9.
		/// </summary>
		public void SetOctalPermissions(string value)
		{
			if (BufferHelper.IsNullOrEmpty(value))
			{
				Permissions = 0;
				return;
			}
			Permissions = System.Convert.ToInt32(value, 8);
		}
		public int GetTextHint()
		{
			return TextHint;
		}
		public void SetTextHint(int value)
		{
			TextHint = value;
		}
		/// <summary>
		/// Shallow copy via MemberwiseClone. Every field is a value type or a string, so later
		/// setter calls on either object leave the other unchanged.
		/// </summary>
		public object CloneAttributes()
		{
			return MemberwiseClone();
		}
	}
}
