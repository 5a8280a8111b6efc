using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of EncapsulatedContentInfo.</summary>
	partial class EncapsulatedContentInfo
	{
		public Asn1ObjectIdentifier _OTe { get { return ContentType; } set { ContentType = value; } }
		public DerValue _asF { get { return Content; } set { Content = value; } }
	}
}
