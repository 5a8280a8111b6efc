using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of OcspSingleResponse.</summary>
	partial class OcspSingleResponse
	{
		public RevokedInfo _W4d { get { return _hTc; } set { _hTc = value; } }
		public int _sjE { get { return _ECe; } set { _ECe = value; } }
	}
}
