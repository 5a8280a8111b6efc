using ScpIO;
using AeadCiphers;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of CngKeyedCipher.</summary>
	partial class CngKeyedCipher
	{
		public byte[] GetAad() { return GetAssociatedData(); }
		public byte[] GetTag() { return GetExpectedTag(); }
	}
}
