/*
 * Callbacks an SSH server raises; every one except FireConnectionRequest carries a connectionId,
 * and the channel callbacks also carry a channelId. Decisions go back through arrays: accept for
 * connection, channel-open, service, authentication and tunnel requests, and success for channel
 * requests.
 */
namespace AeadCiphers {
    public interface ISSHServerState {
        void FireConnectionRequest(string address, int port, bool[] accept);
        /// <summary>
        /// The handler can write into the certificate arrays for this connection.
        /// </summary>
        void FireConnected(string connectionId, int statusCode, string description, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject);
        void FireDisconnected(string connectionId, int statusCode, string description);
        void FireError(string connectionId, int errorCode, string description);
        void FireSSHChannelClosed(string connectionId, string channelId);
        void FireSSHChannelDataIn(string connectionId, string channelId, byte[] data);
        void FireSSHChannelOpened(string connectionId, string channelId);
        void FireSSHChannelOpenRequest(string connectionId, string channelId, string service, byte[] parameters, bool[] accept);
        void FireSSHChannelRequest(string connectionId, string channelId, string requestType, byte[] packet, bool[] success);
        void FireSSHChannelRequested(string connectionId, string channelId, string requestType, byte[] packet);
        void FireSSHChannelReadyToSend(string connectionId, string channelId);
        void FireSSHChannelEOF(string connectionId, string channelId);
        void FireSSHServiceRequest(string connectionId, string service, bool[] accept);
        void FireSSHStatus(string connectionId, string message);
        void FireLog(string connectionId, int logLevel, string message, string logType);
        /// <summary>
        /// Besides accept, the handler can set partialSuccess and availableMethods; unlike
        /// IProtocolServer, this callback has no homeDir.
        /// </summary>
        void FireSSHUserAuthRequest(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string keyAlgorithm);
        /// <summary>
        /// port is an array, so the handler can write a port value back as well as accept or refuse
        /// the request.
        /// </summary>
        void FireSSHTunnelRequested(string connectionId, int direction, string address, int[] port, bool[] accept);
        void FireSSHTunnelClosed(string connectionId, string address, int port);
    }
}
