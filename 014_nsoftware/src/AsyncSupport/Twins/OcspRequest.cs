using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>The names the async half uses for members of OcspRequest.</summary>
	partial class OcspRequest
	{
		public void _6pc(string proxyAddress) { SetProxy(proxyAddress); }
		public void _ET(byte[] certificateDer) { SetCertificate(certificateDer); }
		public byte[] _G6E() { return EncodeRequest(); }
		public List<OcspSingleResponse> _e1b() { return GetResponses(); }
		public void _see(byte[] responseData) { ParseResponse(responseData); }
		public void _vnb(byte[] issuerDer) { SetIssuer(issuerDer); }
	}
}
