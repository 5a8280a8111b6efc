using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CurveDomain.</summary>
	partial class CurveDomain
	{
		public int _2sc { get { return Degree; } }
		public byte[] _9Jd { get { return A; } }
		public int _ChC() { return GetFieldBits(); }
		public int _PT { get { return FieldType; } }
		public static void _XNc(byte[] value, BigNumber p, ref BigNumber result) { LoadElement(value, p, ref result); }
		public byte[] _ZDF { get { return B; } }
		public byte[] _ZZb { get { return Prime; } }
		public static int _aJA(byte[] value) { return BitLength(value); }
		public int _jrC { get { return Cofactor; } }
		public byte[] _mkb { get { return Order; } }
		public byte[] _wLA { get { return Gx; } }
		public byte[] _wyf { get { return Gy; } }
		public bool _vWB() { return IsValid(); }
	}
}
