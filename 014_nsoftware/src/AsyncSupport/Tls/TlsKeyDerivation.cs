using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// A TLS cipher suite (its number, name, key exchange, bulk cipher and hash) and the TLS 1.3 key
	/// schedule over its hash: HKDF-Extract, HKDF-Expand-Label and Derive-Secret (RFC 8446 section
	/// 7.1). The suite a connection agrees is a copy of the table's; a copy keyed with a finished key
	/// (ConnectionState.FinishedMacSuite) computes that side's Finished HMAC.
	/// </summary>
	internal class TlsKeyDerivation
	{
		/// <summary>Hash numbers of the TLS HashAlgorithm registry.</summary>
		public const int HashSha1 = 2;
		public const int HashSha256 = 4;
		public const int HashSha384 = 5;

		public const int KeyExchangeRsa = 1;
		public const int KeyExchangeDheDss = 2;
		public const int KeyExchangeDheRsa = 3;
		public const int KeyExchangeDhAnon = 4;
		public const int KeyExchangeEcdhEcdsa = 5;
		public const int KeyExchangeEcdhRsa = 6;
		public const int KeyExchangeEcdheRsa = 10;
		public const int KeyExchangeEcdheEcdsa = 11;
		/// <summary>TLS 1.3: the key exchange is agreed by the key_share extension.</summary>
		public const int KeyExchangeTls13 = 13;

		public const int CipherAesGcm = 1;
		public const int CipherChaCha20Poly1305 = 2;
		public const int CipherAesCbc = 3;

		private static readonly TlsKeyDerivation[] suites =
		{
			new TlsKeyDerivation(0x1301, "TLS_AES_128_GCM_SHA256", 772, KeyExchangeTls13, CipherAesGcm, 16, HashSha256, 0),
			new TlsKeyDerivation(0x1302, "TLS_AES_256_GCM_SHA384", 772, KeyExchangeTls13, CipherAesGcm, 32, HashSha384, 0),
			new TlsKeyDerivation(0x1303, "TLS_CHACHA20_POLY1305_SHA256", 772, KeyExchangeTls13, CipherChaCha20Poly1305, 32, HashSha256, 0),
			new TlsKeyDerivation(0xC02B, "TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256", 771, KeyExchangeEcdheEcdsa, CipherAesGcm, 16, HashSha256, 0),
			new TlsKeyDerivation(0xC02C, "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384", 771, KeyExchangeEcdheEcdsa, CipherAesGcm, 32, HashSha384, 0),
			new TlsKeyDerivation(0xC02F, "TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", 771, KeyExchangeEcdheRsa, CipherAesGcm, 16, HashSha256, 0),
			new TlsKeyDerivation(0xC030, "TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384", 771, KeyExchangeEcdheRsa, CipherAesGcm, 32, HashSha384, 0),
			new TlsKeyDerivation(0xCCA8, "TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256", 771, KeyExchangeEcdheRsa, CipherChaCha20Poly1305, 32, HashSha256, 0),
			new TlsKeyDerivation(0xCCA9, "TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256", 771, KeyExchangeEcdheEcdsa, CipherChaCha20Poly1305, 32, HashSha256, 0),
			new TlsKeyDerivation(0x009E, "TLS_DHE_RSA_WITH_AES_128_GCM_SHA256", 771, KeyExchangeDheRsa, CipherAesGcm, 16, HashSha256, 0),
			new TlsKeyDerivation(0x009F, "TLS_DHE_RSA_WITH_AES_256_GCM_SHA384", 771, KeyExchangeDheRsa, CipherAesGcm, 32, HashSha384, 0),
			new TlsKeyDerivation(0x009C, "TLS_RSA_WITH_AES_128_GCM_SHA256", 771, KeyExchangeRsa, CipherAesGcm, 16, HashSha256, 0),
			new TlsKeyDerivation(0x009D, "TLS_RSA_WITH_AES_256_GCM_SHA384", 771, KeyExchangeRsa, CipherAesGcm, 32, HashSha384, 0),
			new TlsKeyDerivation(0xC009, "TLS_ECDHE_ECDSA_WITH_AES_128_CBC_SHA", 0, KeyExchangeEcdheEcdsa, CipherAesCbc, 16, HashSha256, HashSha1),
			new TlsKeyDerivation(0xC00A, "TLS_ECDHE_ECDSA_WITH_AES_256_CBC_SHA", 0, KeyExchangeEcdheEcdsa, CipherAesCbc, 32, HashSha256, HashSha1),
			new TlsKeyDerivation(0xC013, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA", 0, KeyExchangeEcdheRsa, CipherAesCbc, 16, HashSha256, HashSha1),
			new TlsKeyDerivation(0xC014, "TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA", 0, KeyExchangeEcdheRsa, CipherAesCbc, 32, HashSha256, HashSha1),
			new TlsKeyDerivation(0xC004, "TLS_ECDH_ECDSA_WITH_AES_128_CBC_SHA", 0, KeyExchangeEcdhEcdsa, CipherAesCbc, 16, HashSha256, HashSha1),
			new TlsKeyDerivation(0xC005, "TLS_ECDH_ECDSA_WITH_AES_256_CBC_SHA", 0, KeyExchangeEcdhEcdsa, CipherAesCbc, 32, HashSha256, HashSha1),
			new TlsKeyDerivation(0x0033, "TLS_DHE_RSA_WITH_AES_128_CBC_SHA", 0, KeyExchangeDheRsa, CipherAesCbc, 16, HashSha256, HashSha1),
			new TlsKeyDerivation(0x0039, "TLS_DHE_RSA_WITH_AES_256_CBC_SHA", 0, KeyExchangeDheRsa, CipherAesCbc, 32, HashSha256, HashSha1),
			new TlsKeyDerivation(0x0032, "TLS_DHE_DSS_WITH_AES_128_CBC_SHA", 0, KeyExchangeDheDss, CipherAesCbc, 16, HashSha256, HashSha1),
			new TlsKeyDerivation(0x0034, "TLS_DH_anon_WITH_AES_128_CBC_SHA", 0, KeyExchangeDhAnon, CipherAesCbc, 16, HashSha256, HashSha1),
			new TlsKeyDerivation(0x002F, "TLS_RSA_WITH_AES_128_CBC_SHA", 0, KeyExchangeRsa, CipherAesCbc, 16, HashSha256, HashSha1),
			new TlsKeyDerivation(0x0035, "TLS_RSA_WITH_AES_256_CBC_SHA", 0, KeyExchangeRsa, CipherAesCbc, 32, HashSha256, HashSha1)
		};

		private readonly int id;
		private readonly string name;
		private readonly int version;
		private readonly int keyExchange;
		private readonly int cipher;
		private readonly int keyLength;
		private readonly int hashId;
		private readonly int macHashId;
		/// <summary>The pseudo-random function of TLS 1.0 to 1.2 ("MD5SHA1" below TLS 1.2); set by ConnectionState.</summary>
		internal string prfHashName;
		private byte[] macKey = LicenseChecker.DefaultValue;

		private TlsKeyDerivation(int id, string name, int version, int keyExchange, int cipher, int keyLength, int hashId, int macHashId)
		{
			this.id = id;
			this.name = name;
			this.version = version;
			this.keyExchange = keyExchange;
			this.cipher = cipher;
			this.keyLength = keyLength;
			this.hashId = hashId;
			this.macHashId = macHashId;
			prfHashName = HashName(hashId);
		}

		private TlsKeyDerivation Copy()
		{
			TlsKeyDerivation copy = (TlsKeyDerivation)MemberwiseClone();
			copy.macKey = LicenseChecker.DefaultValue;
			return copy;
		}

		/// <summary>A copy of this suite whose HMAC (ComputeHmac) is keyed with key.</summary>
		internal TlsKeyDerivation WithMacKey(byte[] key)
		{
			TlsKeyDerivation copy = Copy();
			copy.macKey = key;
			return copy;
		}

		/// <summary>A copy of the suite for one direction of a connection.</summary>
		public TlsKeyDerivation _Bgc() { return Copy(); }

		public int GetId() { return id; }

		/// <summary>772 for a TLS 1.3 suite, 771 for one of TLS 1.2 only, 0 for one of any version before 1.3.</summary>
		public int GetVersion() { return version; }

		public override string ToString() { return name; }

		public int GetHashId() { return hashId; }
		public string GetHashName() { return HashName(hashId); }
		public int HashLength() { return HashLength(hashId); }

		public int GetCipher() { return cipher; }
		public int KeyLength() { return keyLength; }

		/// <summary>Bytes of IV a record key takes: the whole nonce in TLS 1.3, the 4-byte salt of a TLS 1.2 AEAD suite, a block for CBC.</summary>
		public int IvLength()
		{
			if (version == 772) return 12;
			if (cipher == CipherAesGcm) return 4;
			if (cipher == CipherChaCha20Poly1305) return 12;
			return 16;
		}

		/// <summary>The record MAC's hash, or 0 for an AEAD suite.</summary>
		public int GetMacHashId() { return macHashId; }
		public int MacLength() { return macHashId == 0 ? 0 : HashLength(macHashId); }

		/// <summary>The hash of the TLS 1.0 to 1.2 pseudo-random function.</summary>
		public string GetPrfHashName() { return prfHashName; }

		/// <summary>Key exchange by (EC)DH over a curve: ECDHE, or ECDH with the certificate's key.</summary>
		public bool IsEcdhKeyExchange()
		{
			return keyExchange == KeyExchangeEcdheRsa || keyExchange == KeyExchangeEcdheEcdsa || keyExchange == KeyExchangeEcdhEcdsa || keyExchange == KeyExchangeEcdhRsa;
		}

		/// <summary>Static ECDH: the server's share is the certificate's EC key.</summary>
		public bool IsStaticEcdh() { return keyExchange == KeyExchangeEcdhEcdsa || keyExchange == KeyExchangeEcdhRsa; }

		/// <summary>Anonymous: the server sends no certificate and signs nothing.</summary>
		public bool IsAnonymous() { return keyExchange == KeyExchangeDhAnon; }

		/// <summary>The server authenticates with an RSA key.</summary>
		public bool IsRsaAuthenticated() { return keyExchange == KeyExchangeRsa || keyExchange == KeyExchangeDheRsa || keyExchange == KeyExchangeEcdheRsa || keyExchange == KeyExchangeEcdhRsa; }

		public int GetKeyExchange() { return keyExchange; }

		/// <summary>The smallest finite-field DH modulus in bits the suite's key exchange takes.</summary>
		public int MinDhBits() { return 2048; }

		/// <summary>The key this copy's HMAC uses.</summary>
		public byte[] GetMacKey() { return macKey; }

		/// <summary>HMAC of data under this copy's key with the suite's hash.</summary>
		public byte[] ComputeHmac(byte[] data)
		{
			return CryptographicOperations.HmacData(ToHashAlgorithm(hashId), macKey, data);
		}

		/// <summary>Name of a TLS hash number for CryptoEngine ("SHA256").</summary>
		public static string HashName(int hashId)
		{
			switch (hashId)
			{
				case HashSha1: return "SHA1";
				case HashSha384: return "SHA384";
				default: return "SHA256";
			}
		}

		public static int HashLength(int hashId)
		{
			switch (hashId)
			{
				case HashSha1: return 20;
				case HashSha384: return 48;
				default: return 32;
			}
		}

		private static HashAlgorithmName ToHashAlgorithm(int hashId)
		{
			switch (hashId)
			{
				case HashSha1: return HashAlgorithmName.SHA1;
				case HashSha384: return HashAlgorithmName.SHA384;
				default: return HashAlgorithmName.SHA256;
			}
		}

		/// <summary>HKDF-Extract(salt, input keying material).</summary>
		public static byte[] Extract(int hashId, byte[] salt, byte[] inputKey)
		{
			return HKDF.Extract(ToHashAlgorithm(hashId), inputKey, salt);
		}

		/// <summary>
		/// HKDF-Expand-Label: expands secret to length bytes over the HkdfLabel structure (length,
		/// label with the "tls13 " prefix in Tls13Mode, context).
		/// </summary>
		public static byte[] ExpandLabel(int hashId, byte[] secret, byte[] label, byte[] context, int length, int mode)
		{
			byte[] prefix = Encoding.ASCII.GetBytes(mode == TlsKeyConstants.Tls13Mode ? "tls13 " : "");
			Packet info = new Packet();
			info.WriteUInt16(length);
			info.WriteByte(prefix.Length + label.Length);
			info.WriteBytes(prefix);
			info.WriteBytes(label);
			info.WriteByte(context.Length);
			info.WriteBytes(context);
			return HKDF.Expand(ToHashAlgorithm(hashId), secret, length, info.ToArray());
		}

		/// <summary>Derive-Secret: ExpandLabel to the hash's length over a transcript hash.</summary>
		public static byte[] DeriveSecret(int hashId, byte[] secret, byte[] label, byte[] transcriptHash, int mode)
		{
			return ExpandLabel(hashId, secret, label, transcriptHash, HashLength(hashId), mode);
		}

		/// <summary>The numbers of every suite this library offers, TLS 1.3 first.</summary>
		public static int[] AllSuiteIds()
		{
			int[] ids = new int[suites.Length];
			for (int i = 0; i < suites.Length; i++) ids[i] = suites[i].id;
			return ids;
		}

		private static TlsKeyDerivation Find(int id)
		{
			foreach (TlsKeyDerivation suite in suites)
			{
				if (suite.id == id) return suite;
			}
			return null;
		}

		/// <summary>A suite's name, or "Unknown(0x....)" for a number this library does not know.</summary>
		public static string CipherSuiteName(int id)
		{
			TlsKeyDerivation suite = Find(id);
			return suite != null ? suite.name : "Unknown(0x" + id.ToString("X4") + ")";
		}

		/// <summary>Whether any of the suites agrees its key over a named group (ECDHE, ECDH or TLS 1.3).</summary>
		public static bool AnyUsesNamedGroup(int[] ids)
		{
			foreach (int id in ids)
			{
				TlsKeyDerivation suite = Find(id);
				if (suite != null && (suite.IsEcdhKeyExchange() || suite.version == 772)) return true;
			}
			return false;
		}

		/// <summary>FIPS 140 allows the AES suites, not ChaCha20-Poly1305.</summary>
		private bool IsFipsApproved() { return cipher != CipherChaCha20Poly1305; }

		/// <summary>A suite's number by name, or 0 when unknown or (with fipsOnly) not FIPS-approved.</summary>
		public static int IdFromName(string name, bool fipsOnly)
		{
			foreach (TlsKeyDerivation suite in suites)
			{
				if (string.Equals(suite.name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return !fipsOnly || suite.IsFipsApproved() ? suite.id : 0;
				}
			}
			return 0;
		}

		/// <summary>
		/// The suite to agree: the first of the client's offer (or, with preferServerOrder, of the
		/// enabled list) that is enabled, fits the version (TLS 1.3 suites only when tls13 and only
		/// for 772), suits the certificate's key (RSA or EC; none for anonymous suites) and, for ECDHE,
		/// has a group agreed. enabledSuites is a comma list of names, empty or "*" for all; fipsOnly
		/// keeps to FIPS-approved suites. Null when none fits.
		/// </summary>
		public static TlsKeyDerivation SelectCipherSuite(int[] offered, CertificateHandle certificate, AlgorithmList groups, string enabledSuites, bool preferServerOrder, bool fipsOnly, bool tls13, short version)
		{
			List<TlsKeyDerivation> enabled = new List<TlsKeyDerivation>();
			string list = (enabledSuites ?? "").Trim();
			if (list.Length == 0 || list == "*")
			{
				enabled.AddRange(suites);
			}
			else
			{
				foreach (string suiteName in StringHelper.SplitList(list, ",", true, true))
				{
					int id = IdFromName(suiteName, false);
					if (id != 0) enabled.Add(Find(id));
				}
			}
			int keyType = certificate != null ? certificate.GetKeyType() : 0;
			List<int> offeredIds = new List<int>(offered);
			IEnumerable<int> order = offered;
			if (preferServerOrder)
			{
				List<int> serverOrder = new List<int>();
				foreach (TlsKeyDerivation suite in enabled) serverOrder.Add(suite.id);
				order = serverOrder;
			}
			foreach (int id in order)
			{
				TlsKeyDerivation suite = Find(id);
				if (suite == null || !enabled.Contains(suite) || !offeredIds.Contains(id)) continue;
				if (fipsOnly && !suite.IsFipsApproved()) continue;
				if ((suite.version == 772) != (tls13 && version == 772)) continue;
				if (suite.version == 771 && version < 771) continue;
				if (suite.version != 772 && !suite.SuitsKey(keyType)) continue;
				if ((suite.keyExchange == KeyExchangeEcdheRsa || suite.keyExchange == KeyExchangeEcdheEcdsa) && (groups == null || groups.Count == 0)) continue;
				return suite.Copy();
			}
			return null;
		}

		/// <summary>Key types of CertificateHandle.GetKeyType: 1 RSA, 2 DSA, 3 EC.</summary>
		private bool SuitsKey(int keyType)
		{
			switch (keyExchange)
			{
				case KeyExchangeDhAnon: return true;
				case KeyExchangeDheDss: return keyType == 2;
				case KeyExchangeEcdheEcdsa:
				case KeyExchangeEcdhEcdsa: return keyType == 3;
				case KeyExchangeEcdhRsa: return false;
				default: return keyType == 1;
			}
		}
	}

	/// <summary>The pseudo-random function of TLS 1.2 (P_hash over HMAC, RFC 5246 section 5) and of TLS 1.0 and 1.1 ("MD5SHA1": P_MD5 xor P_SHA1, RFC 2246 section 5).</summary>
	internal class TlsPrfFunction
	{
		public static byte[] Compute(byte[] secret, byte[] label, byte[] seed, string hashName, int length)
		{
			byte[] labelSeed = AeadCiphers.BufferHelper.Concat(label, seed);
			if (hashName != "MD5SHA1")
			{
				return Expand(HashAlgorithmFor(hashName), secret, labelSeed, length);
			}
			int half = (secret.Length + 1) / 2;
			byte[] md5 = Expand(HashAlgorithmName.MD5, secret.AsSpan(0, half).ToArray(), labelSeed, length);
			byte[] sha1 = Expand(HashAlgorithmName.SHA1, secret.AsSpan(secret.Length - half, half).ToArray(), labelSeed, length);
			for (int i = 0; i < length; i++)
			{
				md5[i] ^= sha1[i];
			}
			return md5;
		}

		/// <summary>The 12-byte verify_data of a Finished message.</summary>
		public byte[] ComputeVerifyData(byte[] masterSecret, byte[] label, byte[] handshakeHash, string hashName)
		{
			return Compute(masterSecret, label, handshakeHash, hashName, 12);
		}

		private static HashAlgorithmName HashAlgorithmFor(string hashName)
		{
			switch ((hashName ?? "").ToUpperInvariant())
			{
				case "SHA384": return HashAlgorithmName.SHA384;
				case "SHA512": return HashAlgorithmName.SHA512;
				default: return HashAlgorithmName.SHA256;
			}
		}

		private static byte[] Expand(HashAlgorithmName hash, byte[] secret, byte[] labelSeed, int length)
		{
			byte[] output = new byte[length];
			byte[] a = labelSeed;
			int filled = 0;
			while (filled < length)
			{
				a = CryptographicOperations.HmacData(hash, secret, a);
				byte[] block = CryptographicOperations.HmacData(hash, secret, AeadCiphers.BufferHelper.Concat(a, labelSeed));
				int count = Math.Min(block.Length, length - filled);
				Buffer.BlockCopy(block, 0, output, filled, count);
				filled += count;
			}
			return output;
		}
	}
}
