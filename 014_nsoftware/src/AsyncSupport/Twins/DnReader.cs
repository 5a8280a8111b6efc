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
		public void Set(string value) { SetValue(value); }
		public int ToInt32() { return ToInt(); }
		public long ToInt64() { return ToLong(); }
	}
}
