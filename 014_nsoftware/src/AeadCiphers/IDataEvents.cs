/*
 * Carries status text, plus a key callback whose accept array the handler may set.
 */
namespace AeadCiphers {
    public interface IDataEvents {
        void NotifyStatus(string status);
        void NotifyBlock(byte[] key, string fingerprint, string keyAlgorithm, string status, bool[] accept);
    }
}
