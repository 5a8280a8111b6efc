/*
 * Tunnel callbacks keyed by connectionId for connections, incoming data, errors and disconnects;
 * FireConnectionRequest identifies the peer only by address and port. The interface repeats the
 * SSH members of IRuntimeLicensed and the FireReconnectAttempt of ITunnelComponent, but inherits
 * from neither.
 */
namespace AeadCiphers {
    public interface ITunnelComponent2 {
        void FireConnected(string connectionId, int statusCode, string description);
        void FireConnectionRequest(string address, int port, bool[] accept);
        void FireDataIn(string connectionId, byte[] text, bool EOL);
        void FireDisconnected(string connectionId, int statusCode, string description);
        void FireError(string connectionId, int errorCode, string description);
        void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse);
        void FireSSHStatus(string message);
        void FireLog(int logLevel, string message, string logType);
        void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept);
        void FireSSHCustomAuth(string[] packet);
        void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel);
    }
}
