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
		public int _DUc() { return _qGD(); }
		public void _h9A(string value) { _sEc(value); }
		public bool _iyd(string value) { return _I8c(value); }
		public string _ueD() { return _8md(); }
		public void _yBA() { MakeUpperCase(); }
		public void _ylB(byte[] data) { AppendHex(data); }
		public void _zvC(string value) { _0PC(value); }
	}
}
