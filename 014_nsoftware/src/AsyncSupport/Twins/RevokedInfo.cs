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
		public string _EHD { get { return _HIA; } set { _HIA = value; } }
		public int _Ktc { get { return _QUA; } set { _QUA = value; } }
	}
}
