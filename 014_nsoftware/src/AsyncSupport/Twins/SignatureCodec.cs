using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of SignatureCodec.</summary>
	static partial class SignatureCodec
	{
		public static void NormalizeDsa(ref DSAParameters p) { AeadCiphers.SignatureCodec._IHB(ref p); }
		public static void NormalizeRsa(ref RSAParameters p) { AeadCiphers.SignatureCodec._AWD(ref p); }
	}
}
