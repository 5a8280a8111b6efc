/*
 * Presents the server's host key for a decision: raw key bytes, fingerprint, key algorithm,
 * certificate subject and issuer, and a status string. HostKey decodes HostKeyB with Charset on
 * each read. Accept is the only writable member, so the handler's verdict ends up in _Accept.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHServerAuthenticationEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHServerAuthenticationEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal byte[] _HostKeyB;

		public byte[] HostKeyB { get { return _HostKeyB; } }

		public string HostKey { get { return CertificateModel.TextConverter.BytesToString(HostKeyB, Charset); } }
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
