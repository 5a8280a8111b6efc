using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of EcdsaKey.</summary>
	partial class EcdsaKey
	{
		public byte[] GetPublicKey(bool compressed) { return EncodePublicPoint(compressed); }
			public byte[] PublicKeyBytes { get { return PublicKey; } set { PublicKey = value; } }
}
}
