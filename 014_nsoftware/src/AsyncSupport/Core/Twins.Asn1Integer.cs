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
		public byte[] _6cA() { return ToByteArray(); }
			public string _T1b(int radix) { return ToRadixString(radix); }
		public Asn1Integer _h0B(Asn1Integer exponent, Asn1Integer modulus) { return ModPow(exponent, modulus); }
}
}
