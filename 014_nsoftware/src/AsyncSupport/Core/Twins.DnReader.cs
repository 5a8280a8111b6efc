using System;
using System.Globalization;
using System.Text;
using System.Xml;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of DnReader.</summary>
	partial class DnReader
	{
		public void _io(string format, params object[] args) { AppendFormat(format, args); }
			public void AppendText(string text) { _0PC(text); }
		public string GetText() { return _8md(); }
		public bool Matches(string text) { return _ygC(text); }
		public void TrimStart() { _H6C(); }
}
}
