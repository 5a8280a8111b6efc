using System;
using System.Security.Cryptography;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>
	/// Rest of the async CNG RSA class: key handles from the managed CNG replacement, as in the
	/// sync half's CngRsaAlgorithm.
	/// </summary>
	internal partial class CngRsaAlgorithm
	{
		private void ImportNativeKey(RSAParameters parameters)
		{
			// The old key is released first, so replacing a key never leaves an earlier handle
			// registered.
			ClearRsaKey();
			RSA rsa = RSA.Create();
			rsa.ImportParameters(parameters);
			keyHandle = BCryptNative2.RegisterRsa(rsa);
			keyParameters = parameters;
			// KeySizeValue is taken from the imported key, not from the caller.
			KeySizeValue = rsa.KeySize;
		}

		private void CreateNativeKey(int keySize)
		{
			ClearRsaKey();
			RSA rsa = RSA.Create(keySize);
			keyHandle = BCryptNative2.RegisterRsa(rsa);
			KeySizeValue = keySize;
		}

		public void ClearRsaKey()
		{
			// Zeroing the handle after release keeps a second ClearRsaKey call from releasing it
			// twice.
			if (keyHandle != IntPtr.Zero)
			{
				BCryptNative.Release(keyHandle);
				keyHandle = IntPtr.Zero;
			}
			keyParameters = default(RSAParameters);
		}

		private RSA CurrentRsa()
		{
			BCryptNative.KeyHandleState state = BCryptNative.Lookup<BCryptNative.KeyHandleState>(keyHandle);
			// A cleared or never-set key fails here rather than inside Encrypt or Decrypt.
			if (state == null || state.Rsa == null) throw new SshException("Specified RSA keys are invalid.");
			return state.Rsa;
		}

		private static RSAEncryptionPadding Padding(bool oaep, string digestOid)
		{
			if (!oaep) return RSAEncryptionPadding.Pkcs1;
			// OAEP without a digest OID uses SHA-1.
			return RSAEncryptionPadding.CreateOaep(CryptoEngine.ToHashAlgorithmName(digestOid ?? "SHA1"));
		}

		public byte[] RsaEncrypt(byte[] data, bool oaep, byte[] label, string encodingOid, string digestOid)
		{
			return CurrentRsa().Encrypt(data, Padding(oaep, digestOid));
		}

		public byte[] RsaDecrypt(byte[] data, bool oaep, byte[] label, string encodingOid, string digestOid)
		{
			return CurrentRsa().Decrypt(data, Padding(oaep, digestOid));
		}
	}
}
