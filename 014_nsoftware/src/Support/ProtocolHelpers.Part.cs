using System;
using System.IO;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// Local file attributes for the SFTP server: size, times, type and Unix mode.
	/// </summary>
	internal partial class ProtocolHelpers
	{
		/// <summary>
		/// Fills <paramref name="attrs"/> from a local file or directory; false when it does not
		/// exist. With followLinks false a symbolic link is described itself, not its target.
		/// </summary>
		internal static bool CheckAccess(LocalFileInfo file, SftpAttributes attrs, int version, bool followLinks)
		{
			string path = file.GetPath();
			FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
			if (!info.Exists && info.LinkTarget == null) return false;
			if (followLinks && info.LinkTarget != null)
			{
				FileSystemInfo target = info.ResolveLinkTarget(true);
				if (target != null && target.Exists) info = target;
			}
			bool isLink = info.LinkTarget != null;
			bool isDirectory = info is DirectoryInfo;
			int mode;
			try
			{
				mode = (int)info.UnixFileMode;
			}
			catch (PlatformNotSupportedException)
			{
				mode = isDirectory ? DefaultDirectoryMode : DefaultFileMode;
			}
			mode |= isLink ? SftpAttributes.ModeSymlink : isDirectory ? SftpAttributes.ModeDirectory : SftpAttributes.ModeRegular;
			attrs.SetVersion(isLink ? SftpAttributes.TypeSymlink : isDirectory ? SftpAttributes.TypeDirectory : SftpAttributes.TypeRegular);
			attrs.SetIsDirectory(isDirectory);
			attrs.SetIsSymlink(isLink);
			attrs.SetSize(info is FileInfo fi && fi.Exists ? fi.Length : 0L);
			attrs.SetPermissions(mode);
			// CreateTime holds the wire modify time and ModifyTime the wire create time (the SftpAttributes packet constructor).
			attrs.SetModifyTime(new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds());
			attrs.SetAccessTime(new DateTimeOffset(info.LastAccessTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds());
			attrs.SetCreateTime(new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeMilliseconds());
			int flags = SftpAttributes.AttrSize | SftpAttributes.AttrPermissions | SftpAttributes.AttrAccessModifyTime;
			if (version >= 4) flags |= SftpAttributes.AttrCreateTime | SftpAttributes.AttrExtended;
			attrs.SetFlags(flags);
			return true;
		}

		/// <summary>Fills the attributes of a directory entry; the owner is reported by id only.</summary>
		internal static bool ReadAttributes(LocalFileInfo file, SftpAttributes attrs, int version, bool resolveOwner)
		{
			return CheckAccess(file, attrs, version, false);
		}
	}
}
