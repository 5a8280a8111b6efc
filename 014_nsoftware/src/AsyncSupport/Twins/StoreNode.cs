using System;
using System.Globalization;
using System.Text;
using System.Xml;
using ScpIO;
using AeadCiphers;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of StoreNode.</summary>
	partial class StoreNode
	{
		public string _PdC() { return _f3d(); }
		public bool _W3E(string value) { return _i4E(value); }
		public int _h4d() { return _hh(); }
		public StoreNode _ljA(int i) { return _Rge(i); }
		public StoreNode _tJF(string value) { return _YOd(value); }
	}
}
