using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of DataEventArgs.</summary>
	partial class DataEventArgs
	{
		public void WritePaddingLength(byte value) { WriteByte(value); }
		public void WritePaddingLength(int value) { WriteByte(value); }
	}
}
