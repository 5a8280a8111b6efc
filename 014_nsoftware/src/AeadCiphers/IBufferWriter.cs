/*
 * Takes a slice of a byte array, given by an offset and a count.
 */
namespace AeadCiphers {
    public interface IBufferWriter {
        void WriteSegment(byte[] buffer, int offset, int count);
    }
}
