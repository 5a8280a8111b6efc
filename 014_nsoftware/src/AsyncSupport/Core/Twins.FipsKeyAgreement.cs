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
	/// <summary>The names the async half uses for members of FipsKeyAgreement.</summary>
	static partial class FipsKeyAgreement
	{
		/// <summary>
		/// Arguments go to DeriveHash by position in this exact order, so any reordering has to
		/// change both signatures together.
		/// </summary>
		public static byte[] ComputeExchangeHash(Asn1Integer peerPublic, Asn1Integer ownPublic, Asn1Integer privateValue, Asn1Integer prime, Asn1Integer generator, string algorithmId, string hashName, byte[] input, byte[] extra) { return DeriveHash(peerPublic, ownPublic, privateValue, prime, generator, algorithmId, hashName, input, extra); }
	}
}
