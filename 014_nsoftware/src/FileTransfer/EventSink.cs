/*
 * Asynchronous tunnel callbacks, each returning a Task and taking a CancellationToken as its last
 * parameter. The members match ITunnelComponent2 one for one, including the arrays a handler
 * writes answers into. Values the handler writes into those arrays may not be there until the
 * returned Task completes, so a caller reads them after awaiting.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
    public interface EventSink {
        Task FireConnected(string connectionId, int statusCode, string description, CancellationToken cancellationToken);
        Task FireConnectionRequest(string address, int port, bool[] accept, CancellationToken cancellationToken);
        Task FireDataIn(string connectionId, byte[] text, bool EOL, CancellationToken cancellationToken);
        Task FireDisconnected(string connectionId, int statusCode, string description, CancellationToken cancellationToken);
        Task FireError(string connectionId, int errorCode, string description, CancellationToken cancellationToken);
        Task FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse, CancellationToken cancellationToken);
        Task FireSSHStatus(string message, CancellationToken cancellationToken);
        Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken);
        Task FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept, CancellationToken cancellationToken);
        Task FireSSHCustomAuth(string[] packet, CancellationToken cancellationToken);
        Task FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel, CancellationToken cancellationToken);
    }
}
