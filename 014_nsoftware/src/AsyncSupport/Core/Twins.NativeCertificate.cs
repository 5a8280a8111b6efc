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
		public string GetFormat() { return GetIssuer(); }
		public CertificateKeyInfo GetKeyMaterial() { return GetKeyInfo(); }
		public string GetName() { return GetSubject(); }
		public bool IsPlainKey() { return IsX509(); }
		public CertificateKeyInfo _0uF() { return GetPublicKey(); }
		public PrivateKeyInfo _qBB() { return GetPrivateKey(); }
			/// <summary>Whether the certificate holds a key this end can sign with.</summary>
		public bool IsValid() { return HasPrivateKey(); }
		// The store settings of a server's alternate identities (AltSSHCert*), as the sync SshServer sets them.
		public void _dvb(int type) { SetStoreType(type); }
		public void _3SF(byte[] data) { SetStoreData(data); }
		public void _rSC(string password) { SetStorePassword(password); }
		/// <summary>Sets the subject and loads the certificate from the store.</summary>
		public void _BSD(string subject) { SetStoreSubject(subject); }
		public bool _DDD() { return _NZc(); }
		/// <summary>A bare key, no X.509 certificate (no x509v3 algorithm names).</summary>
		public bool _FF() { return _laF(); }
}
}
