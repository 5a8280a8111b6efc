/*
 * Symmetric cipher contract: initialize with a name, key, IV, direction, CipherMode, PaddingMode
 * and AAD string, then encrypt, decrypt or transform buffer ranges, each call flagged with whether
 * it is the final block.
 */
using System.Security.Cryptography;

namespace FileTransfer {
	public interface ISymmetricCipher {
		void InitializeCipher(string str, byte[] key, byte[] iv, bool encrypting, CipherMode cipherMode, PaddingMode paddingMode, string aadData);
		byte[] EncryptBlock(byte[] buffer, int offset, int count, bool final);
		byte[] DecryptBlock(byte[] plaintext, int offset, int count, bool final);
		void EncryptInto(byte[] buffer, int offset, byte[] tag, bool final);
		byte[] Transform(byte[] buffer, int index, int count, bool final);
		byte[] TransformFinal(byte[] buffer, int offset, int count, bool final);
	}
}
