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
		public static byte[] PadToLength(byte[] value, int length) { return AeadCiphers.EcdsaKey.PadTo(value, length); }
		/// <summary>
		/// EdPrivateBytes and PrivateValue both read and write PrivateKey, and EdPublicBytes maps
		/// to PublicKey, so setting one name changes what the other returns.
		/// </summary>
		public byte[] EdPrivateBytes { get { return PrivateKey; } set { PrivateKey = value; } }
		public byte[] EdPublicBytes { get { return PublicKey; } set { PublicKey = value; } }
		public byte[] PrivateValue { get { return PrivateKey; } set { PrivateKey = value; } }
		public byte[] PublicX { get { return X; } set { X = value; } }
		public byte[] PublicY { get { return Y; } set { Y = value; } }
	}
}
