using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Globalization;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of NativeCertificate.</summary>
	partial class NativeCertificate
	{
		public CertificateKeyInfo GetKeyMaterial() { return GetKeyInfo(); }
		public string GetName() { return GetSubject(); }
}
}
