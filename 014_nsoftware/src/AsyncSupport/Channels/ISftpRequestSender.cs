using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The names the SFTP channel uses for the session's notifications. The sync twin IServerEvents
	/// lists the same notifications in the same order; each name here forwards to the member of
	/// that role. The error notification (IServerEvents.OnError) is the session's own
	/// OnErrorWithTokenAsync.
	/// </summary>
	partial interface ISftpRequestSender
	{
		Task OnErrorWithTokenAsync(int code, string message, CancellationToken cancellationToken);

		Task ReportErrorAsync(int code, string message, CancellationToken cancellationToken) { return OnErrorWithTokenAsync(code, message, cancellationToken); }
		bool CloseStreamSetting() { return IsReady(); }
		Task FireErrorAsync(string id, int code, string message, string localFile, string remoteFile, CancellationToken cancellationToken) { return SendOpenRequest(id, code, message, localFile, remoteFile, cancellationToken); }
		Task ReportErrorAsync(string id, int code, string message, string localFile, string remoteFile, CancellationToken cancellationToken) { return SendOpenRequest(id, code, message, localFile, remoteFile, cancellationToken); }
		Task FireTransferAsync(string id, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] data, bool[] cancel, CancellationToken cancellationToken) { return SendWriteRequest(id, direction, localFile, remoteFile, remotePath, bytesTransferred, percentDone, data, cancel, cancellationToken); }
		Task FireStartTransferAsync(string id, int direction, string localFile, string remoteFile, string remotePath, string[] text, CancellationToken cancellationToken) { return SendBatchRequest(id, direction, localFile, remoteFile, remotePath, text, cancellationToken); }
		Task FireEndTransferAsync(string id, int direction, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return SendReadRequest(id, direction, localFile, remoteFile, remotePath, cancellationToken); }
		Task FireDirListAsync(string id, FileEntry entry, CancellationToken cancellationToken) { return SendSetStatRequest(id, entry, cancellationToken); }
		Task FireDownloadCompleteAsync(string id, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return SendRenameRequest(id, code, message, localFile, remoteFile, remotePath, cancellationToken); }
		Task FireResumeResultAsync(string id, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return SendSymlinkRequest(id, code, message, localFile, remoteFile, remotePath, cancellationToken); }
		Task FireAppendResultAsync(string id, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return SendHardLinkRequest(id, code, message, localFile, remoteFile, remotePath, cancellationToken); }
		Task FireCreateFileCompleteAsync(string id, int code, string message, string remoteFile, string remotePath, CancellationToken cancellationToken) { return SendCloseRequest(id, code, message, remoteFile, remotePath, cancellationToken); }
		Task ReportCompletedAsync(string id, int code, string message, string remoteFile, string remotePath, CancellationToken cancellationToken) { return SendStatRequest(id, code, message, remoteFile, remotePath, cancellationToken); }
		Task FireDirListCompleteAsync(string id, int code, string message, string remotePath, CancellationToken cancellationToken) { return SendRemoveRequest(id, code, message, remotePath, cancellationToken); }
		Task FireMakeDirectoryCompleteAsync(string id, int code, string message, string remotePath, CancellationToken cancellationToken) { return SendMkdirRequest(id, code, message, remotePath, cancellationToken); }
	}
}
