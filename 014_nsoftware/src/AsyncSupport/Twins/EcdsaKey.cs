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
		public static int GetFieldSize(int curveId) { return AeadCiphers.EcdsaKey._bLb(curveId); }
		public static byte[] PadToLength(byte[] value, int length) { return AeadCiphers.EcdsaKey._Drd(value, length); }
		public byte[] EdPrivateBytes { get { return _HxE; } set { _HxE = value; } }
		public byte[] EdPublicBytes { get { return _AMb; } set { _AMb = value; } }
		public byte[] PrivateValue { get { return _1hb; } set { _1hb = value; } }
		public byte[] PublicX { get { return _YhF; } set { _YhF = value; } }
		public byte[] PublicY { get { return _jef; } set { _jef = value; } }
	}
}
