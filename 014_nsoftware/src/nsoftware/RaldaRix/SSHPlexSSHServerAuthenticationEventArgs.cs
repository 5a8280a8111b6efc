using System;
namespace nsoftware.RaldaRix{

using ScpIO;/// <summary>
///    <para>The event data class for the SSHServerAuthentication event of SShell.</para>
///    <para>Fires after the SSH server sends public key information.</para>
/// <remarks>   The SSHServerAuthentication event is fired when the SSH server sends its public key information to the client. The <i>AcceptServer</i> parameter indicates whether or not the connection to the server is accepted, based on the key information provided in the <i>HostKey</i>, <i>Fingerprint</i>, <i>KeyAlgorithm</i>, and <i>Status</i> parameters. If this parameter is true then the connection will proceed and the user will be authenticated. If this parameter is false then the connection will be closed. </remarks>
/// </summary>
public class SSHPlexSSHServerAuthenticationEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The key is stored as raw bytes; HostKey is a view over these bytes.
	  /// </summary>
	  internal Byte[] _HostKeyB;
	
	  internal String _Fingerprint;
	
	  internal String _KeyAlgorithm;
	
	  internal String _CertSubject;
	
	  internal String _CertIssuer;
	
	  internal String _Status;
	
	  /// <summary>
	  /// Accept is the only writable field and decides whether the connection continues.
	  /// </summary>
	  internal Boolean _Accept;
	
	
  /// <summary>
  ///   The server's public key.
  /// </summary>
  /// <remarks>
  ///    <para>This is represented in the string as a base-64-encoded ASN.1 structured array.  Decoding the base-64 string will reveal the type and values of the encoded key.</para>
  /// </remarks>
	public Byte[] HostKeyB {
		get { 
			return _HostKeyB; 
		}
	}
	
	/// <summary>
	/// HostKey is computed on each call from HostKeyB using Charset, so setting Charset changes the
	/// text and a null HostKeyB flows into the converter.
	/// </summary>
	public String HostKey {
		get { 
			return ByteTextConverter.BytesToString(HostKeyB, Charset); 
		}
	}
	
	
  /// <summary>
  ///   The fingerprint for the server's public key.
  /// </summary>
  /// <remarks>
  ///    <para>This is a hash of the HostKey; that is, the encoded public key converted to a MD5 hash of 16 bytes, and every byte displayed as a pair of hexadecimal digits. This is the same hash that is displayed by OpenSSH when it retrieves a host key or when you retrieve the host key using "ssh-keyscan -f hostkey".</para>
  /// </remarks>
	public String Fingerprint {
		// Fingerprint is a precomputed string and is not derived here from HostKeyB.
		get { 
			return _Fingerprint; 
		}
	}
	
	
  /// <summary>
  ///   The algorithm of the server's public key.
  /// </summary>
  /// <remarks>
  ///    <para>This indicates the encryption algorithm that was used to encode the key data, and determines what other parameters are included in the encoded structure.  For example, ssh-rsa indicates that the encoded data includes the modulus and exponent for an RSA key.</para><para>The possible values are as follows.<ul><li/>Unknown: Unknown<li/>Unsupported: Unsupported<li/>SSH2_RSA: SSH-2 RSA<li/>SSH2_DSA: SSH-2 DSA<li/>SSH2_ECDSA_256: SSH-2 ECDSA 256<li/>SSH2_ECDSA_384: SSH-2 ECDSA 384<li/>SSH2_ECDSA_521: SSH-2 ECDSA 521<li/>SSH2_Ed25519: SSH-2 Ed25519<li/>SK_ECDSA: SK-ECDSA<li/>SKED25519: SK-ED25519</ul></para>
  /// </remarks>
	public String KeyAlgorithm {
		get { 
			return _KeyAlgorithm; 
		}
	}
	
	
  /// <summary>
  ///   The server's certificate subject.
  /// </summary>
  /// <remarks>
  ///    <para>This represents the server certificate's subject (or principals). The format of the backing information is dependent on the certificate type (see <code>KeyAlgorithm</code>). RFC 4253 defines that certificates for SSH-2 RSA, SSH-2 DSA, SSH-2 ECDSA 256, SSH-2 ECDSA 384, SSH-2 ECDSA 521, and SSH-2 Ed25519, are stored in a way similar to X.509 v1; SKED25519 and SK-ECDSA are stored as SSH principals.</para><para> Hence, this property will be of the following formats, based on the type of certificate:<ul><li><b>SSH-2 RSA, SSH-2 DSA, SSH-2 ECDSA 256, SSH-2 ECDSA 384, SSH-2 ECDSA 521, or SSH-2 Ed25519:</b> <code>CertSubject</code> represents a comma-separated list of fields that describe the server's host name, organization, department, city, state, and country. A carriage return and line feed are used to separate entries that appear on multiple lines.</li><li><b>SKED25519, or SK-ECDSA:</b> <code>CertSubject</code> represents a list of SSH principals (hostnames). It is a comma-separated list of SSH principals, or an empty string if there were no principals.</li></ul></para>
  /// </remarks>
	public String CertSubject {
		get { 
			return _CertSubject; 
		}
	}
	
	
  /// <summary>
  ///   The server's certificate issuer.
  /// </summary>
  /// <remarks>
  ///    <para>This represents the server certificate's issuer (or authority). The format of the backing information is dependent on the certificate type (see <code>KeyAlgorithm</code>). RFC 4253 defines that certificates for SSH-2 RSA, SSH-2 DSA, SSH-2 ECDSA 256, SSH-2 ECDSA 384, SSH-2 ECDSA 521, and SSH-2 Ed25519, are stored in a way similar to X.509 v1; SKED25519 and SK-ECDSA are stored as SSH principals.</para><para>Hence, this property will be of the following formats, based on the type of certificate:<ul><li><b>SSH-2 RSA, SSH-2 DSA, SSH-2 ECDSA 256, SSH-2 ECDSA 384, SSH-2 ECDSA 521, or SSH-2 Ed25519:</b> <code>CertIssuer</code> represents a comma-separated list of fields that describe the issuer's host name, organization, department, city, state, and country. A carriage return and line feed are used to separate entries that appear on multiple lines.</li><li><b>SKED25519, or SK-ECDSA:</b> This is always an empty string.</li></ul></para>
  /// </remarks>
	public String CertIssuer {
		get { 
			return _CertIssuer; 
		}
	}
	
	
  /// <summary>
  ///   Contains any status message associated with the server's public key.
  /// </summary>
  /// <remarks>
  ///    <para>Currently, this will be empty unless the server sent a certificate.  If the server sent a certificate, this will contain either "Trusted" or "Untrusted" depending on the whether or not the certificate is trusted on the system.  If an issue occurred while trying to verify the certificate this will be set to "VerificationFailed".</para>
  /// </remarks>
	public String Status {
		// Status is empty unless a certificate was sent.
		get { 
			return _Status; 
		}
	}
	
	
  /// <summary>
  ///   Whether or not to accept the server's public key.
  /// </summary>
  /// <remarks>
  ///    <para>Indicates whether or not to accept the server's presented public key.  By default this points to True.  Set this to False to refuse the connection.</para>
  /// </remarks>
	public Boolean Accept {
		get { 
			return _Accept; 
		}
		// Setting this to false closes the connection once the handler returns.
		set { 
			_Accept = value;
		}
	}
	

}

}
