/*
 * Event callbacks extending the shared SSH callbacks with connect, status, disconnect, errors and
 * the start, progress and end of each transfer. Unlike ChannelHost, every error and transfer event
 * here also carries remotePath, and FireTransfer has no cancel slot.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface ISCPComponent : IAsyncComponent {
		Task FireConnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken);
		Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireError(int errorCode, string description, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken);
		/// <summary>
		/// filePermissions is a string array, so a handler can write a value back for the caller to
		/// read after the await.
		/// </summary>
		Task FireStartTransfer(int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions, CancellationToken cancellationToken);
		Task FireTransfer(int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, CancellationToken cancellationToken);
		Task FireEndTransfer(int direction, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken);
	}
}
