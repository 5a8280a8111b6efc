using ScpIO;
using System;
using System.Security.Cryptography;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of ICipherCore.</summary>
	partial class ICipherCore
	{
		public void _DRd(byte[] key) { SetKey(key); }
		public void _nYC(byte[] iv) { SetIV(iv); }
	}
}
