using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of DesCore.</summary>
	static partial class DesCore
	{
		public static void _LFe(uint[] halves, uint[] schedule) { DecryptBlock(halves, schedule); }
		public static void _hsc(uint[] halves, uint[] schedule) { EncryptBlock(halves, schedule); }
		public static void _gAB(byte[] key, int offset, uint[] schedule) { ExpandKey(key, offset, schedule); }
	}
}
