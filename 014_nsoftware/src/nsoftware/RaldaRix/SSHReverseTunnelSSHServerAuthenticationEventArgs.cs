using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fired when successfully connected with SSH and the server host key has arrived. 
	/// </summary>
	public class SSHReverseTunnelSSHServerAuthenticationEventArgs : System.EventArgs {
		/// <summary>
		/// Code page used by the HostKey property to decode HostKeyB.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// The raw host key bytes; compare these or Fingerprint against a stored value.
		/// </summary>
		internal byte[] _HostKeyB;
		/// <summary>
		/// This parameter will hold the host key of the server. 
		/// </summary>
		public byte[] HostKeyB {
		    get { return _HostKeyB; }
		}
		/// <summary>
		/// This parameter will hold the host key of the server. 
		/// </summary>
		public string HostKey {
		    // Decoded on each read using Charset; HostKeyB keeps the exact bytes.
		    get { return ByteTextConverter.GetConvertCodepage(HostKeyB, Charset); }
		}

		internal string _Fingerprint;
		/// <summary>
		/// This is the fingerprint of the public key used by the server.
		/// </summary>
		public string Fingerprint
		{
		    get { return _Fingerprint; }
		}

		internal string _KeyAlgorithm;
		/// <summary>
		/// This is the algorithm of the public key used by the server.
		/// </summary>
		public string KeyAlgorithm
		{
		    get { return _KeyAlgorithm; }
		}

		/// <summary>
		/// Empty when the server does not use a certificate.
		/// </summary>
		internal string _CertSubject;
		/// <summary>
		/// This is the subject of the certificate the server uses. If the server does not use a certificate, this will be empty.
		/// </summary>
		public string CertSubject
		{
		    get { return _CertSubject; }
		}

		/// <summary>
		/// Empty when the server does not use a certificate, just like CertSubject.
		/// </summary>
		internal string _CertIssuer;
		/// <summary>
		/// This is the issuer of the certificate the server uses. If the server does not use a certificate, this will be empty.
		/// </summary>
		public string CertIssuer
		{
		    get { return _CertIssuer; }
		}

		/// <summary>
		/// Describes the authentication status and is read-only.
		/// </summary>
		internal string _Status;
		/// <summary>
		/// This parameter contains a message describing the status of the authentication.
		/// </summary>
		public string Status
		{
		    get { return _Status; }
		}

		/// <summary>
		/// Handlers set this to decide whether the key is accepted.
		/// </summary>
		internal bool _Accept;
		/// <summary>
		/// Change this parameter according to the acceptance of the key(s).
		/// </summary>
		public bool Accept
		{
		    get { return _Accept; }
		    // The component reads this back once the handler returns.
		    set { _Accept = value; }
		}

		
	}
}
