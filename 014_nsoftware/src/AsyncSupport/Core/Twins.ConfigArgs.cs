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
		/// <summary>The bracket index: the connection id of a per-connection setting.</summary>
		public string GetConnectionId() { return GetIndex(); }
		public bool IsGetter() { return IsQuery(); }
	}
}
