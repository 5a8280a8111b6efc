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
		public static bool _6sb() { return AeadCiphers.AlgorithmSizes.IsSha1Allowed(); }
		public static bool _8ZC() { return AeadCiphers.AlgorithmSizes.IsRestrictedMode(); }
		public static bool _Fdb() { return AeadCiphers.AlgorithmSizes.IsChaCha20Supported(); }
		public static int _GLe(string cipherName) { return GetBlockSize(cipherName); }
		public static bool _IBE() { return AeadCiphers.AlgorithmSizes.IsUmacSupported(); }
		public void _Ivc(byte[] data, bool final) { _ZGA(data, final); }
		public static bool _OCe() { return AeadCiphers.AlgorithmSizes.IsMd5Supported(); }
		public static bool _OSD() { return AeadCiphers.AlgorithmSizes.IsRipemd160Supported(); }
		public byte[] _YSf() { return _c9c(); }
		public static int _YwD(string macName) { return GetMacSize(macName); }
		public static bool _bmd() { return AeadCiphers.AlgorithmSizes.IsBlowfishSupported(); }
		public byte[] _dJA() { return _rkd(); }
		public static bool _dYd() { return AeadCiphers.AlgorithmSizes.IsCast128Supported(); }
		public void _gyf(string name, byte[] key) { _kmd(name, key); }
		public static bool _nQC() { return AeadCiphers.AlgorithmSizes.IsTripleDesSupported(); }
		public static bool _ntb() { return AeadCiphers.AlgorithmSizes.IsArcfourSupported(); }
		public void _qJc(string name) { SetHashAlgorithm(name); }
		public static bool _sWA() { return AeadCiphers.AlgorithmSizes.IsFipsMode(); }
		public void _yqB() { _qKA(); }
		public static bool _zX() { return AeadCiphers.AlgorithmSizes.IsEdDsaSupported(); }
		public static int _zce(string hashName) { return GetHashSize(hashName); }
		public static byte[] _Wye(int count) { return AeadCiphers.CryptoEngine._DxF(count); }
	}
}
