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
	/// <summary>The names the async half uses for members of CryptoEngine.</summary>
	partial class CryptoEngine
	{
		public void _2CD(byte[] data, int offset, int count, bool final) { _zmF(data, offset, count, final); }
		public int _39e() { return _Mof(); }
		public void _4Df(byte[] data, bool final) { _dh(data, final); }
		public static bool IsSha1Allowed() { return AeadCiphers.AlgorithmSizes.IsSha1Allowed(); }
		public static bool IsRestrictedMode() { return AeadCiphers.AlgorithmSizes.IsRestrictedMode(); }
		public static bool IsChaCha20Supported() { return AeadCiphers.AlgorithmSizes.IsChaCha20Supported(); }
		public static int _GLe(string cipherName) { return GetBlockSize(cipherName); }
		public static bool IsUmacSupported() { return AeadCiphers.AlgorithmSizes.IsUmacSupported(); }
		public void _Ivc(byte[] data, bool final) { _ZGA(data, final); }
		public static bool IsMd5Supported() { return AeadCiphers.AlgorithmSizes.IsMd5Supported(); }
		public static bool IsRipemd160Supported() { return AeadCiphers.AlgorithmSizes.IsRipemd160Supported(); }
		public byte[] _YSf() { return _c9c(); }
		public static int _YwD(string macName) { return GetMacSize(macName); }
		public static bool IsBlowfishSupported() { return AeadCiphers.AlgorithmSizes.IsBlowfishSupported(); }
		public byte[] _dJA() { return _rkd(); }
		public static bool IsCast128Supported() { return AeadCiphers.AlgorithmSizes.IsCast128Supported(); }
		public void _gyf(string name, byte[] key) { _kmd(name, key); }
		public static bool IsTripleDesSupported() { return AeadCiphers.AlgorithmSizes.IsTripleDesSupported(); }
		public static bool IsArcfourSupported() { return AeadCiphers.AlgorithmSizes.IsArcfourSupported(); }
		public void _qJc(string name) { SetHashAlgorithm(name); }
		public static bool IsFipsMode() { return AeadCiphers.AlgorithmSizes.IsFipsMode(); }
		public void _yqB() { _qKA(); }
		public static bool IsEdDsaSupported() { return AeadCiphers.AlgorithmSizes.IsEdDsaSupported(); }
		public static int _zce(string hashName) { return GetHashSize(hashName); }
		public static byte[] _Wye(int count) { return AeadCiphers.CryptoEngine._DxF(count); }
	}
}
