/*
 * RSA key lifecycle and crypto: import, clear, export or generate RSAParameters, then encrypt,
 * decrypt, sign and verify. Each crypto call takes a padding flag and a signer name, and sign and
 * verify also take a key size and a raw flag.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace FileTransfer {
	public interface IRsaKeyOps {
		void ImportKey(RSAParameters rsaParams);
		void ClearRsaKey();
		RSAParameters ExportKey();
		RSAParameters GenerateKey(int keyBits);
		byte[] RsaEncrypt(byte[] data, bool paddingFlag, byte[] hashValue, string hashOID, string signer);
		byte[] RsaDecrypt(byte[] bytes, bool paddingFlag, byte[] hashValue, string hashOID, string signer);
		byte[] RsaSign(byte[] data, string hashAlgorithm, bool paddingFlag, string signer, int keySize, bool raw);
		bool RsaVerify(byte[] data, byte[] signature, string hashOID, bool paddingFlag, string signer, int keySize, bool raw);
	}
}
