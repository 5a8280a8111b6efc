using System;
using System.Globalization;
using System.Text;
using System.Xml;
using ScpIO;
using AeadCiphers;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of StoreContext.</summary>
	partial class StoreContext
	{
		public StoreNode _EOb { get { return _HId; } set { _HId = value; } }
		public void _bA(bool value) { SetIgnoreWhitespace(value); }
		public void _v3A(string xml) { _63d(xml); }
	}
}
