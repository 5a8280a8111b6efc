using System;
using System.Threading.Tasks;
using AeadCiphers;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>The local file attributes of FileHelpers: the sync twin's (ProtocolHelpers), copied into a FileInfoRecord.</summary>
	internal partial class FileHelpers
	{
		/// <summary>
		/// Fills record from a local file or directory; false when it does not exist. With
		/// followLinks false a symbolic link is described itself, not its target.
		/// </summary>
		internal static bool TryReadMetadataCore(FilePath file, FileInfoRecord record, int version, bool followLinks)
		{
			SftpAttributes attributes = new SftpAttributes();
			if (!ProtocolHelpers.CheckAccess(file, attributes, version, followLinks)) return false;
			// The twin's fields in the same wire positions: its access, modify and create times
			// are this record's modified, access and change times.
			record.SetRevision(attributes.GetVersion());
			record.SetIsDirectory(attributes.GetIsDirectory());
			record.SetIsSymlink(attributes.GetIsSymlink());
			record.SetFileSize(attributes.GetSize());
			record.SetMode(attributes.GetPermissions());
			record.SetModifiedTime(attributes.GetAccessTime());
			record.SetAccessTime(attributes.GetModifyTime());
			record.SetChangeTime(attributes.GetCreateTime());
			record.SetFields(attributes.GetFlags());
			return true;
		}

		/// <summary>Fills the attributes of a directory entry (see TryReadMetadataCore).</summary>
		internal static bool GetFileInfo(FilePath file, FileInfoRecord record, int version, bool followLinks)
		{
			return TryReadMetadataCore(file, record, version, followLinks);
		}

		/// <summary>
		/// Sets the times of a downloaded local file (milliseconds; 0 leaves a time as it is); a
		/// failure is reported through reportError as error 1100 and the next time is still tried.
		/// (Twin: SetLocalFileTimes of the sync SftpSession and SftpClient.)
		/// </summary>
		internal static async Task SetLocalFileTimesAsync(string path, long modifiedTime, long accessedTime, long creationTime, Func<int, string, Task> reportError)
		{
			ScpIO.LocalFileInfo info = new ScpIO.LocalFileInfo(path);
			if (modifiedTime > 0L)
			{
				try
				{
					info.SetLastWriteTime(modifiedTime);
				}
				catch (Exception)
				{
					await reportError(1100, "Failed to set last modified time. (file: " + path + ")").ConfigureAwait(false);
				}
			}
			if (accessedTime > 0L)
			{
				try
				{
					info.SetLastAccessTime(accessedTime);
				}
				catch (Exception)
				{
					await reportError(1100, "Failed to set last accessed time. (file: " + path + ")").ConfigureAwait(false);
				}
			}
			if (creationTime > 0L)
			{
				try
				{
					info.SetCreationTime(creationTime);
				}
				catch (Exception)
				{
					await reportError(1100, "Failed to set creation time. (file: " + path + ")").ConfigureAwait(false);
				}
			}
		}
	}
}
