/*
 * Internal contract with a readiness check and a current path getter, plus async methods raising
 * error, transfer progress, start, end and listing events and the completion of download, append,
 * create, delete, list, make directory, remove directory, rename and attribute updates, and one
 * symlink request. Most completion methods take host, port, path and user name, with some adding
 * password and certPassword strings. It is declared partial, so other declarations may add members
 * to the same interface.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	internal partial interface ISftpRequestSender {
		/// <summary>
		/// IsReady and GetCurrentPath are synchronous; every other member declared here returns a
		/// Task.
		/// </summary>
		bool IsReady();
		string GetCurrentPath();
		Task FireErrorAsync(string socketInputStream, int socketInputStreamLength, string socketInputFile, string cmdInputStream, string cmdInputFile, CancellationToken cancellationToken);
		/// <summary>
		/// cancel is a bool array, so the handler can write a value the caller reads after the
		/// await; buffer and fileOffset travel with it.
		/// </summary>
		Task FireTransferAsync(string remoteSubsystem, int bufferSize, string remoteCommand, string transferedStream, string transferedFile, long fileOffset, int direction, byte[] buffer, bool[] cancel, CancellationToken cancellationToken);
		Task FireStartTransferAsync(string remoteSubsystem, int bufferSize, string remoteCommand, string localFile, string remoteFile, string[] filePermissions, CancellationToken cancellationToken);
		Task FireEndTransferAsync(string remoteSubsystem, int bufferSize, string remoteCommand, string localFile, string remoteFile, CancellationToken cancellationToken);
		/// <summary>
		/// FireDirListAsync takes a FileEntry as its second argument rather than only strings.
		/// </summary>
		Task FireDirListAsync(string hostsConfig, FileEntry knownHosts, CancellationToken cancellationToken);
		Task FireDownloadCompleteAsync(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		/// <summary>
		/// SendSymlinkRequest has the same host, port, path, user, password and certPassword
		/// parameters as the download, append and rename completion methods.
		/// </summary>
		Task SendSymlinkRequest(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		Task FireAppendResultAsync(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		/// <summary>
		/// FireCreateFileCompleteAsync takes a handle string where the others pass a password.
		/// </summary>
		Task FireCreateFileCompleteAsync(string host, int port, string path, string username, string handle, CancellationToken cancellationToken);
		Task FireDeleteFileCompleteAsync(string host, int port, string path, string username, string password, CancellationToken cancellationToken);
		Task FireDirListCompleteAsync(string host, int port, string path, string username, CancellationToken cancellationToken);
		Task FireMakeDirectoryCompleteAsync(string host, int port, string path, string username, CancellationToken cancellationToken);
		Task FireRemoveDirectoryCompleteAsync(string host, int port, string path, string username, string password, CancellationToken cancellationToken);
		Task FireRenameFileCompleteAsync(string host, int port, string path, string username, string password, string certPassword, CancellationToken cancellationToken);
		Task FireUpdateFileAttributesCompleteAsync(string host, int port, string path, string username, string password, CancellationToken cancellationToken);
	}
}
