using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of GcmEngineState.</summary>
	partial class GcmEngineState
	{
		public byte[] _T8d { get { return Tag; } set { Tag = value; } }
		public int _BNe { get { return Stage; } set { Stage = value; } }
		public int _l4D { get { return Rounds; } set { Rounds = value; } }
		public uint[] _p4d { get { return RoundKeys; } set { RoundKeys = value; } }
	}
}
