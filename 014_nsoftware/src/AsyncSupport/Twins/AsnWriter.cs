using ScpIO;
using System;
using System.Security.Cryptography;
using AeadCiphers;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of AsnWriter.</summary>
	partial class AsnWriter
	{
		public static bool IsValidSequence(byte[] data) { return _pxD(data); }
		public byte[] ReadOctetString() { return GetOctets(); }
		public byte[] _PRD() { return _iuF(); }
		public int _eYB() { return _F7b(); }
		public byte[] _glc() { return _G5E(); }
		public bool _hOb() { return _xFE(); }
		public string _zYc() { return _g8e(); }
	}
}
