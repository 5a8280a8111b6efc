using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of BlockCipher128Core.</summary>
	static partial class BlockCipher128Core
	{
		public static void _JEb(byte[] key, uint[] subkeys, uint[] sBoxes) { ExpandKey(key, subkeys, sBoxes); }
		public static void _afc(byte[] block, uint[] subkeys, uint[] sBoxes) { EncryptBlock(block, subkeys, sBoxes); }
		public static void _tde(byte[] block, uint[] subkeys, uint[] sBoxes) { DecryptBlock(block, subkeys, sBoxes); }
	}
}
