/*
 * Carries a server's host key, fingerprint, key algorithm, certificate subject and issuer, and
 * status to handlers, which set the writable Accept flag to give their decision on the key.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellSSHServerAuthenticationEventArgs : EventArgs { 
    internal string Charset;
		internal byte[] _HostKeyB;
		public byte[] HostKeyB { get { return _HostKeyB; } }

		/// <summary>
		/// Decodes the raw host key bytes with the event's Charset on every read, while HostKeyB
		/// returns the bytes as stored.
		/// </summary>
		public string HostKey { get { return ScpIO.ByteTextConverter.DecodeBytes(HostKeyB, Charset); } }

		internal string _Fingerprint;
		public string Fingerprint { get { return _Fingerprint; } }

		internal string _KeyAlgorithm;
		public string KeyAlgorithm { get { return _KeyAlgorithm; } }

		internal string _CertSubject;
		public string CertSubject { get { return _CertSubject; } }

		internal string _CertIssuer;
		public string CertIssuer { get { return _CertIssuer; } }

		internal string _Status;
		public string Status { get { return _Status; } }

		internal bool _Accept;
		public bool Accept { get { return _Accept; } set { _Accept = value; } }

	}

	
}
