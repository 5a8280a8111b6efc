/*
 * Accepts bytes, returns them as an array, and reports a long length.
 */
namespace AeadCiphers {
    internal interface IStreamSink {
        void WriteSink(byte[] b, int s, int e);
        byte[] ReadSink();
        long GetSinkLength();
    }
}
