using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of DataEventArgs.</summary>
	partial class DataEventArgs
	{
		public int _6H() { return _5Ad(); }
		public byte[] _n0A() { return _W9e(); }
		public void WritePaddingLength(byte value) { WriteByte(value); }
		public void WritePaddingLength(int value) { WriteByte(value); }
	}
}
