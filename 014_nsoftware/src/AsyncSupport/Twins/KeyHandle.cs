using System;
using System.Collections;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of KeyHandle.</summary>
	partial class KeyHandle
	{
		public bool HasCertificate() { return IsCertificate(); }
	}
}
