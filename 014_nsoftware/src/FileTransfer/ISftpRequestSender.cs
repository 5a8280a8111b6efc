using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	/// <summary>
	/// Check IsReady before sending requests; GetCurrentPath returns the remote working directory.
	/// </summary>
	internal partial interface ISftpRequestSender {
		bool IsReady();
		string GetCurrentPath();
		Task SendOpenRequest(string socketInputStream, int socketInputStreamLength, string socketInputFile, string cmdInputStream, string cmdInputFile, CancellationToken cancellationToken);
		/// <summary>
		/// Sets cancel[0] to stop a write in progress; fileOffset is a long for large files.
		/// </summary>
		Task SendWriteRequest(string remoteSubsystem, int bufferSize, string remoteCommand, string transferedStream, string transferedFile, long fileOffset, int direction, byte[] buffer, bool[] cancel, CancellationToken cancellationToken);
		Task SendBatchRequest(string remoteSubsystem, int bufferSize, string remoteCommand, string localFile, string remoteFile, string[] filePermissions, CancellationToken cancellationToken);
		Task SendReadRequest(string remoteSubsystem, int bufferSize, string remoteCommand, string localFile, string remoteFile, CancellationToken cancellationToken);
		Task SendSetStatRequest(string hostsConfig, FileEntry knownHosts, CancellationToken cancellationToken);
		Task SendRenameRequest(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		Task SendSymlinkRequest(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		Task SendHardLinkRequest(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		/// <summary>
		/// Close names the remote handle to release.
		/// </summary>
		Task SendCloseRequest(string host, int port, string path, string username, string handle, CancellationToken cancellationToken);
		Task SendStatRequest(string host, int port, string path, string username, string password, CancellationToken cancellationToken);
		Task SendRemoveRequest(string host, int port, string path, string username, CancellationToken cancellationToken);
		Task SendMkdirRequest(string host, int port, string path, string username, CancellationToken cancellationToken);
		Task SendRmdirRequest(string host, int port, string path, string username, string password, CancellationToken cancellationToken);
		Task SendOpenDirRequest(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		Task SendReadDirRequest(string host, int port, string path, string username, string password, CancellationToken cancellationToken);
	}
}
