/*
 * Event callbacks for a tunnel component: connection life cycle and errors, per-channel open
 * requests, data, requests, EOF, close and ready-to-send, plus reconnect attempts, on top of the
 * shared SSH callbacks. Each channel event is keyed by a channelId string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface ISSHTunnelComponent : IAsyncComponent {
		Task FireConnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken);
		Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireError(int errorCode, string description, CancellationToken cancellationToken);
		Task FireSSHChannelClosed(string channelId, CancellationToken cancellationToken);
		Task FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound, CancellationToken cancellationToken);
		Task FireSSHChannelOpened(string channelId, CancellationToken cancellationToken);
		/// <summary>
		/// accept is a write-back slot the handler sets to answer the open request, which carries
		/// both the connected and the originating address and port.
		/// </summary>
		Task FireSSHChannelOpenRequest(string channelId, string service, string connectedAddress, int connectedPort, string originAddress, int originPort, bool[] accept, CancellationToken cancellationToken);
		Task FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success, CancellationToken cancellationToken);
		Task FireSSHChannelRequested(string channelId, string requestType, byte[] packet, CancellationToken cancellationToken);
		Task FireSSHChannelEOF(string channelId, CancellationToken cancellationToken);
		/// <summary>
		/// cancel is a write-back slot the caller reads after the handler returns; the remaining
		/// ints report the retry count, retries remaining, maximum, interval, type and listening
		/// port.
		/// </summary>
		Task FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel, CancellationToken cancellationToken);
		Task FireSSHChannelReadyToSend(string channelId, CancellationToken cancellationToken);
	}
}
