using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CryptoEngine.</summary>
	partial class CryptoEngine
	{
		/// <summary>
		/// These wrappers add no logic and pass their arguments on in the same order, so a
		/// signature change must be made in both names.
		/// </summary>
		public void AppendData(byte[] data, bool final) { HashUpdate(data, final); }
		public void AppendRange(byte[] data, int offset, int count, bool final) { HashUpdateRange(data, offset, count, final); }
		public byte[] ComputeResult() { return GetHashValue(); }
		public byte[] ComputeTag() { return GetUmacTag(); }
		/// <summary>
		/// CreateKeyExchange and CreateCurve call the same CreateEcKey with the curve id.
		/// </summary>
		public static EcdsaKey CreateKeyExchange(int curveId) { return CreateEcKey(curveId); }
		public static byte[] Decapsulate(byte[] privateKey, byte[] ciphertext) { return MlKemDecapsulate(privateKey, ciphertext); }
		public static int GetBlockSizeBits(int id) { return GetBlockBits(id); }
		public byte[] GetHash() { return GetDigest(); }
		public void Initialize(string name, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding) { InitCipher(name, key, iv, decrypt, mode, padding); }
		public void Reset() { ResetHash(); }
		public void SetNonce(byte[] nonce, int tagLength, byte[] associatedData, bool reset) { SetAeadNonce(nonce, tagLength, associatedData, reset); }
		public byte[] TransformAead(byte[] data, int offset, int count, bool final) { return DecryptAead(data, offset, count, final); }
			public void Update(byte[] data, int offset, int count) { UmacUpdate(data, offset, count); }
		/// <summary>
		/// This one-argument SetNonce ends the UMAC computation with the nonce, while the
		/// four-argument overload sets an AEAD nonce; the argument count alone picks between them.
		/// </summary>
		public void SetNonce(byte[] nonce) { UmacFinish(nonce); }
		public int GetBlockSize() { return GetAlgorithmId(); }
		public static byte[] ComputeSharedSecret(EcdsaKey own, EcdsaKey peer) { return ComputeEcdhSecret(own, peer); }
		public static EcdsaKey CreateCurve(int curveId) { return CreateEcKey(curveId); }
		public static byte[][] Encapsulate(byte[] publicKey) { return MlKemEncapsulate(publicKey); }
		public static Asn1Integer[] GenerateKeyPair(Asn1Integer generator, Asn1Integer prime, int bits) { return GenerateDhKeyPair(generator, prime, bits); }
}
}
