using System;
using nsoftware.Sys.Internal.Public;
using AeadCiphers;
using ScpIO;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of KerberosAuthenticator.</summary>
	partial class KerberosAuthenticator
	{
		public bool _0yA(string hostname, bool exchangeOnly, bool confidentiality, byte[] inToken, out byte[] outToken) { return Authenticate(hostname, exchangeOnly, confidentiality, inToken, out outToken); }
		public void _68f(string principal, bool inbound) { AcquireCredentials(principal, inbound); }
		public string _7fc() { return GetUserName(); }
		public string _E9B(string spn) { return GetDefaultRealm(spn); }
		public void _xve(string user, string password, string domain) { SetCredentials(user, password, domain); }
		public bool _y7C() { return IsKerberos(); }
			public byte[] _QuA(byte[] data) { return SignData(data); }
}
}
