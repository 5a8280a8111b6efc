using System.Collections.Generic;
using System.Text;

namespace AeadCiphers
{
	/// <summary>
	/// The TLS side of the async half's constants class (TlsKeyConstants): named groups and
	/// signature schemes by IANA number and name, the TLS 1.3 key schedule labels (RFC 8446
	/// section 7.1), the downgrade markers and the HelloRetryRequest random (section 4.1.3).
	/// </summary>
	static partial class ChainStatus
	{
		/// <summary>HKDF-Expand-Label with the "tls13 " label prefix.</summary>
		public const int Tls13Mode = 1;

		public static readonly byte[] DerivedLabel = Encoding.ASCII.GetBytes("derived");
		public static readonly byte[] ClientEarlyTrafficLabel = Encoding.ASCII.GetBytes("c e traffic");
		public static readonly byte[] ClientHandshakeTrafficLabel = Encoding.ASCII.GetBytes("c hs traffic");
		public static readonly byte[] ServerHandshakeTrafficLabel = Encoding.ASCII.GetBytes("s hs traffic");
		public static readonly byte[] FinishedLabel = Encoding.ASCII.GetBytes("finished");
		public static readonly byte[] ResumptionBinderLabel = Encoding.ASCII.GetBytes("res binder");
		public static readonly byte[] ResumptionLabel = Encoding.ASCII.GetBytes("resumption");

		/// <summary>The last 8 bytes of a TLS 1.3 server's random when it agrees to TLS 1.2.</summary>
		public static readonly byte[] Tls12DowngradeMarker = { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x01 };
		/// <summary>The last 8 bytes of a TLS 1.3 server's random when it agrees to TLS 1.1 or below.</summary>
		public static readonly byte[] Tls11DowngradeMarker = { 0x44, 0x4F, 0x57, 0x4E, 0x47, 0x52, 0x44, 0x00 };
		/// <summary>The random of a HelloRetryRequest: SHA-256 of "HelloRetryRequest".</summary>
		public static readonly byte[] HelloRetryRequestRandom =
		{
			0xCF, 0x21, 0xAD, 0x74, 0xE5, 0x9A, 0x61, 0x11, 0xBE, 0x1D, 0x8C, 0x02, 0x1E, 0x65, 0xB8, 0x91,
			0xC2, 0xA2, 0x11, 0x16, 0x7A, 0xBB, 0x8C, 0x5E, 0x07, 0x9E, 0x09, 0xE2, 0xC8, 0xA8, 0x33, 0x9C
		};

		private static readonly Dictionary<string, int> groups = new Dictionary<string, int>
		{
			{ "secp256r1", 23 }, { "secp384r1", 24 }, { "secp521r1", 25 }, { "x25519", 29 }, { "x448", 30 },
			{ "ffdhe2048", 256 }, { "ffdhe3072", 257 }, { "ffdhe4096", 258 }, { "ffdhe6144", 259 }, { "ffdhe8192", 260 },
			{ "mlkem512", 512 }, { "mlkem768", 513 }, { "mlkem1024", 514 }, { "x25519mlkem768", 4588 }
		};

		private static readonly Dictionary<string, int> schemes = new Dictionary<string, int>
		{
			{ "rsa_pkcs1_sha1", 0x0201 }, { "ecdsa_sha1", 0x0203 },
			{ "rsa_pkcs1_sha256", 0x0401 }, { "rsa_pkcs1_sha384", 0x0501 }, { "rsa_pkcs1_sha512", 0x0601 },
			{ "ecdsa_secp256r1_sha256", 0x0403 }, { "ecdsa_secp384r1_sha384", 0x0503 }, { "ecdsa_secp521r1_sha512", 0x0603 },
			{ "rsa_pss_rsae_sha256", 0x0804 }, { "rsa_pss_rsae_sha384", 0x0805 }, { "rsa_pss_rsae_sha512", 0x0806 },
			{ "ed25519", 0x0807 }, { "ed448", 0x0808 },
			{ "rsa_pss_pss_sha256", 0x0809 }, { "rsa_pss_pss_sha384", 0x080A }, { "rsa_pss_pss_sha512", 0x080B }
		};

		/// <summary>A named group's number by its name (any case), or 0.</summary>
		public static int GetGroupId(string name)
		{
			int id;
			return name != null && groups.TryGetValue(name.Trim().ToLowerInvariant(), out id) ? id : 0;
		}

		/// <summary>A named group's name, or its number as text.</summary>
		public static string GroupName(int id)
		{
			foreach (KeyValuePair<string, int> group in groups)
			{
				if (group.Value == id) return group.Key;
			}
			return id.ToString();
		}

		/// <summary>A signature scheme's number by its name (any case), or 0.</summary>
		public static int GetSignatureSchemeId(string name)
		{
			int id;
			return name != null && schemes.TryGetValue(name.Trim().ToLowerInvariant(), out id) ? id : 0;
		}

		/// <summary>A signature scheme's name, or its number as text.</summary>
		public static string SignatureSchemeName(int id)
		{
			foreach (KeyValuePair<string, int> scheme in schemes)
			{
				if (scheme.Value == id) return scheme.Key;
			}
			return id.ToString();
		}

	}
}
