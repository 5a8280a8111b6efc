/*
 * Accepts named keyed data and byte blocks, finalizes, and returns the digest bytes.
 */
namespace AeadCiphers {
    public interface IDigestWriter {
        void AddKeyedData(string name, byte[] data);
        void UpdateBlock(byte[] buffer, int offset, int count, bool final);
        void FinalizeDigest();
        byte[] GetDigest();
    }
}
