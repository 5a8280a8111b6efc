using ScpIO;
using System;
using System.Security.Cryptography;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of AsnWriter.</summary>
	partial class AsnWriter
	{
		public static bool IsValidSequence(byte[] data) { return IsValidDer(data); }
		public byte[] ReadOctetString() { return GetOctets(); }
	}
}
