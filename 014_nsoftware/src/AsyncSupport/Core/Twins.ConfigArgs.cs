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
		/// <summary>The configuration name (the SSLNegotiated* settings are asked of the connection by it).</summary>
		public string _p0b() { return GetName(); }
		/// <summary>The bracket index as a number (-1: none).</summary>
		public int _QrD() { return GetIndexNumber(); }
		/// <summary>The bracket index: the connection id of a per-connection setting.</summary>
		public string GetConnectionId() { return GetIndex(); }
		public bool IsGetter() { return IsQuery(); }
	}
}
