using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of SignedData.</summary>
	partial class SignedData
	{
		public CertificateSet _C1 { get { return Certificates; } set { Certificates = value; } }
		public EncapsulatedContentInfo _gDe { get { return EncapsulatedContent; } set { EncapsulatedContent = value; } }
	}
}
