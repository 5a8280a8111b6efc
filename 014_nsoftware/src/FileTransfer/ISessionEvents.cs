/*
 * Event callbacks for a session component: connection life cycle, errors, and the standard output
 * and standard error byte streams, on top of the shared SSH callbacks.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface ISessionEvents : IAsyncComponent {
		Task FireConnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken);
		Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken);
		Task FireError(int errorCode, string description, CancellationToken cancellationToken);
		Task FireStderr(byte[] text, CancellationToken cancellationToken);
		Task FireStdout(byte[] text, CancellationToken cancellationToken);
	}
}
