using System;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of CertBagInfo.</summary>
	partial class CertBagInfo
	{
		public CertBagIdentifier CertType { get { return CertBagId; } set { CertBagId = value; } }
	}
}
