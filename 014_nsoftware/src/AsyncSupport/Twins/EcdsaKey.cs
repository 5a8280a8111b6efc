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
		public byte[] _0ge { get { return PrivateKey; } set { PrivateKey = value; } }
		public bool _5ME() { return HasPublicKey(); }
		public byte[] _6mE { get { return D; } }
		public bool _8vE() { return IsCurve448Family(); }
		public void _DJE(EcdsaKey peer) { CheckPeerKey(peer); }
		public bool _FwA() { return IsEd448(); }
		public CurveDomain _JvF() { return GetCurve(); }
		public static EcdsaKey _Kzd(int curveId) { return Generate(curveId); }
		public int _LCb { get { return CurveId; } set { CurveId = value; } }
		public bool _LME() { return IsEdwards(); }
		public bool _LVB() { return HasPrivateKey(); }
		public bool _MSA() { return IsX448(); }
		public static byte[] _NWc(byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo) { return BuildOtherInfo(algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo); }
		public void _Nue() { Clear(); }
		public int _PxC() { return GetKeySize(); }
		public void _QRF(EcdsaKey other, bool includePrivate) { CopyFrom(other, includePrivate); }
		public bool _QSb() { return IsEd25519(); }
		public byte[] _XMF(bool compressed) { return EncodePublicKey(compressed); }
		public bool _ZOE(bool compressedPoints) { return IsValid(compressedPoints); }
		public static string _ZTC(int algorithm) { return GetHashName(algorithm); }
		public bool _fjA() { return IsX25519(); }
		public bool _gY() { return IsCurve25519Family(); }
		public byte[] _lcf { get { return Y; } set { Y = value; } }
		public void _oFC(byte[] data) { DecodePublicKey(data); }
		public byte[] _q() { return GetPrivateKey(); }
		public byte[] _qzb { get { return X; } set { X = value; } }
		public byte[] _raB { get { return PublicKey; } }
		public static int GetFieldSize(int curveId) { return AeadCiphers.EcdsaKey._bLb(curveId); }
		public static byte[] PadToLength(byte[] value, int length) { return AeadCiphers.EcdsaKey._Drd(value, length); }
		public byte[] EdPrivateBytes { get { return _HxE; } set { _HxE = value; } }
		public byte[] EdPublicBytes { get { return _AMb; } set { _AMb = value; } }
		public byte[] PrivateValue { get { return _1hb; } set { _1hb = value; } }
		public byte[] PublicX { get { return _YhF; } set { _YhF = value; } }
		public byte[] PublicY { get { return _jef; } set { _jef = value; } }
	}
}
