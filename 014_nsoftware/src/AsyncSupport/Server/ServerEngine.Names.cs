using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The names an SFTP server session (CacheService) and the SFTPServer component call on the
	/// server, each the server operation of the same role. The session's notifications are the
	/// events the sync twin's SftpSessionHandler raises through its subsystem (NotifyOpenDirectory,
	/// NotifyRemoveDirectory, NotifyDeleteFile, ...); the signatures pair them one to one.
	/// </summary>
	partial class ServerEngine
	{
		public Task ListEntriesAsync(string connectionId, string user, string path, FileInfoRecord attributes, bool beforeExec, int[] status) { return FireSetAttributesAsync(connectionId, user, path, attributes, beforeExec, status); }
		public Task ApplyFilterAsync(string connectionId, string user, string path, bool beforeExec, int[] status) { return FireDirRemoveAsync(connectionId, user, path, beforeExec, status); }
		public Task FilterEntriesAsync(string connectionId, string user, string path, bool beforeExec, int[] status) { return FireDirListAsync(connectionId, user, path, beforeExec, status); }
		public Task ForwardCallSevenAsync(string connectionId, string user, string path, bool beforeExec, int[] status) { return FireFileRemoveAsync(connectionId, user, path, beforeExec, status); }
		public Task ForwardCallFourAsync(string connectionId, string user, string path, string handle, int[] status) { return FireFileCloseAsync(connectionId, user, path, handle, status); }
		public Task ForwardCallFiveAsync(string connectionId, string user, string path, int desiredAccess, int flags, FileInfoRecord attributes, string[] handle, bool beforeExec, int[] status) { return FireFileOpenAsync(connectionId, user, path, desiredAccess, flags, attributes, handle, beforeExec, status); }
		public Task CopyEntryAsync(string connectionId, string user, string handle, long offset, int length, int[] status) { return FireFileReadAsync(connectionId, user, handle, offset, length, status); }
		public Task CopyEntryAsync(string connectionId, string user, string handle, long offset, bool beforeExec, int[] status) { return FireFileWriteAsync(connectionId, user, handle, offset, beforeExec, status); }
		public Task ExportEntryAsync(string connectionId, string user, string path, string newPath, int flags, bool beforeExec, int[] status) { return FireFileRenameAsync(connectionId, user, path, newPath, flags, beforeExec, status); }
		public Task ForwardCallTenAsync(string connectionId, string user, string path, int flags, FileInfoRecord attributes, int[] status) { return FireGetAttributesAsync(connectionId, user, path, flags, attributes, status); }
		public Task ForwardCallElevenAsync(string connectionId, string user, string path, int control, string[] realPath, int[] status) { return FireResolvePathAsync(connectionId, user, path, control, realPath, status); }
		/// <summary>A session's user authentication request (the SSHUserAuthRequest event, with the home directory slot).</summary>
		public Task EvaluateAsync(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string[] homeDir, string keyAlgorithm) { return FireUserAuthRequestAsync(connectionId, user, service, authMethod, authParam, accept, partialSuccess, availableMethods, homeDir, keyAlgorithm); }
		/// <summary>A session's error (the Error event).</summary>
		public Task NotifyErrorAsync(string connectionId, int code, string description) { return SendLineAsync(connectionId, code, description); }
		/// <summary>The entries a DirList handler supplies for the listing being built (SetFileList).</summary>
		public Task SetFileListAsync(string connectionId, string[] list) { return SetExtensionsAsync(connectionId, list); }
		/// <summary>Whether the server is active (the sync twin's IsTransportReady).</summary>
		public bool IsTransportReady() { return GetIsActive() || IsListening(); }
		public new string GetLineTerminator() { return GetServerEol(); }
	}
}
