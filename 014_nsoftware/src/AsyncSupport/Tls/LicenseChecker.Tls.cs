namespace FileTransfer
{
	/// <summary>The TLS handshake's names for members of LicenseChecker.</summary>
	partial class LicenseChecker
	{
		/// <summary>Whether only FIPS-approved algorithms may be agreed (FipsMode).</summary>
		public static bool IsLimited { get { return FipsMode; } }
		public static byte[] DefaultValue { get { return Empty; } }
	}
}
