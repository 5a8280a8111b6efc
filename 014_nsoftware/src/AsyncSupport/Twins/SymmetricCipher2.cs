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
	/// <summary>The names the async half uses for members of SymmetricCipher2.</summary>
	partial class SymmetricCipher2
	{
		public byte[] _4Jd(byte[] data, int offset, int count, bool final) { return Encrypt(data, offset, count, final); }
		public byte[] _MsC(byte[] data, int offset, int count, bool final) { return EncryptAead(data, offset, count, final); }
		public byte[] _Scb(byte[] data, int offset, int count, bool final) { return DecryptAead(data, offset, count, final); }
		public void _phb(byte[] nonce, int tagLength, byte[] associatedData, bool reset) { SetAeadParameters(nonce, tagLength, associatedData, reset); }
		public void _ue(string name, byte[] key, byte[] iv, bool decrypt, CipherMode mode, PaddingMode padding, string config) { Initialize(name, key, iv, decrypt, mode, padding, config); }
		public byte[] _vPA(byte[] data, int offset, int count, bool final) { return Decrypt(data, offset, count, final); }
	}
}
