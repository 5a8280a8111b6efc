/*
 * Presents the server's host key for a decision: the raw key bytes, fingerprint, key algorithm,
 * certificate subject and issuer, and a status string. Handlers set Accept, the only writable
 * member, to carry their verdict back to the raiser.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelSSHServerAuthenticationEventArgs : EventArgs {
		// members

		internal string Charset;

		internal byte[] _HostKeyB;
		public byte[] HostKeyB {
			get { return _HostKeyB; }
		}
		/// <summary>
		/// Decodes HostKeyB with Charset on each read and caches nothing, so the result depends on
		/// Charset being set beforehand.
		/// </summary>
		public string HostKey {
			get { return ByteTextConverter.Decode(HostKeyB, Charset); }
		}

		internal string _Fingerprint;
		public string Fingerprint {
			get { return _Fingerprint; }
		}

		internal string _KeyAlgorithm;
		public string KeyAlgorithm {
			get { return _KeyAlgorithm; }
		}

		internal string _CertSubject;
		public string CertSubject {
			get { return _CertSubject; }
		}

		internal string _CertIssuer;
		public string CertIssuer {
			get { return _CertIssuer; }
		}

		internal string _Status;
		public string Status {
			get { return _Status; }
		}

		internal bool _Accept;
		public bool Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}
	}
}
