/*
 * Event callbacks for a file transfer component, on top of the shared SSH callbacks. Apart from
 * the connect, status and disconnect events, each callback takes an operationId first, so a
 * handler can tell which call an output, listing, progress or completion event belongs to.
 * Completion callbacks report errorCode and errorDescription for execute, download, upload,
 * append, create, delete, list, make directory, remove directory, rename and attribute update.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface ISftpEvents : IAsyncComponent {
		Task FireConnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken);
		Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireError(string operationId, int errorCode, string description, string localFile, string remoteFile, CancellationToken cancellationToken);
		Task FireStderr(string operationId, byte[] text, CancellationToken cancellationToken);
		Task FireStdout(string operationId, byte[] text, CancellationToken cancellationToken);
		Task FireDirList(string operationId, string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink, CancellationToken cancellationToken);
		Task FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken);
		/// <summary>
		/// filePermissions is a string array the handler can write back into for the caller to read
		/// after the await.
		/// </summary>
		Task FireStartTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions, CancellationToken cancellationToken);
		/// <summary>
		/// cancel is a write-back slot: a handler sets it and the caller reads it after awaiting,
		/// since async methods cannot take ref parameters.
		/// </summary>
		Task FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel, CancellationToken cancellationToken);
		/// <summary>
		/// FireExecuteComplete also reports an int exit status, which no file completion callback
		/// has.
		/// </summary>
		Task FireExecuteComplete(string operationId, int errorCode, string errorDescription, int exitStatus, CancellationToken cancellationToken);
		Task FireDownloadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken);
		Task FireUploadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken);
		Task FireAppendComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken);
		/// <summary>
		/// From here on, completion callbacks carry no localFile; only download, upload and append
		/// do.
		/// </summary>
		Task FireCreateFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, CancellationToken cancellationToken);
		Task FireDeleteFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, CancellationToken cancellationToken);
		Task FireListDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath, CancellationToken cancellationToken);
		Task FireMakeDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath, CancellationToken cancellationToken);
		/// <summary>
		/// The remove-directory callback adds a directoryName next to remotePath, and the rename
		/// callback adds a newFileName.
		/// </summary>
		Task FireRemoveDirectoryComplete(string operationId, int errorCode, string errorDescription, string directoryName, string remotePath, CancellationToken cancellationToken);
		Task FireRenameFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, string newFileName, CancellationToken cancellationToken);
		Task FireUpdateFileAttributesComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, CancellationToken cancellationToken);
	}
}
