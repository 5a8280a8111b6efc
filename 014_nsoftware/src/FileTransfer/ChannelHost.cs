/*
 * Declares the event callbacks a transfer host raises for connection, status, directory listing,
 * transfer progress and error notices, on top of the shared SSH callbacks it inherits from
 * IAsyncComponent. Each callback returns a Task and takes a CancellationToken last.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface ChannelHost : IAsyncComponent {
		Task FireConnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken);
		Task FireDirList(string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink, CancellationToken cancellationToken);
		Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireEndTransfer(int direction, string localFile, string remoteFile, CancellationToken cancellationToken);
		Task FireError(int errorCode, string description, string localFile, string remoteFile, CancellationToken cancellationToken);
		Task FireStartTransfer(int direction, string localFile, string remoteFile, CancellationToken cancellationToken);
		/// <summary>
		/// The cancel bool array is a write-back slot: async methods cannot take ref or out
		/// parameters, so a handler writes into the array and the caller reads it after the await.
		/// </summary>
		Task FireTransfer(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel, CancellationToken cancellationToken);
	}
}
