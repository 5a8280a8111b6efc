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
		/// Each check asks AlgorithmSizes on every call and nothing is cached here, so a change to
		/// its settings shows at once.
		/// </summary>
		public static bool IsSha1Allowed() { return AeadCiphers.AlgorithmSizes.IsSha1Allowed(); }
		public static bool IsRestrictedMode() { return AeadCiphers.AlgorithmSizes.IsRestrictedMode(); }
		public static bool IsChaCha20Supported() { return AeadCiphers.AlgorithmSizes.IsChaCha20Supported(); }
		public static bool IsUmacSupported() { return AeadCiphers.AlgorithmSizes.IsUmacSupported(); }
		public static bool IsMd5Supported() { return AeadCiphers.AlgorithmSizes.IsMd5Supported(); }
		public static bool IsRipemd160Supported() { return AeadCiphers.AlgorithmSizes.IsRipemd160Supported(); }
		public static bool IsBlowfishSupported() { return AeadCiphers.AlgorithmSizes.IsBlowfishSupported(); }
		public static bool IsCast128Supported() { return AeadCiphers.AlgorithmSizes.IsCast128Supported(); }
		public static bool IsTripleDesSupported() { return AeadCiphers.AlgorithmSizes.IsTripleDesSupported(); }
		public static bool IsArcfourSupported() { return AeadCiphers.AlgorithmSizes.IsArcfourSupported(); }
		public static bool IsFipsMode() { return AeadCiphers.AlgorithmSizes.IsFipsMode(); }
		public static bool IsEdDsaSupported() { return AeadCiphers.AlgorithmSizes.IsEdDsaSupported(); }
	}
}
