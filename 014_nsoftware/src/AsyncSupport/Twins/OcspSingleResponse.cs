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
		public RevokedInfo _W4d { get { return Revocation; } set { Revocation = value; } }
		public int _sjE { get { return CertStatus; } set { CertStatus = value; } }
	}
}
