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
		public void _6pc(string proxyAddress) { _vdd(proxyAddress); }
		public void _ET(byte[] certificateDer) { _05d(certificateDer); }
		public byte[] _G6E() { return _EEA(); }
		public List<OcspSingleResponse> _e1b() { return _TGc(); }
		public void _see(byte[] responseData) { _qAB(responseData); }
		public void _vnb(byte[] issuerDer) { _0ff(issuerDer); }
	}
}
