/*
 * Receives a message for a channel ID and acknowledges it with an integer status, both
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IServerMessageSink {
		Task ReceiveMessageAsync(int channelId, string stream, CancellationToken cancellationToken);
		Task AcknowledgeMessageAsync(int status, CancellationToken cancellationToken);
	}
}
