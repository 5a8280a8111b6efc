/*
 * Initialize takes an algorithm name, a key, an IV, a direction flag, and the framework's
 * CipherMode and PaddingMode. After that, the data calls encrypt, decrypt or transform byte
 * ranges, and each of them takes a final flag.
 */
using System.Security.Cryptography;

namespace AeadCiphers {
    public interface ISymmetricCipher {
        void Initialize(string algorithm, byte[] key, byte[] iv, bool encrypt, CipherMode mode, PaddingMode padding, string options);
        byte[] EncryptBlock(byte[] buffer, int offset, int count, bool final);
        byte[] DecryptBlock(byte[] buffer, int offset, int count, bool final);
        void EncryptInto(byte[] buffer, int offset, byte[] output, bool final);
        byte[] TransformBlock(byte[] buffer, int offset, int count, bool final);
        byte[] TransformFinal(byte[] buffer, int offset, int count, bool final);
    }
}
