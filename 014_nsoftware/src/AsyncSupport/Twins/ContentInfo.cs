using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of ContentInfo.</summary>
	partial class ContentInfo
	{
		public void _F8C(byte[] data) { Decode(data); }
		public Asn1ObjectIdentifier _OTe { get { return ContentType; } set { ContentType = value; } }
		public ContentBody _asF { get { return Content; } set { Content = value; } }
	}
}
