using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Org.BouncyCastle.Security;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of EdwardsMath2.</summary>
	static partial class EdwardsMath2
	{
		public static bool _4Vc(FieldNumber a, FieldNumber b) { return PointsEqual(a, b); }
		public static void _5VC(ref ScalarValue result, byte[] k, CurvePoint a, byte[] s) { DoubleScalarMult(ref result, k, a, s); }
		public static void _5kf(ref CurvePoint point, byte[] k) { ScalarMultBase(ref point, k); }
		public static bool _6OF(ref CurvePoint point, byte[] data) { return DecodePoint(ref point, data); }
		public static void _8Zc(byte[] s) { ReduceScalar(s); }
		public static int _ATA(ref uint[] s, byte[] data) { return DecodeScalar448(ref s, data); }
		public static void _DVb(byte[] signature, int offset, byte[] k, byte[] a, byte[] r) { ComputeSignatureScalar(signature, offset, k, a, r); }
		public static void _MA(ref FieldNumber target, uint[] s, int bits) { ScalarToField(ref target, s, bits); }
		public static void _Nzf(byte[] output, CurvePoint point) { EncodePoint(output, point); }
		public static void _OOd(ref FieldNumber target, uint[] k) { MultiplyPoint(ref target, k); }
		public static void _QGc(ref uint[] r, int rLength, uint[] k, int kLength, uint[] s, int sLength, int mode) { MultiplyAdd448(ref r, rLength, k, kLength, s, sLength, mode); }
		public static void _eGB(ref FieldNumber target, FieldContext addend) { AddPoint(ref target, addend); }
		public static void _gJB(byte[] output, ScalarValue value) { EncodeScalarValue(output, value); }
		public static void _gub(ref FieldContext context, FieldNumber value) { ToContext(ref context, value); }
		public static void _h7E(byte[] privateKey, byte[] peerPublicKey, byte[] secret) { X25519(privateKey, peerPublicKey, secret); }
		public static void _kn(byte[] output, EdwardsPointState point) { EncodePoint448(output, point); }
		public static void _mub(ref uint[] output, byte[] data, int length) { ReduceWide448(ref output, data, length); }
		public static void _ovb(ref byte[] output, uint[] s, int length) { EncodeScalar448(ref output, s, length); }
		public static void _qpF(FieldNumber value) { Normalize(value); }
		public static void _rjC(EdwardsPointState point, uint[] k) { ScalarMultBase448(point, k); }
		public static void _stA(ref FieldNumber target, EdwardsPointState point) { LoadPoint(ref target, point); }
		public static void _tzb(byte[] privateKey, byte[] peerPublicKey, byte[] secret) { X448(privateKey, peerPublicKey, secret); }
		public static bool _uTD(ref EdwardsPointState point, byte[] data) { return DecodePoint448(ref point, data); }
	}
}
