/*
 * Server-side notifications keyed by connectionId, covering authentication prompts, lists and
 * results, proxy entries, host keys, key offers and the channel lifecycle. The interface also has
 * a connected check, an error hook and the server banner. Every channel notification carries a
 * code, a channelId and a message.
 */
namespace AeadCiphers {
    internal interface IServerEvents {
        bool IsConnected();
        void OnError(int code, string description);
        string GetServerBanner();
        void NotifyAuthPrompt(string connectionId, int code, string user, string service, string method);
        /// <summary>
        /// Carries a file handle, an offset and a length with the data bytes, plus an accept array
        /// the handler may set.
        /// </summary>
        void NotifyAuthData(string connectionId, int code, string user, string path, string handle, long offset, int length, byte[] data, bool[] accept);
        void NotifyAuthList(string connectionId, int code, string user, string service, string method, string[] methods);
        void NotifyAuthResult(string connectionId, int code, string user, string service, string method);
        void NotifyProxy(string connectionId, DirectoryEntry entry);
        /// <summary>
        /// The host key and the offered or accepted keys arrive as strings, not as bytes.
        /// </summary>
        void NotifyHostKey(string connectionId, int code, string user, string service, string method, string key);
        void NotifyKeyOffer(string connectionId, int code, string user, string service, string method, string key);
        void NotifyKeyAccept(string connectionId, int code, string user, string service, string method, string key);
        void NotifyChannelOpen(string connectionId, int code, string channelId, string service, string message);
        void NotifyChannelClose(string connectionId, int code, string channelId, string service, string message);
        void NotifyChannelData(string connectionId, int code, string channelId, string message);
        void NotifyChannelEof(string connectionId, int code, string channelId, string message);
        void NotifyChannelRequest(string connectionId, int code, string channelId, string requestType, string message);
        void NotifyChannelReply(string connectionId, int code, string channelId, string requestType, string message, string reply);
        void NotifyChannelState(string connectionId, int code, string channelId, string state, string message);
    }
}
