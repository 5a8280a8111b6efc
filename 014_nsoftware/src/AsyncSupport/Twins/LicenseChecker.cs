using ScpIO;
using System;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of LicenseChecker.</summary>
	partial class LicenseChecker
	{
		public static byte[] EmptyBytes { get { return Empty; } }
		/// <summary>
		/// These read and write the static settings directly, so a set changes them for every
		/// caller in the process.
		/// </summary>
		public static bool _Kqf { get { return FipsMode; } set { FipsMode = value; } }
		public static bool _SDF { get { return LegacyKeySizes; } set { LegacyKeySizes = value; } }
		public static int CertificateStoreErrorCode { get { return ErrorNotPfx; } }
		public static bool IsApplePlatform() { return IsMacOS(); }
		public static int NotSupportedErrorCode { get { return ErrorStoreType; } }
		public static bool _gLc() { return IsWindows(); }
		public static byte[] _gtC { get { return Empty; } }
	}
}
