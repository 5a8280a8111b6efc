using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateWrapper.</summary>
	partial class CertificateWrapper
	{
		public void _F8C(byte[] data) { Decode(data); }
		public TbsCertificateValue _x0c { get { return _auF; } }
	}
}
