using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of PrivateKeyInfoBuilder.</summary>
	partial class PrivateKeyInfoBuilder
	{
		public DerValue OtherPrimeInfos { get { return _y6E; } set { _y6E = value; } }
		public Asn1Integer2 Version { get { return _66C; } set { _66C = value; } }
	}
}
