/*
 * Task-based requests sent over a channel: pty, exec, data, signal, subsystem and end of file,
 * layered on the inherited IKeyOperations contract. Each takes a CancellationToken last, and
 * RequestEofAsync takes nothing else.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IChannelRequests : IKeyOperations {
		Task RequestPtyAsync(int socketInputStreamLength, string socketInputStream, CancellationToken cancellationToken);
		Task RequestExecAsync(string remoteSubsystem, int bufferSize, string cmdInputStream, CancellationToken cancellationToken);
		Task RequestDataAsync(byte[] message, bool connected, CancellationToken cancellationToken);
		Task RequestSignalAsync(int socketInputStreamLength, string socketInputStream, CancellationToken cancellationToken);
		Task RequestSubsystemAsync(int readCount, string socketInputStream, CancellationToken cancellationToken);
		Task RequestEofAsync(CancellationToken cancellationToken);
	}
}
