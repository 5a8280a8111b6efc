using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertificateBundle.</summary>
	partial class CertificateBundle
	{
		public ScpIO.ObjectList GetCertificates() { return GetEntries(); }
		public bool HasPublicKey() { return ImportKeyAsCertificate(); }
		public ScpIO.ObjectList _vY() { return _ojB(); }
	}
}
