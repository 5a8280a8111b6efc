namespace AeadCiphers
{
	/// <summary>
	/// Which optional SSH algorithms this build offers. In FIPS mode only the FIPS-approved ones
	/// stay; UMAC has no implementation here and is never offered.
	/// </summary>
	internal partial class AlgorithmSizes
	{
		public static bool IsFipsMode() { return EmptyBytes.FipsMode; }
		public static bool IsSha1Allowed() { return !EmptyBytes.FipsMode; }
		public static bool IsRestrictedMode() { return false; }
		public static bool IsTripleDesSupported() { return true; }
		public static bool IsCast128Supported() { return !EmptyBytes.FipsMode; }
		public static bool IsBlowfishSupported() { return !EmptyBytes.FipsMode; }
		public static bool IsArcfourSupported() { return !EmptyBytes.FipsMode; }
		public static bool IsChaCha20Supported() { return !EmptyBytes.FipsMode; }
		public static bool IsEdDsaSupported() { return !EmptyBytes.FipsMode; }
		public static bool IsMd5Supported() { return !EmptyBytes.FipsMode; }
		public static bool IsRipemd160Supported() { return !EmptyBytes.FipsMode; }
		public static bool IsUmacSupported() { return false; }
	}
}
