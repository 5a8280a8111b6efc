using System;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertSigner.</summary>
	static partial class CertSigner
	{
		public static bool _Tif(NativeCertificate certificate, byte[] signature, byte[] data, string hashName) { return Verify(certificate, signature, data, hashName); }
		public static byte[] _wDe(NativeCertificate certificate, byte[] data, string hashName) { return Sign(certificate, data, hashName); }
	}
}
