/*
 * Holds shared SFTP and session constants plus static helpers used when moving files over SSH. The
 * path helpers split, collapse and rejoin local paths so that CanonicalizePath can reject any
 * request whose canonical form escapes the served root. The message builders start every packet
 * with CreateMessage and then append fields for open, read and write requests.
 * CreateOpenRequestCore chooses its flags by protocol version, and CreateWriteRequest translates
 * line endings for ASCII transfers. The newline translators keep a one-element readExtChar array
 * across calls so that a \r split from its \n at a buffer edge is still matched, which means
 * callers must reuse the same array for one transfer.
 */
using System;
using ScpIO;

namespace AeadCiphers
{
	internal partial class ProtocolHelpers
	{
		public const int EOL = 1100;

		public const int TERMINALCONNECTED = 1101;

		public const int TERMINALDISCONNECTED = 1102;

		public const int TERMINALMODES = 1103;

		public const int STDIN = 1104;

		public const int STDOUT = 1105;

		public const int STDERR = 1106;

		public const int ERROR2 = 1107;

		public const int BEFOREEXEC = 1108;

		public const int EXEC = 1109;

		/// <summary>
		/// SFTP packet type numbers, written as the type byte by CreateMessage.
		/// </summary>
		public const byte SSH_FXP_INIT = 1;

		public const byte SSH_FXP_VERSION = 2;

		public const byte SSH_FXP_OPEN = 3;

		public const byte SSH_FXP_CLOSE = 4;

		public const byte SSH_FXP_READ = 5;

		public const byte SSH_FXP_WRITE = 6;

		public const byte SSH_FXP_LSTAT = 7;

		public const byte SSH_FXP_FSTAT = 8;

		public const byte SSH_FXP_SETSTAT = 9;

		public const byte SSH_FXP_FSETSTAT = 10;

		public const byte SSH_FXP_OPENDIR = 11;

		public const byte SSH_FXP_READDIR = 12;

		public const byte SSH_FXP_REMOVE = 13;

		public const byte SSH_FXP_MKDIR = 14;

		public const byte SSH_FXP_RMDIR = 15;

		public const byte SSH_FXP_REALPATH = 16;

		public const byte SSH_FXP_STAT = 17;

		public const byte SSH_FXP_RENAME = 18;

		public const byte SSH_FXP_READLINK = 19;

		public const byte SSH_FXP_SYMLINK = 20;

		public const byte SSH_FXP_STATUS = 101;

		public const byte SSH_FXP_HANDLE = 102;

		public const byte SSH_FXP_DATA = 103;

		public const byte SSH_FXP_NAME = 104;

		public const byte SSH_FXP_ATTRS = 105;

		public const byte SSH_FXP_EXTENDED = 200;

		public const byte SSH_FXP_EXTENDED_REPLY = 201;

		public const int PROTO_TERMS_IMODE_ICRNL = 1;

		public const int PROTO_TERMS_OMODE_ONLCR = 1;

		public const int PROTO_TERMS_CS7 = 2;

		public const int PROTO_TERMS_CS8 = 2;

		public const int PROTO_TERMS_PARENB = 4;

		public const int PROTO_TERMS_INPCK = 4;

		public const int PROTO_TERMS_PARODD = 8;

		public const int PROTO_TERMS_CREAD = 16;

		public const int PROTO_TERMS_OPOST = 32;

		public const int PROTO_TERMS_ONOCR = 64;

		public const int PROTO_TERMS_OCRNL = 128;

		public const int PROTO_TERMS_IGNCR = 256;

		public const int PROTO_TERMS_TTY_OP_ISPEED = 65536;

		public const int PROTO_TERMS_TTY_OP_OSPEED = 131072;

		public const int PROTO_TERMS_VINTR = 262144;

		public const int PROTO_TERMS_VEOF = 524288;

		public const int PROTO_TERMS_VEOL = 1048576;

		public const int SIG_INT = 6;

		public const int SIG_ILL = 5;

		public const int SIG_HUP = 4;

		public const int SIG_ABRT = 3;

		public const int SIG_TERM = 2;

		public const int SIG_KILL = 1;

		public const int INTERRUPT = 1;

		public const int TERMS_SERVER_INTERRUPT = 2;

		public const int BROKEN_PIPE = 4;

		public const int SSH_COMMAND_OPTIONS = 8;

		public const int TERMS_SERVER_UNSUPPORTED_COMMAND = 16;

		public const int TERMS_STDIN_TIMEOUT = 32;

		public const int PROTO_TERMS_CLEAR = 64;

		public const int SSH_COMMAND = 7;

		public const int SSH_COMMAND_OTHERCHAN_REQUEST = 0;

		public const int ALREADY_IN_PROGRESS = 1;

		public const int UNREAL = 2;

		public const int EMPTY = 3;

		public const int NO_VOICECHAT_INTRODUCTION = 4;

		/// <summary>
		/// CreateOpenRequestCore uses the literals 8, 16 and 32, equal to O_CREAT, O_TRUNC and
		/// O_EXCL here, in its branch for version 4 and below.
		/// </summary>
		public const int O_CREAT = 8;
		public const int O_TRUNC = 16;
		public const int O_EXCL = 32;
		public const int O_SPECIAL = 64;
		public const int O_READ_ACCESS = 128;
		public const int O_WRITE_ACCESS = 256;
		public const int O_APPEND_ACCESS = 512;
		public const int O_CREATE_NEW_ACCESS = 1024;
		public const int O_CREATE_ALWAYS_ACCESS = 2048;

		/// <summary>
		/// SFTP status codes, which GetStatusMessage turns into text.
		/// </summary>
		public const int SSH_FX_OK = 0;
		public const int SSH_FX_EOF = 1;
		public const int SSH_FX_NO_SUCH_FILE = 2;
		public const int SSH_FX_PERMISSION_DENIED = 3;
		public const int SSH_FX_FAILURE = 4;
		public const int SSH_FX_BAD_MESSAGE = 5;
		public const int SSH_FX_NO_CONNECTION = 6;
		public const int SSH_FX_CONNECTION_LOST = 7;
		public const int SSH_FX_OP_UNSUPPORTED = 8;

		public const int SSH_FX_INVALID_HANDLE = 9;
		public const int SSH_FX_NO_SUCH_PATH = 10;
		public const int SSH_FX_FILE_ALREADY_EXISTS = 11;
		public const int SSH_FX_WRITE_PROTECT = 12;
		public const int SSH_FX_NO_MEDIA = 13;
		public const int SSH_FX_NO_SPACE_ON_FILESYSTEM = 14;
		public const int SSH_FX_QUOTA_EXCEEDED = 15;
		public const int SSH_FX_UNKNOWN_PRINCIPAL = 16;
		public const int SSH_FX_LOCK_CONFLICT = 17;
		public const int SSH_FX_DIR_NOT_EMPTY = 18;
		public const int SSH_FX_NOT_A_DIRECTORY = 19;
		public const int SSH_FX_INVALID_FILENAME = 20;
		public const int SSH_FX_LINK_LOOP = 21;
		public const int SSH_FX_CANNOT_DELETE = 22;
		public const int SSH_FX_INVALID_PARAMETER = 23;
		public const int SSH_FX_FILE_IS_A_DIRECTORY = 24;
		public const int SSH_FX_BYTE_RANGE_LOCK_CONFLICT = 25;
		public const int SSH_FX_BYTE_RANGE_LOCK_REFUSED = 26;
		public const int SSH_FX_DELETE_PENDING = 27;
		public const int SSH_FX_FILE_CORRUPT = 28;
		public const int SSH_FX_OWNER_INVALID = 29;
		public const int SSH_FX_GROUP_INVALID = 30;
		public const int SSH_FX_NO_MATCHING_BYTE_RANGE_LOCK = 31;

		public const int CHANNELSTATE = -1;

		public const int IN_CALL = 0;

		public const int OUT_CALL = 1;

		public const int IN_VIDEOCALL = 2;

		public const int OUT_VIDEOCALL = 3;

		public const int INITIALIZING = 4;

		public const int ABORT = 5;

		public const int AUTHENTICATING = 6;

		public const int LOGGEDIN = 7;

		public const int LISTEN = 8;

		public const int LISTENING = 9;

		public const int INCOMING_RING = 10;

		public const int HOLD = 11;

		public const int RETRIEVE = 12;

		public const int RENEGOTIATE = 13;

		public const int KEEP_ALIVE = 14;

		public const int DISCONNECT = 15;

		public const int CHAT = 16;

		public const int LISTEN_TIMEOUT = 17;

		public const int NOT_FOUND = 18;

		public const int SIGNED_OUT = 19;

		public const int DIRECTION_INCOMPATIBLE = 20;

		public const int BANNED = 21;

		public const int LEFT_LOGJAM = 22;

		public const int NUM_TERMINATION_CODES = 23;

		public const int STATE_24 = 24;

		public const int STATE_25 = 25;

		public const int STATE_26 = 26;

		public const int STATE_27 = 27;

		public const int STATE_28 = 28;

		public const int SSH_SERVER_CONTRACT_REQUEST = 0;

		public const int SSH_SERVER_CONTRACT_ACCEPT = 1;

		/// <summary>
		/// CreateWriteRequest translates line endings only when the mode equals OP_MODE_ASCII.
		/// </summary>
		public const int OP_MODE_BINARY = 0;

		public const int OP_MODE_ASCII = 1;

		public const int OP_MODE_OTHER = 3;

		public const string NewlineOption = "newline";

		/// <summary>
		/// Number of bytes ComputeHash reads at a time.
		/// </summary>
		public const int BufferSize = 4096;

		public const int MaxPacketSize = 131072;

		public const int DefaultFileMode = 420; // octal 644

		public const int DefaultDirectoryMode = 493; // octal 755

		/// <summary>
		/// Error code for the EngineExceptions thrown by the path helpers.
		/// </summary>
		private const int PathErrorCode = 2001;

		public static bool IsConnectedPath(LocalFileInfo e)
		{
			return e.IsConnected();
		}

		public static string CanonicalizePath(string @base, string path)
		{
			string getCanonPath = path;
			if (IsRooted(getCanonPath))
			{
				getCanonPath = BufferHelper.SubstringFrom(getCanonPath, 1);
			}

			if (@base.EndsWith(":", StringComparison.Ordinal))
			{
				@base += "/";
			}
			LocalFileInfo file = new LocalFileInfo(@base, getCanonPath);
			try
			{
				getCanonPath = file.GetCanonicalPath();
			}
			catch (System.IO.IOException e)
			{
				string msg = "Could not get canonical path for\"" + path + "\": " + EngineException.GetStackTrace(e);
				throw new EngineException(PathErrorCode, msg);
			}
			if (IsOutsideRoot(getCanonPath, @base))
			{
				string msg = "Specified path is invalid (\"" + path + "\")";
				throw new EngineException(PathErrorCode, msg);
			}
			return getCanonPath;
		}

		/// <summary>
		/// The first argument is the path being tested and the second is the root. The comparison
		/// runs after "." and ".." are collapsed and ignores case only where the file system does
		/// (Windows, macOS); elsewhere "/a/B" is a sibling of "/a/b". For example, "/a/bc" is
		/// outside "/a/b" because the character after the shared prefix is 'c', not '/'. "/a/b/c"
		/// is inside.
		/// </summary>
		public static bool IsOutsideRoot(string home, string @base)
		{
			@base = NormalizePath(@base);
			home = NormalizePath(home);
			// A shorter normalized path cannot lie at or below the root.
			if (home.Length < @base.Length)
			{
				return true;
			}
			if (!home.StartsWith(@base, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
			{
				return true;
			}
			// When the base ends with '/', as the root "/" does, a prefix match is enough;
			// otherwise the character right after the prefix must be '/'.
			return home.Length > @base.Length && !@base.EndsWith("/", StringComparison.Ordinal) && home[@base.Length] != '/';
		}

		/// <summary>
		/// Both separator styles count, so "\x" is rooted as well.
		/// </summary>
		public static bool IsRooted(string path)
		{
			return path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("\\", StringComparison.Ordinal);
		}

		public static bool IsExistingDirectory(string jar)
		{
			LocalFileInfo file = new LocalFileInfo(jar);
			return file.IsDirectory() && file.Exists();
		}

		/// <summary>
		/// A rooted path replaces the base unless absolute is set, in which case its single leading
		/// separator is dropped and the path is appended. One trailing separator on the base is
		/// trimmed before the join with '/'. Example: ("/srv/", "\x", true) gives "/srv/x",
		/// ("/srv", "/x", false) gives "/x", and an empty base with "x" gives "/x".
		/// </summary>
		internal static string CombinePath(string @base, string path, bool absolute)
		{
			if (IsRooted(path))
			{
				if (absolute)
				{
					path = BufferHelper.SubstringFrom(path, 1);
				}
				else
				{
					return path;
				}
			}
			if (@base.EndsWith("/", StringComparison.Ordinal) || @base.EndsWith("\\", StringComparison.Ordinal))
			{
				@base = BufferHelper.SubstringRange(@base, 0, @base.Length - 1);
			}
			return @base + "/" + path;
		}

		/// <summary>
		/// Each element is appended under the previous result, rooted ones included, because
		/// absolute is passed as true.
		/// </summary>
		internal static string CombinePaths(string @base, string[] paths)
		{
			for (int i = 0; i < paths.Length; i++)
			{
				@base = CombinePath(@base, paths[i], true);
			}
			return @base;
		}

		internal static string GetRelativePath(string @base, string path)
		{
			LocalFileInfo file = new LocalFileInfo(path);
			try
			{
				string canonPath = file.GetCanonicalPath();
				if (canonPath.Length == @base.Length)
				{
					return "/";
				}
				canonPath = BufferHelper.SubstringFrom(canonPath, @base.Length);
				return canonPath.Replace("\\", "/");
			}
			catch (System.IO.IOException e)
			{
				string msg = "Could not get canonical path for\"" + path + "\": " + EngineException.GetStackTrace(e);
				throw new EngineException(PathErrorCode, msg);
			}
		}

		/// <summary>
		/// Splits on both / and \, drops "." segments, and lets each ".." erase itself and the
		/// nearest earlier surviving segment. A ".." with nothing left to erase is simply dropped,
		/// so the result never climbs above the root. Example: segments a, ., b, .., c leave a and
		/// c, joined as "/a/c".
		/// </summary>
		internal static string NormalizePath(string path)
		{
			string[] pathElems = BufferHelper.Tokenize(path, "/\\", false, false);
			for (int i = 0; i < pathElems.Length; i++)
			{
				if (pathElems[i].Equals("."))
				{
					pathElems[i] = null;
				}
				else if (pathElems[i].Equals(".."))
				{
					pathElems[i] = null;
					if (i > 0)
					{
						for (int j = i - 1; j >= 0; j--)
						{
							if (pathElems[j] != null)
							{
								pathElems[j] = null;
								break;
							}
						}
					}
				}
			}
			return JoinPathSegments(pathElems);
		}

		/// <summary>
		/// Null entries are skipped, and each kept segment gets a leading '/', so the result always
		/// starts with '/' and an all-null array yields "/".
		/// </summary>
		internal static string JoinPathSegments(string[] path)
		{
			HexDumpBuilder stringBuffer = new HexDumpBuilder();
			for (int i = 0; i < path.Length; i++)
			{
				if (path[i] != null)
				{
					stringBuffer.Append("/");
					stringBuffer.Append(path[i]);
				}
			}
			if (stringBuffer.Length == 0)
			{
				return "/";
			}
			return stringBuffer.GetText();
		}

		internal static string FormatTime(long time, string olderFmt, string newerFmt)
		{
			return FormatTimeWith(time, olderFmt, newerFmt, false);
		}

		/// <summary>
		/// A non-empty olderFmt wins over newerFmt, which is used only when olderFmt is empty;
		/// olderFmt must not be null. With no format an ls-style default applies: dates from an
		/// earlier year than now show the year, and others show hour and minute. The year test uses
		/// the UTC date, while the output is in local time unless utc is set.
		/// </summary>
		internal static string FormatTimeWith(long time, string olderFmt, string newerFmt, bool utc)
		{
			DateFormatter now = DateFormatter.Now();
			DateFormatter date = new DateFormatter(time).AsUtc();
			DateFormatter targetDate = utc ? date : date.ToLocal();
			string fmt = olderFmt.Length > 0 ? olderFmt : newerFmt;
			if (fmt != null && fmt.Length > 0)
			{
				return targetDate.Format(fmt);
			}
			if (date.GetYear() < now.GetYear())
			{
				return targetDate.Format("MMM dd  yyyy");
			}
			else
			{
				return targetDate.Format("MMM dd HH:mm");
			}
		}

		internal static bool CheckAccess(string realPath, SftpAttributes attrs, int onlyset, bool absolute)
		{
			return CheckAccess(new LocalFileInfo(realPath), attrs, onlyset, absolute);
		}

		/// <summary>
		/// Hashes length bytes starting at position, using the named algorithm. Each read asks for
		/// at most the remaining count, so nothing past the range is hashed; for example, position
		/// 0 and length 10000 read 4096, 4096, then 1808 bytes.
		/// </summary>
		internal static byte[] ComputeHash(string path, long position, long length, String type)
		{
			CryptoEngine digest = new CryptoEngine();
			digest.SetAlgorithm(type);
			ReadOnlyFileStream file = new ReadOnlyFileStream(path);
			byte[] buffer = new byte[BufferSize];
			int amount = 0;
			file.Seek(position);
			while ((amount = file.Read(buffer, 0, (int)Math.Min(length, BufferSize))) > 0)
			{
				digest.Update(buffer, 0, amount, false);
				length -= amount;
			}
			file.Close();
			// The file ended before the range was covered, so the hash is not produced.
			if (length > 0)
			{
				throw new EngineException(305, "Failed to calculator hash.");
			}
			digest.UpdateFinal(new byte[0], true);
			return digest.GetDigest();
		}

		/// <summary>
		/// Nothing changes unless the create time is positive. The subsecond part is divided by
		/// 1,000,000 with integer division before it is added.
		/// </summary>
		public static void SetFileTime(String path, SftpAttributes f)
		{
			LocalFileInfo file = new LocalFileInfo(path);
			if (f.GetCreateTime() > 0)
			{
				long modTime = f.GetCreateTime() + f.GetCreateTimeSubsecond() / 1000000;
				file.SetLastModified(modTime);
			}
		}

		/// <summary>
		/// Reads the ';'-separated Name=value list that SerializeAttributes writes. The pairing of
		/// keys to fields is the same in both, so each serialized value parses back into the field
		/// it came from. Unknown names are ignored.
		/// </summary>
		public static void ParseAttributes(SftpAttributes file, string ext)
		{
			string[] @params = BufferHelper.Tokenize(ext, ";", true, false);
			for (int i = 0; i < @params.Length; i++)
			{
				ConfigArgs parameter = new ConfigArgs(@params[i]);
				if (parameter.NameEquals("MIMEType"))
				{
					file.SetMimeType(parameter.GetString());
				}
				else if (parameter.NameEquals("AllocationSize"))
				{
					file.SetAllocation(parameter.GetLong());
				}
				else if (parameter.NameEquals("ATimeNS"))
				{
					file.SetAccessTimeSubsecond(parameter.GetInt());
				}
				else if (parameter.NameEquals("MTimeNS"))
				{
					file.SetCreateTimeSubsecond(parameter.GetInt());
				}
				else if (parameter.NameEquals("CreateTimeNS"))
				{
					file.SetModifyTimeSubsecond(parameter.GetInt());
				}
				else if (parameter.NameEquals("TextHint"))
				{
					file.SetTextHint(parameter.GetInt());
				}
				else if (parameter.NameEquals("LinkCount"))
				{
					file.SetLinkCount(parameter.GetInt());
				}
				else if (parameter.NameEquals("UntranslatedName"))
				{
					file.SetExtendedOwner(parameter.GetString());
				}
			}
		}

		/// <summary>
		/// Always writes all eight entries in a fixed order, separated by ';' with no trailing ';'.
		/// </summary>
		public static string SerializeAttributes(SftpAttributes file)
		{
			HexDumpBuilder stringBuffer = new HexDumpBuilder();
			stringBuffer.Append("MIMEType").Append("=").Append(file.GetMimeType()).Append(";");
			stringBuffer.Append("AllocationSize").Append("=").AppendValue(file.GetAllocation()).Append(";");
			stringBuffer.Append("ATimeNS").Append("=").AppendValue(file.GetAccessTimeSubsecond()).Append(";");
			stringBuffer.Append("MTimeNS").Append("=").AppendValue(file.GetCreateTimeSubsecond()).Append(";");
			stringBuffer.Append("CreateTimeNS").Append("=").AppendValue(file.GetModifyTimeSubsecond()).Append(";");
			stringBuffer.Append("TextHint").Append("=").AppendValue(file.GetTextHint()).Append(";");
			stringBuffer.Append("LinkCount").Append("=").AppendValue(file.GetLinkCount()).Append(";");
			stringBuffer.Append("UntranslatedName").Append("=").Append(file.GetExtendedOwner());
			return stringBuffer.GetText();
		}

		/// <summary>
		/// SSH_FX_FAILURE has no case of its own and, like any unknown code, gives "Server error.";
		/// the two byte-range lock codes share one message.
		/// </summary>
		public static string GetStatusMessage(int code)
		{
			switch (code)
			{
				case SSH_FX_OK:
					{
						return "OK";
					}

				case SSH_FX_EOF:
					{
						return "End of file reached.";
					}

				case SSH_FX_NO_SUCH_FILE:
					{
						return "File does not exist.";
					}

				case SSH_FX_PERMISSION_DENIED:
					{
						return "Permission denied.";
					}

				case SSH_FX_BAD_MESSAGE:
					{
						return "Bad message received.";
					}

				case SSH_FX_NO_CONNECTION:
					{
						return "No connection.";
					}

				case SSH_FX_CONNECTION_LOST:
					{
						return "Connection lost";
					}

				case SSH_FX_OP_UNSUPPORTED:
					{
						return "Operation not supported.";
					}

				case SSH_FX_INVALID_HANDLE:
					{
						return "The handle value was invalid.";
					}

				case SSH_FX_NO_SUCH_PATH:
					{
						return "The file path does not exist or is invalid.";
					}

				case SSH_FX_FILE_ALREADY_EXISTS:
					{
						return "File already exists.";
					}

				case SSH_FX_WRITE_PROTECT:
					{
						return "The file is on read-only media, or the media is write protected.";
					}

				case SSH_FX_NO_MEDIA:
					{
						return "The requested operation cannot be completed because there is no media available in the drive.";
					}

				case SSH_FX_NO_SPACE_ON_FILESYSTEM:
					{
						return "Out of space.";
					}

				case SSH_FX_QUOTA_EXCEEDED:
					{
						return "Quota exceeded.";
					}

				case SSH_FX_UNKNOWN_PRINCIPAL:
					{
						return "The principal specified is unknown.";
					}

				case SSH_FX_LOCK_CONFLICT:
					{
						return "The file could not be opened because it is locked by another process.";
					}

				case SSH_FX_DIR_NOT_EMPTY:
					{
						return "The directory is not empty.";
					}

				case SSH_FX_NOT_A_DIRECTORY:
					{
						return "The specified file is not a directory.";
					}

				case SSH_FX_INVALID_FILENAME:
					{
						return "The filename is not valid.";
					}

				case SSH_FX_LINK_LOOP:
					{
						return "Too many symbolic links.";
					}

				case SSH_FX_CANNOT_DELETE:
					{
						return "The file cannot be deleted.";
					}

				case SSH_FX_INVALID_PARAMETER:
					{
						return "One of the parameters was invalid.";
					}

				case SSH_FX_FILE_IS_A_DIRECTORY:
					{
						return "The specified file is a directory.";
					}

				case SSH_FX_BYTE_RANGE_LOCK_CONFLICT:
				case SSH_FX_BYTE_RANGE_LOCK_REFUSED:
					{
						return "The byte range could not be locked.";
					}

				case SSH_FX_DELETE_PENDING:
					{
						return "An operation was attempted on a file for which a delete operation is pending.";
					}

				case SSH_FX_FILE_CORRUPT:
					{
						return "File is corrupt.";
					}

				case SSH_FX_OWNER_INVALID:
					{
						return "The specified owner is not valid.";
					}

				case SSH_FX_GROUP_INVALID:
					{
						return "The specified group is not valid.";
					}

				case SSH_FX_NO_MATCHING_BYTE_RANGE_LOCK:
					{
						return "The byte range lock could not be obtained.";
					}

				default:
					{
						return "Server error.";
					}
			}
		}

		/// <summary>
		/// Only the exact string "\" is changed, turning a Windows server's root into "/"; every
		/// other path is returned untouched.
		/// </summary>
		public static string ConvertSeparator(bool windowsServer, string path)
		{
			if (windowsServer && path.Equals("\\"))
			{
				return "/";
			}
			return path;
		}

		/// <summary>
		/// For Windows servers, null inputs count as empty, a path starting with '/' is returned as
		/// is, and otherwise one '/' is put between a non-empty base and the path: ("/dir", "f")
		/// gives "/dir/f" and ("", "f") gives "f". Other servers go through
		/// ThreadWaiter.ResolvePath, after which any backslash becomes SshAlgorithms.PathSeparator.
		/// </summary>
		public static string CombineUrl(bool windows, string basePath, string path)
		{
			if (windows)
			{
				if (basePath == null)
				{
					basePath = "";
				}
				if (path == null)
				{
					path = "";
				}
				if (path.StartsWith("/", StringComparison.Ordinal))
				{
					return path;
				}
				else
				{
					if (basePath.Length > 0 && !basePath.EndsWith("/", StringComparison.Ordinal))
					{
						basePath += "/";
					}
					return basePath + path;
				}
			}
			return ThreadWaiter.ResolvePath(basePath, path).Replace("\\", SshAlgorithms.PathSeparator);
		}

		/// <summary>
		/// True only when both arrays are non-empty and differ, so a null or empty end-of-line
		/// definition turns off translation in CreateWriteRequest.
		/// </summary>
		public static bool HasDifferentBytes(byte[] arr1, byte[] arr2)
		{
			return arr1 != null && arr1.Length > 0 && arr2 != null && arr2.Length > 0 && !BufferHelper.BytesEqual(arr1, arr2);
		}

		/// <summary>
		/// Copies buf to bos with each occurrence of transText replaced by nlDef. readExtChar[0] is
		/// -1 when nothing is held; otherwise it holds a '\r' kept back from the previous buffer.
		/// Example with transText "\r\n" and nlDef "\n": buffer "ab\r" writes "ab" and holds '\r',
		/// then buffer "\ncd" writes "\n" and "cd". If the next buffer does not start with '\n',
		/// the held byte is written unchanged first.
		/// </summary>
		public static void NormalizeNewlines(StreamAdapter bos, byte[] buf, byte[] transText, byte[] nlDef, int[] readExtChar)
		{
			int ofs = 0;
			bool doubleByte = transText.Length == 2 && transText[0] == (byte)('\r') && transText[1] == (byte)('\n');
			if (readExtChar[0] != -1)
			{
				if (doubleByte && readExtChar[0] == '\r' && buf.Length > 0 && buf[0] == '\n')
				{
					bos.Write(nlDef);
					ofs = 1;
				}
				else
				{
					bos.WriteByte(readExtChar[0]);
				}
				readExtChar[0] = -1;
			}
			while (ofs < buf.Length)
			{
				// doubleByte handling of the EOL is done by checking for \r\n's.  All other EOLs should only match against one character.
				bool eolFound = true;
				// Too few bytes remain for a full match, so this position is copied or held one
				// byte at a time.
				if (ofs + transText.Length > buf.Length)
				{
					eolFound = false;
				}
				else
				{
					for (int i = 0; i < transText.Length; i++)
					{
						eolFound = buf[ofs + i] == transText[i];
						if (!eolFound)
							break;
					}
				}
				if (eolFound)
				{
					bos.Write(nlDef);
					ofs += transText.Length;
				}
				else
				{
					// A trailing \r is held back in case its \n arrives in the next buffer.
					if (doubleByte && buf[ofs] == '\r' && ofs + 1 == buf.Length)
					{
						readExtChar[0] = '\r';
						ofs++;
					}
					else
					{
						bos.Write(buf, ofs, 1);
						ofs++;
					}
				}
			}
		}

		/// <summary>
		/// Follows the same translation and carry rules as NormalizeNewlines, but reads only the
		/// first bufLen bytes of buf and returns the output as a new array.
		/// </summary>
		public static byte[] NormalizeNewlinesToBytes(byte[] buf, byte[] transText, byte[] nlDef, int bufLen, int[] readExtChar)
		{
			ByteQueue2 @out = new ByteQueue2();
			int ofs = 0;
			bool doubleByte = transText.Length == 2 && transText[0] == (byte)('\r') && transText[1] == (byte)('\n');
			if (readExtChar[0] != -1)
			{
				if (doubleByte && readExtChar[0] == '\r' && bufLen > 0 && buf[0] == '\n')
				{
					for (int i = 0; i < nlDef.Length; i++)
					{
						@out.Add(nlDef[i]);
					}
					ofs = 1;
				}
				else
				{
					@out.Add((byte)readExtChar[0]);
				}
				readExtChar[0] = -1;
			}
			while (ofs < bufLen)
			{
				// doubleByte handling of the EOL is done by checking for \r\n's.  All other EOLs should only match against one character.
				bool eolFound = true;
				if (ofs + transText.Length > bufLen)
				{
					eolFound = false;
				}
				else
				{
					for (int i = 0; i < transText.Length; i++)
					{
						eolFound = buf[ofs + i] == transText[i];
						if (!eolFound)
							break;
					}
				}
				if (eolFound)
				{
					for (int i = 0; i < nlDef.Length; i++)
					{
						@out.Add(nlDef[i]);
					}
					ofs += transText.Length;
				}
				else
				{
					// A trailing \r is held back in case its \n arrives in the next buffer.
					if (doubleByte && buf[ofs] == '\r' && ofs + 1 == bufLen)
					{
						readExtChar[0] = '\r';
						ofs++;
					}
					else
					{
						@out.Add(buf[ofs]);
						ofs++;
					}
				}
			}
			byte[] ret = new byte[@out.ToArray().Length];
			ArrayHelper.Copy(@out.ToArray(), 0, ret, 0, ret.Length);
			return ret;
		}

		/// <summary>
		/// Keeps the queue ordered by GetByte(1) and inserts after the last entry whose value is
		/// less than or equal, so equal values keep their arrival order. A value of 2 is always
		/// appended. Example: with values 1, 3, 5 and a new 4, the last entry is 5, the scan from
		/// index 1 finds 3 and inserts at 2, giving 1, 3, 4, 5; a new 0 goes to the front.
		/// </summary>
		public static void InsertSorted(DataEventArgs bp, ObjectList queue)
		{
			if (queue.Count == 0)
			{
				queue.Add(bp);
				return;
			}
			int type = bp.GetByte(1);
			if (type == 2)
			{
				queue.Add(bp);
				return;
			}
			if (((DataEventArgs)CollectionHelper.Last(queue)).GetByte(1) <= type)
			{
				queue.Add(bp);
				return;
			}
			for (int i = queue.Count - 2; i >= 0; i--)
			{
				if (((DataEventArgs)queue[i]).GetByte(1) <= type)
				{
					queue.Insert(bp, i + 1);
					return;
				}
			}
			queue.Insert(bp, 0);
		}

		/// <summary>
		/// Starts an SFTP packet with a 32-bit length field of zero, then the type byte, then a
		/// zero request id for every type except SSH_FXP_INIT, whose packet has no id field.
		/// </summary>
		public static DataEventArgs CreateMessage(byte buftype)
		{
			DataEventArgs bp = new DataEventArgs();
			bp.WriteInt(0);
			bp.WriteByte(buftype);
			if (buftype != SSH_FXP_INIT)
			{
				bp.WriteInt(0);
			}
			return bp;
		}

		/// <summary>
		/// Maps the bool to 1 or 0. CreateOpenRequestCore also accepts other overwrite values; in
		/// the branches that read overwrite, these set neither extra bit for version 4 and below
		/// and give flags 3 for later versions.
		/// </summary>
		public static DataEventArgs CreateOpenRequest(String directory, String path, int operation, long offset, int version, int textMode, bool overwrite, bool windowsServer, String basePath, String charset)
		{
			return CreateOpenRequestCore(directory, path, operation, offset, version, textMode, overwrite ? 1 : 0, windowsServer, basePath, charset);
		}

		public static DataEventArgs CreateOpenRequestCore(String directory, String path, int operation, long offset, int version, int textMode, int overwrite, bool windowsServer, String basePath, String charset)
		{
			string openPath = path;
			// A path that already starts with basePath is used as given, and anything else is
			// joined onto directory with CombineUrl.
			if (!openPath.StartsWith(ConvertSeparator(windowsServer, basePath), StringComparison.Ordinal))
			{
				openPath = CombineUrl(windowsServer, directory, path);
			}
			DataEventArgs bp = CreateMessage(SSH_FXP_OPEN);
			bp.WriteString(openPath, charset);
			int openFlags = 0;
			// For version 5 and above, most branches write an extra int ahead of the flags,
			// matching the desired-access field those SFTP versions place before the flags;
			// operation 15 and unknown operations write none.
			switch (operation)
			{
				case 3:
				case 17:
					{
						if (version >= 5)
						{
							bp.WriteInt(129);
						}
						if (version <= 4)
						{
							openFlags = 1;
						}
						else
						{
							openFlags = 2;
						}
						break;
					}

				case 12:
					{
						if (version >= 5)
						{
							bp.WriteInt(258);
						}
						openFlags = 2;
						break;
					}

				case 4:
				case 14:
				case 18:
					{
						if (version >= 5)
						{
							int access = 258;
							if (offset > 0L)
							{
								access |= 4;
							}
							bp.WriteInt(access);
						}
						// Example: version 3, offset 0 and overwrite 1 give 2 | 8 | 16 = 26, while
						// a non-zero offset leaves the flags at 2. At version 5 an offset of 100
						// makes the extra int 258 | 4 = 262.
						if (version <= 4)
						{
							openFlags = 2;
							if (offset == 0L)
							{
								openFlags |= 8;
								if (overwrite == 1)
								{
									openFlags |= 16;
								}
								else if (overwrite == 0)
								{
									openFlags |= 32;
								}
							}
						}
						else if (overwrite == 1)
						{
							openFlags = 1;
						}
						else if (overwrite == 0)
						{
							openFlags = 0;
						}
						else
						{
							openFlags = 3;
						}
						break;
					}

				case 5:
					{
						if (version >= 5)
						{
							bp.WriteInt(262);
						}
						if (version <= 4)
						{
							openFlags = 14;
						}
						else
						{
							openFlags = 11;
						}
						break;
					}

				case 15:
					{
						openFlags = 1;
						break;
					}

				default:
					{
						break;
					}
			}
			if (textMode == 1 && version >= 4)
			{
				if (version == 4)
				{
					openFlags |= 64;
				}
				else
				{
					openFlags |= 32;
				}
			}
			bp.WriteInt(openFlags);
			// An attribute block with flags 0 is appended, so it carries no attribute fields.
			SftpAttributes attrs = new SftpAttributes();
			attrs.SetVersion(1);
			attrs.SetFlags(0);
			attrs.WriteTo(bp, version);
			return bp;
		}

		/// <summary>
		/// Fields follow in this order: the handle blob, a 64-bit offset, then a 32-bit byte count.
		/// </summary>
		public static DataEventArgs CreateReadRequest(byte[] id, long position, int length)
		{
			DataEventArgs bp = CreateMessage(SSH_FXP_READ);
			bp.WriteBlob(id);
			bp.WriteLong(position);
			bp.WriteInt(length);
			return bp;
		}

		/// <summary>
		/// data is the file handle, and buffer from start for len bytes is the payload. In ASCII
		/// mode with two differing non-empty end-of-line definitions, the slice is translated first
		/// and its new length is what gets written. readExtChar must be the same array across one
		/// transfer's writes, so a \r held at the end of one chunk is written with the next.
		/// </summary>
		public static DataEventArgs CreateWriteRequest(byte[] data, long position, byte[] buffer, int start, int len, int unClosedType, byte[] transText, byte[] nlDef, int[] readExtChar)
		{
			DataEventArgs bp = CreateMessage(SSH_FXP_WRITE);
			bp.WriteBlob(data);
			bp.WriteLong(position);
			byte[] transData = null;
			if (unClosedType == OP_MODE_ASCII && HasDifferentBytes(transText, nlDef))
			{
				transData = NormalizeNewlinesToBytes(BufferHelper.Copy(buffer, start, len), transText, nlDef, len, readExtChar);
				len = transData.Length;
				bp.WriteData(transData, 0, len);
			}
			else
			{
				bp.WriteData(buffer, start, len);
			}
			return bp;
		}

	}
}
