using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace FileTransfer
{
	/// <summary>
	/// A TLS key exchange: finite-field Diffie-Hellman over the RFC 7919 groups (ffdhe2048 to
	/// ffdhe8192). Subclasses agree over the NIST curves (HandshakeTranscript), X25519 and X448
	/// (EcdhKeyShare) and ML-KEM (PqKeyShare). The peer's public value goes in with SetPeerKey;
	/// ComputeSharedSecret then makes the secret GetSharedSecret returns.
	/// </summary>
	internal class ExtensionSet
	{
		protected int group;
		protected byte[] publicKey = LicenseChecker.DefaultValue;
		protected byte[] peerKey;
		protected byte[] sharedSecret;
		private DHParameters parameters;
		private BcBigInteger privateValue;
		/// <summary>TLS 1.3 keeps the DH secret at the prime's length; TLS 1.2 strips its leading zero bytes.</summary>
		private bool padSecret;

		public static ExtensionSet CreateFiniteField() { return new ExtensionSet(); }
		public static ExtensionSet CreateNamedCurve() { return new HandshakeTranscript(); }
		public static ExtensionSet CreateEcdh() { return new EcdhKeyShare(); }
		public static ExtensionSet CreatePq() { return new PqKeyShare(); }

		public int GetGroup() { return group; }

		/// <summary>Takes a ffdhe group (256 to 260) for TLS 1.3 and, with generate, makes this side's key pair.</summary>
		public virtual void Initialize(bool isClient, int group, bool generate)
		{
			this.group = group;
			parameters = GroupParameters(group);
			padSecret = true;
			if (generate)
			{
				GenerateDhKeyPair();
			}
		}

		/// <summary>For a TLS 1.2 ServerKeyExchange: the ffdhe group of at least minimumBits and bits, and a key pair.</summary>
		public void InitializeDhGroup(int minimumBits, int bits, bool isClient)
		{
			int size = Math.Max(minimumBits, bits);
			group = size <= 2048 ? 256 : size <= 3072 ? 257 : size <= 4096 ? 258 : size <= 6144 ? 259 : 260;
			parameters = GroupParameters(group);
			padSecret = false;
			GenerateDhKeyPair();
		}

		private static DHParameters GroupParameters(int group)
		{
			switch (group)
			{
				case 256: return DHStandardGroups.rfc7919_ffdhe2048;
				case 257: return DHStandardGroups.rfc7919_ffdhe3072;
				case 258: return DHStandardGroups.rfc7919_ffdhe4096;
				case 259: return DHStandardGroups.rfc7919_ffdhe6144;
				case 260: return DHStandardGroups.rfc7919_ffdhe8192;
				default: throw new SshException(HandshakeAlerts.ErrorHandshake, "Unsupported DH group " + group);
			}
		}

		private void GenerateDhKeyPair()
		{
			SecureRandom random = new SecureRandom();
			BcBigInteger q = parameters.Q ?? parameters.P.ShiftRight(1);
			do
			{
				privateValue = new BcBigInteger(q.BitLength, random);
			}
			while (privateValue.SignValue <= 0 || privateValue.CompareTo(q) >= 0);
			publicKey = parameters.G.ModPow(privateValue, parameters.P).ToByteArrayUnsigned();
		}

		/// <summary>The prime, as a signed big-endian integer.</summary>
		public byte[] GetPrime() { return parameters.P.ToByteArray(); }

		/// <summary>The generator, unsigned.</summary>
		public byte[] GetGenerator() { return parameters.G.ToByteArrayUnsigned(); }

		/// <summary>This side's public value.</summary>
		public byte[] GetPublicKey() { return publicKey; }

		public virtual void SetPeerKey(byte[] key)
		{
			peerKey = key;
		}

		public virtual void ComputeSharedSecret()
		{
			BcBigInteger peer = new BcBigInteger(1, peerKey);
			if (peer.CompareTo(BcBigInteger.One) <= 0 || peer.CompareTo(parameters.P.Subtract(BcBigInteger.One)) >= 0)
			{
				throw new SshException(HandshakeAlerts.ErrorHandshake, "Invalid DH public value.");
			}
			byte[] secret = peer.ModPow(privateValue, parameters.P).ToByteArrayUnsigned();
			if (padSecret)
			{
				int length = (parameters.P.BitLength + 7) / 8;
				byte[] padded = new byte[length];
				Buffer.BlockCopy(secret, 0, padded, length - secret.Length, secret.Length);
				secret = padded;
			}
			sharedSecret = secret;
		}

		public byte[] GetSharedSecret() { return sharedSecret; }
	}

	/// <summary>
	/// ECDH over a named curve of a TLS 1.2 or 1.3 exchange: a NIST curve (secp256r1, secp384r1,
	/// secp521r1, points uncompressed: 0x04, X, Y) or X25519 and X448, which go through EcdhKeyShare.
	/// </summary>
	internal class HandshakeTranscript : ExtensionSet
	{
		private ECDiffieHellman key;
		private EcdhKeyShare montgomery;

		/// <summary>The group of a certificate's curve index (0 P-256, 1 P-384, 2 P-521).</summary>
		public static int GroupForCurveIndex(int curveIndex)
		{
			switch (curveIndex)
			{
				case 1: return 24;
				case 2: return 25;
				default: return 23;
			}
		}

		private static ECCurve Curve(int group)
		{
			switch (group)
			{
				case 23: return ECCurve.NamedCurves.nistP256;
				case 24: return ECCurve.NamedCurves.nistP384;
				case 25: return ECCurve.NamedCurves.nistP521;
				default: throw new SshException(HandshakeAlerts.ErrorHandshake, "Unsupported EC group " + group);
			}
		}

		/// <summary>Takes the curve of a group; a key pair is made by GenerateKeyPair.</summary>
		public void SetCurve(int group, bool isTls13)
		{
			if (group != 29 && group != 30)
			{
				Curve(group);
			}
			this.group = group;
		}

		public void GenerateKeyPair()
		{
			if (group == 29 || group == 30)
			{
				montgomery = new EcdhKeyShare();
				montgomery.SetGroup(group);
				publicKey = montgomery.GetPublicKey();
				return;
			}
			key = ECDiffieHellman.Create(Curve(group));
			ECParameters parameters = key.ExportParameters(false);
			publicKey = new byte[1 + parameters.Q.X.Length + parameters.Q.Y.Length];
			publicKey[0] = 4;
			Buffer.BlockCopy(parameters.Q.X, 0, publicKey, 1, parameters.Q.X.Length);
			Buffer.BlockCopy(parameters.Q.Y, 0, publicKey, 1 + parameters.Q.X.Length, parameters.Q.Y.Length);
		}

		public override void Initialize(bool isClient, int group, bool generate)
		{
			SetCurve(group, true);
			if (generate)
			{
				GenerateKeyPair();
			}
		}

		public override void ComputeSharedSecret()
		{
			if (montgomery != null)
			{
				montgomery.SetPeerKey(peerKey);
				montgomery.ComputeSharedSecret();
				sharedSecret = montgomery.GetSharedSecret();
				return;
			}
			int size = (publicKey.Length - 1) / 2;
			if (peerKey == null || peerKey.Length != publicKey.Length || peerKey[0] != 4)
			{
				throw new SshException(HandshakeAlerts.ErrorHandshake, "Invalid EC public point.");
			}
			ECParameters peer = new ECParameters
			{
				Curve = Curve(group),
				Q = new ECPoint { X = peerKey.AsSpan(1, size).ToArray(), Y = peerKey.AsSpan(1 + size, size).ToArray() }
			};
			using (ECDiffieHellman peerKeyObject = ECDiffieHellman.Create(peer))
			{
				sharedSecret = key.DeriveRawSecretAgreement(peerKeyObject.PublicKey);
			}
		}
	}

	/// <summary>ECDH over X25519 (group 29) or X448 (group 30) (RFC 7748).</summary>
	internal class EcdhKeyShare : ExtensionSet
	{
		private X25519PrivateKeyParameters x25519;
		private X448PrivateKeyParameters x448;

		/// <summary>Takes the group and makes this side's key pair.</summary>
		public void SetGroup(int group)
		{
			this.group = group;
			SecureRandom random = new SecureRandom();
			if (group == 29)
			{
				x25519 = new X25519PrivateKeyParameters(random);
				publicKey = x25519.GeneratePublicKey().GetEncoded();
			}
			else if (group == 30)
			{
				x448 = new X448PrivateKeyParameters(random);
				publicKey = x448.GeneratePublicKey().GetEncoded();
			}
			else
			{
				throw new SshException(HandshakeAlerts.ErrorHandshake, "Unsupported ECDH group " + group);
			}
		}

		public override void Initialize(bool isClient, int group, bool generate)
		{
			SetGroup(group);
		}

		public override void ComputeSharedSecret()
		{
			if (x25519 != null)
			{
				sharedSecret = new byte[32];
				x25519.GenerateSecret(new X25519PublicKeyParameters(peerKey), sharedSecret, 0);
			}
			else
			{
				sharedSecret = new byte[56];
				x448.GenerateSecret(new X448PublicKeyParameters(peerKey), sharedSecret, 0);
			}
		}
	}

	/// <summary>
	/// The server side of an ML-KEM key share (groups 512, 513, 514) or of the hybrid
	/// X25519MLKEM768 (4588): the client's encapsulation key comes in with SetPeerKey, which
	/// encapsulates to it; the ciphertext is this side's share. The hybrid shares and secret put the
	/// ML-KEM part before the X25519 part.
	/// </summary>
	internal class PqKeyShare : ExtensionSet
	{
		private MLKemParameters kem;
		private X25519PrivateKeyParameters x25519;
		private byte[] kemSecret;

		public void SetGroup(int group)
		{
			this.group = group;
			switch (group)
			{
				case 512: kem = MLKemParameters.ml_kem_512; break;
				case 513: kem = MLKemParameters.ml_kem_768; break;
				case 514: kem = MLKemParameters.ml_kem_1024; break;
				case 4588: kem = MLKemParameters.ml_kem_768; break;
				default: throw new SshException(HandshakeAlerts.ErrorHandshake, "Unsupported KEM group " + group);
			}
		}

		/// <summary>The classical key pair of a hybrid group; ML-KEM needs none on the server side.</summary>
		public void GenerateKeyPair()
		{
			if (group == 4588)
			{
				x25519 = new X25519PrivateKeyParameters(new SecureRandom());
			}
		}

		public override void SetPeerKey(byte[] key)
		{
			peerKey = key;
			int kemKeyLength = group == 4588 ? key.Length - 32 : key.Length;
			MLKemEncapsulator encapsulator = new MLKemEncapsulator(kem);
			encapsulator.Init(new ParametersWithRandom(MLKemPublicKeyParameters.FromEncoding(kem, key.AsSpan(0, kemKeyLength).ToArray()), new SecureRandom()));
			byte[] ciphertext = new byte[encapsulator.EncapsulationLength];
			kemSecret = new byte[encapsulator.SecretLength];
			encapsulator.Encapsulate(ciphertext, 0, ciphertext.Length, kemSecret, 0, kemSecret.Length);
			publicKey = group == 4588 ? AeadCiphers.BufferHelper.Concat(ciphertext, x25519.GeneratePublicKey().GetEncoded()) : ciphertext;
		}

		public override void ComputeSharedSecret()
		{
			if (group != 4588)
			{
				sharedSecret = kemSecret;
				return;
			}
			byte[] classical = new byte[32];
			x25519.GenerateSecret(new X25519PublicKeyParameters(peerKey, peerKey.Length - 32), classical, 0);
			sharedSecret = AeadCiphers.BufferHelper.Concat(kemSecret, classical);
		}
	}

	/// <summary>One entry of a key_share extension: a group and that side's public value.</summary>
	internal class KeyShareEntry
	{
		public int Group;
		public byte[] KeyData;

		public KeyShareEntry(int group, byte[] keyData)
		{
			Group = group;
			KeyData = keyData;
		}
	}
}
