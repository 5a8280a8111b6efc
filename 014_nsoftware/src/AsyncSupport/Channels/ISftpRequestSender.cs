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
		Task ReportErrorAsync(string id, int code, string message, string localFile, string remoteFile, CancellationToken cancellationToken) { return FireErrorAsync(id, code, message, localFile, remoteFile, cancellationToken); }
		Task FireResumeResultAsync(string id, int code, string message, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) { return SendSymlinkRequest(id, code, message, localFile, remoteFile, remotePath, cancellationToken); }
		Task ReportCompletedAsync(string id, int code, string message, string remoteFile, string remotePath, CancellationToken cancellationToken) { return FireDeleteFileCompleteAsync(id, code, message, remoteFile, remotePath, cancellationToken); }
	}
}
