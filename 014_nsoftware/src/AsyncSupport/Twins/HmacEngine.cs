using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of HmacEngine.</summary>
	partial class HmacEngine
	{
		public void _AX(byte[] data, bool final) { Update(data, final); }
		public void _AX(byte[] data, int offset, int count, bool final) { Update(data, offset, count, final); }
		public void _UMc(byte[] data, bool final) { Update(data, final); }
		public void _UMc(byte[] data, int offset, int count, bool final) { Update(data, offset, count, final); }
	}
}
