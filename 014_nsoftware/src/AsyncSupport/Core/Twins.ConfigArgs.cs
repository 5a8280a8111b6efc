using System;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of ConfigArgs.</summary>
	partial class ConfigArgs
	{
		public bool Matches(string candidate) { return Is(candidate); }
		public bool _0hA() { return _IUF(); }
		public long _CtB() { return _7V(); }
		public bool _FJe(string candidate) { return _CO(candidate); }
		public int _HBC() { return _pT(); }
		public bool _Qdd() { return _L6c(); }
		public string _ZGB() { return _KWC(); }
		public string _ZcC() { return GetIndex(); }
		public string _qJF() { return _5lc(); }
	}
}
