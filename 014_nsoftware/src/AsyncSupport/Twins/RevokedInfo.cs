using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of RevokedInfo.</summary>
	partial class RevokedInfo
	{
		public string _EHD { get { return RevocationTime; } set { RevocationTime = value; } }
		public int _Ktc { get { return RevocationReason; } set { RevocationReason = value; } }
	}
}
