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
			public void AppendText(string text) { Append(text); }
		public string GetText() { return ToText(); }
		public bool Matches(string text) { return EqualsIgnoreCase(text); }
		public void TrimStart() { SkipWhitespace(); }
}
}
