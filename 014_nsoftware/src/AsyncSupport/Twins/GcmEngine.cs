using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of GcmEngine.</summary>
	static partial class GcmEngine
	{
		public static void _i7E(GcmEngineState state, byte[] tag) { ComputeTag(state, tag); }
		public static void _Lrd(GcmEngineState state) { Reset(state); }
		public static void _bZc(GcmEngineState state, byte[] nonce) { SetIV(state, nonce); }
		public static void _HBD(GcmEngineState state, byte[] aad) { ProcessAad(state, aad); }
		public static void _vPE(GcmEngineState state, byte[] input, byte[] output, bool encrypt) { Process(state, input, output, encrypt); }
	}
}
