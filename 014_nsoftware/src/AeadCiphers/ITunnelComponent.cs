/*
 * SSH tunnel client callbacks for connection state, errors, per-channel events by channelId, and
 * reconnect attempts. FireSSHChannelOpenRequest gives the connected and originating address and
 * port instead of the raw parameters bytes that ISSHClientCore passes.
 */
namespace AeadCiphers {
    public interface ITunnelComponent : IRuntimeLicensed {
        void FireConnected(int statusCode, string description);
        void FireConnectionStatus(string connectionEvent, int statusCode, string description);
        void FireDisconnected(int statusCode, string description);
        void FireError(int errorCode, string description);
        void FireSSHChannelClosed(string channelId);
        void FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound);
        void FireSSHChannelOpened(string channelId);
        void FireSSHChannelOpenRequest(string channelId, string service, string connectedAddress, int connectedPort, string originAddress, int originPort, bool[] accept);
        void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success);
        void FireSSHChannelRequested(string channelId, string requestType, byte[] packet);
        void FireSSHChannelEOF(string channelId);
        /// <summary>
        /// Reports retry counts, the retry interval, the retry type and the remote listening port;
        /// the handler can set cancel.
        /// </summary>
        void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel);
        void FireSSHChannelReadyToSend(string channelId);
    }
}
