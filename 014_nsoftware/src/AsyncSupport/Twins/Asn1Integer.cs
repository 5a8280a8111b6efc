using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of Asn1Integer.</summary>
	partial class Asn1Integer
	{
		public static Asn1Integer _0gB(long value) { return _5pc(value); }
		public Asn1Integer _26b(Asn1Integer modulus) { return _SAb(modulus); }
		public Asn1Integer _2pD(Asn1Integer other) { return _mSd(other); }
		public int _4hD() { return BitLength(); }
		public int _CLE() { return _IVc(); }
		public static Asn1Integer _Dh { get { return _EKC; } }
		public static Asn1Integer _Irb { get { return _Tx; } }
		public Asn1Integer _OU(Asn1Integer other) { return _MW(other); }
		public int _WgB(Asn1Integer other) { return _UEE(other); }
		public int _czD { get { return Sign; } set { Sign = value; } }
		public Asn1Integer _p1A(Asn1Integer other) { return _GgF(other); }
		public Asn1Integer _yPD(Asn1Integer modulus) { return _L3B(modulus); }
		public int[] _z0c { get { return MagnitudeWords; } set { MagnitudeWords = value; } }
		public Asn1Integer _uyF(Asn1Integer other) { return _9Mf(other); }
	}
}
