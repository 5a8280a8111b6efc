using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of PbkdfDeriver.</summary>
	partial class PbkdfDeriver
	{
		public void DeriveKey(int iterations, byte[] key, byte[] iv, bool zeroIv) { _mqA(iterations, key, iv, zeroIv); }
		public void SetHashAlgorithm(string name) { _Y8b(name); }
		public void SetPassword(string value) { _Ms(value); }
		public void SetSalt(byte[] value) { _ypE(value); }
	}
}
