/*
 * Controls an open session. It reads and writes byte ranges, attaches an IChannelStream, and sets
 * the user, host, timeout, compression, keep-alive, banner and other options. WriteFrame takes an
 * alignedLength in addition to the range. GetOptions returns a Hashtable, which is why
 * System.Collections is imported.
 */
using System.Collections;

namespace AeadCiphers {
    internal interface ISshSessionControl {
        bool IsOpen();
        int ReadBytes(byte[] b, int byteIndex, int len);
        void WriteBytes(byte[] b, int byteIndex, int len);
        void WriteFrame(byte[] b, int byteIndex, int len, int alignedLength);
        object GetUserState();
        object GetSessionData();
        Hashtable GetOptions();
        void AttachChannel(IChannelStream channel);
        void SetUser(string user);
        void SetHost(string host);
        void SetCompression(bool enabled);
        void ApplyHostEntry(NativeCertificate remoteHost);
        void SetUserState(object state);
        void SetTimeout(int timeout);
        void ApplyRequest(ChannelRequestInfo request);
        void SetKeepAlive(bool enabled);
        void SetStrict(bool strict);
        void SetBanner(string banner);
        void SetSessionData(object data);
        void Disconnect();
        void SetVerbose(bool verbose);
    }
}
