using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of AesEngine.</summary>
	partial class AesEngine
	{
		public static int _65c(byte[] key, int offset, int length, uint[] roundKeys, uint[] scratch) { return ExpandKey(key, offset, length, roundKeys, scratch); }
		public static void _71E(byte[] block, uint[] roundKeys, int rounds) { EncryptBlock(block, roundKeys, rounds); }
		public void _DRd(byte[] key) { SetKey(key); }
		public int _LQF() { return GetBlockSize(); }
		public static void _P5E(byte[] block, uint[] roundKeys, int rounds) { EncryptBlock(block, roundKeys, rounds); }
		public void _nYC(byte[] iv) { SetIV(iv); }
	}
}
