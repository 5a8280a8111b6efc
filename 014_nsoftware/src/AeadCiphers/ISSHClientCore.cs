/*
 * Callbacks for an SSH client that works with raw channels. They report connection state and
 * errors, and for each channel, named by channelId, its open request, opening, data, requests,
 * readiness to send, EOF and close. Decisions go back to the caller through the accept array on
 * open requests and the success array on channel requests.
 */
namespace AeadCiphers {
    public interface ISSHClientCore : IRuntimeLicensed {
        void FireConnected(int statusCode, string description);
        void FireConnectionStatus(string connectionEvent, int statusCode, string description);
        void FireDisconnected(int statusCode, string description);
        void FireError(int errorCode, string description);
        void FireSSHChannelClosed(string channelId);
        void FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound);
        void FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept);
        void FireSSHChannelOpened(string channelId);
        void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success);
        void FireSSHChannelRequested(string channelId, string requestType, byte[] packet);
        void FireSSHChannelReadyToSend(string channelId);
        void FireSSHChannelEOF(string channelId);
    }
}
