using System;
using System.Collections;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of KeyPair.</summary>
	partial class KeyPair
	{
		public int GetBlockSize() { return GetAlgorithm(); }
		public CertificateKeyInfo GetContext() { return GetPublicKey(); }
		public int GetOutputSize() { return GetKeySize(); }
		public PrivateKeyInfo GetParameters() { return GetPrivateKey(); }
	}
}
