using System;
using System.Runtime.InteropServices;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecSSHServerAuthentication event.</summary>
	public class SExecSSHServerAuthenticationEventArgs : EventArgs {
		/// <summary>
		/// Charset decides how HostKeyB is turned into the HostKey text.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// HostKeyB holds the raw key blob from key exchange. HostKey is only a text view of it.
		/// </summary>
		internal byte[] _HostKeyB;
		/// <summary>
		///  The server's public key, in binary encoding.
		/// </summary>
		/// <remarks>
		///  Contains the server's public key blob. This value can be used in <a href="%siteroot%/ftp/maketestsshkey.aspx">the public key generator</a> to convert public key structures between various formats. The Status field contains this key's fingerprint and key type.
		/// 
		///  The caller should examine this information and decide whether to accept the server's public key, and set Accept accordingly before returning from the event handler.
		/// 
		///  In the newer SSH-2 protocol the server only sends its hostkey to the client at two opportunities: first, during Key Exchange, a HostKeyB is sent prior to key negotiation and verified before establishing a cryptographically secure connection, and again after key negotiation. The hostkey in this event corresponds to the key sent earlier in Key Exchange.
		/// </remarks>
		public byte[] HostKeyB {
			get {return _HostKeyB;}
		}

		/// <summary>
		///  The server's public key, in binary encoding.
		/// </summary>
		/// <remarks>
		///  Contains the server's public key blob. This value can be used in <a href="%siteroot%/ftp/maketestsshkey.aspx">the public key generator</a> to convert public key structures between various formats. The Status field contains this key's fingerprint and key type.
		/// 
		///  The caller should examine this information and decide whether to accept the server's public key, and set Accept accordingly before returning from the event handler.
		/// 
		///  In the newer SSH-2 protocol the server only sends its hostkey to the client at two opportunities: first, during Key Exchange, a HostKeyB is sent prior to key negotiation and verified before establishing a cryptographically secure connection, and again after key negotiation. The hostkey in this event corresponds to the key sent earlier in Key Exchange.
		/// </remarks>
		public string HostKey {
		// HostKey is decoded again on every read, and nothing is cached. Edits to HostKeyB are
		// visible through it.
		get {return ByteTextConverter.ToText(HostKeyB, Charset);}
		}

		/// <summary>
		/// A fingerprint that differs from the cached one makes the component abort the connection.
		/// </summary>
		internal string _Fingerprint;
		/// <summary>
		///  The server's key fingerprint.
		/// </summary>
		/// <remarks>
		///  When a host fingerprint is present in the cache file and the Fingerprint property is set to a different value, SCP will return an error and abort the connection. This protects against man-in-the-middle attacks where an intruder may redirect the client to a third system. To utilize host fingerprinting, please see the <a href="%ssh_doc_link_root%%ssh_articlelinkbase%hostfingerprinting.asp" target="_blank">Host Key Fingerprinting</a> section of the <a href="%ssh_doc_link_root%" target="_blank">SSH .NET Edition User's Guide</a>.
		/// </remarks>
		public string Fingerprint {
			get {return _Fingerprint;}
		}

		internal string _KeyAlgorithm;
		/// <summary>
		///  The algorithm associated with the server's public key.
		/// </summary>
		/// <remarks>
		///  This is one of "ssh-dss", "x509v3-sign-rsa", "x509v3-sign-dss", "spki-sign-rsa", "spki-sign-dss", "pgp-sign-rsa", or "pgp-sign-dss".
		/// </remarks>
		public string KeyAlgorithm {
			get {return _KeyAlgorithm;}
		}

		/// <summary>
		/// CertSubject is filled only when the host key carries a certificate.
		/// </summary>
		internal string _CertSubject;
		/// <summary>
		///  The server certificate's subject.
		/// </summary>
		/// <remarks>
		///  If HostKey contains a certificate (in X.509 or OpenPGP format), this property will contain the certificate's subject.
		/// </remarks>
		public string CertSubject {
			get {return _CertSubject;}
		}

		/// <summary>
		/// CertIssuer is filled only for an X.509 certificate.
		/// </summary>
		internal string _CertIssuer;
		/// <summary>
		///  The server certificate's issuer.
		/// </summary>
		/// <remarks>
		///  If HostKey contains an X.509 certificate, this property will contain the certificate's issuer.
		/// </remarks>
		public string CertIssuer {
			get {return _CertIssuer;}
		}

		/// <summary>
		/// Status is the component's recommendation and is meant to guide how the handler sets
		/// Accept.
		/// </summary>
		internal string _Status;
		/// <summary>
		///  The host key status as reported by SCP.
		/// </summary>
		/// <remarks>
		///  The caller can review this property inside the event handler, and use the recommendation in this property to decide whether to continue connecting by setting the Accept parameter.
		/// </remarks>
		public string Status {
			get {return _Status;}
		}

		/// <summary>
		/// Accept is the one output of this event. Leaving it false rejects the key and aborts the
		/// connection.
		/// </summary>
		internal bool _Accept;
		/// <summary>
		///  Determines whether to accept or reject the server's public key.
		/// </summary>
		/// <remarks>
		///  If the server's public key is unknown, a new public key will have the ServerKeyStatus parameter set to "Unverified" and Accept will be set to null. The caller should verify that the public key sent by the server matches the expected one. If this is indeed the case the event handler should set Accept to true, otherwise it should set Accept to false and the connection will be aborted. 
		/// 
		///  Users wishing to cache the hostkey may keep an in-memory cache (by adding the Fingerprint for known and trusted host keys to the set of accepted fingerprints), or use the <a href="%ssh_doc_link_root%%ssh_articlelinkbase%kmgadd_trusted_host_key_fingerprint.asp" target="_blank">AddTrustedHostKeyFingerprint</a> and <a href="%ssh_doc_link_root%%ssh_articlelinkbase%kmgfind_trusted_host_key_fingerprint.asp" target="_blank">FindTrustedHostKeyFingerprint</a> methods to maintain a file containing a cache of host keys. For more information on host key caching, please see the <a href="%ssh_doc_link_root%%ssh_serverauthlink%" target="_blank">Server Fingerprint Checking</a> section of the <a href="%ssh_doc_link_root%" target="_blank">SSH .NET Edition User's Guide</a>.
		/// </remarks>
		public bool Accept {
			// Accept is a plain bool, so it starts as false rather than null.
			get {return _Accept;}
			set {_Accept = value;}
		}
	}

}
