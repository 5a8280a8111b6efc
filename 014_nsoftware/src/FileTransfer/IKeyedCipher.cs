/*
 * Elliptic-curve key holder: set, clear, get or derive an EcCurveKey and fix its size, then
 * encrypt, sign, verify, compute a shared secret, or derive an exchange hash from the hash
 * algorithm name and both sides' version, init and host-key bytes.
 */
using CertificateModel;

namespace FileTransfer {
	internal interface IKeyedCipher {
		void SetKey(EcCurveKey key);
		void ClearKey();
		EcCurveKey GetKey();
		EcCurveKey DeriveKey(int keySize);
		void SetKeySize(int keySize);
		byte[] EncryptData(byte[] data);
		bool VerifySignature(byte[] data, byte[] signature);
		byte[] SignData(byte[] data, bool raw, byte[] hashValue);
		bool VerifyHash(byte[] data, byte[] signature, bool raw, byte[] hashValue);
		byte[] ComputeSharedSecret(EcCurveKey key, int keySize, byte[] publicKey, byte[] privateKey, byte[] seed);
		byte[] DeriveExchangeHash(EcCurveKey key, string hashAlgorithm, byte[] clientVersion, byte[] serverVersion, byte[] clientInit, byte[] serverInit, byte[] hostKey);
	}
}
