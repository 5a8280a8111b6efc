using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CbcMac.</summary>
	partial class CbcMac
	{
	}
}
