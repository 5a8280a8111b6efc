using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of ChainStatus.</summary>
	static partial class ChainStatus
	{
		public static uint _3Sf { get { return _Zvb; } }
		public static uint _6jf { get { return ChainNotTrusted; } }
		public static uint _mRd { get { return ChainValid; } }
	}
}
