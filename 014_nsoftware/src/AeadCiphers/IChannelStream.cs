/*
 * Reads into and writes from byte ranges of a channel, and controls its flushing, blocking mode
 * and closing.
 */
namespace AeadCiphers {
    internal interface IChannelStream {
        int ReadData(byte[] buffer, int offset, int count);
        void TransferData(byte[] buffer, int offset, int count, int option, int flags);
        void WriteBuffer(byte[] data);
        void ApplySettings(EngineException error);
        void FlushChannel();
        void SetBlocking(bool blocking);
        void CloseChannel();
    }
}
