using System.Threading;

using CertificateModel;

namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Provides the remote host's public key (i.e.the identity), ensuring that the identified server is the proper remote host.
  /// </summary>
  public class SSHReverseTunnelSSHServerAuthenticationEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Raw host key; HostKey decodes these bytes with Charset.
    /// </summary>
    internal byte[] _HostKeyB;
    internal string _Fingerprint;
    internal string _KeyAlgorithm;
    internal string _CertSubject;
    internal string _CertIssuer;
    internal string _Status;
    /// <summary>
    /// The component reads this after the handler returns; false makes the connection fail.
    /// </summary>
    internal bool _Accept;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHServerAuthenticationEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The SSH server's public key.
    /// </summary>
    /// <remarks>   
    ///   This parameter contains the remote host's public key, which is the identity that host uses to uniquely identify itself with all its outgoing connections.
    /// </remarks>
    public byte[] HostKeyB {
      get { return _HostKeyB; }
    }

    /// <summary>
    /// The SSH server's public key.
    /// </summary>
    /// <remarks>   
    ///   This parameter contains the remote host's public key, which is the identity that host uses to uniquely identify itself with all its outgoing connections.
    /// </remarks>
    public string HostKey {
      // Decodes the key bytes as text on each access; binary key bytes may not round-trip through
      // this string.
      get { return TextConverter.BytesToString(HostKeyB, Charset);}
    }

    /// <summary>
    /// Host Fingerprint.
    /// </summary>
    public string Fingerprint {
      get { return _Fingerprint; }
    }

    /// <summary>
    /// Host's public key algorithm.
    /// </summary>
    /// <remarks>   
    ///   This parameter contains the algorithm for the Host's public key.
    /// </remarks>
    public string KeyAlgorithm {
      get { return _KeyAlgorithm; }
    }

    /// <summary>
    /// Host certificate's subject.
    /// </summary>
    public string CertSubject {
      get { return _CertSubject; }
    }

    /// <summary>
    /// Host certificate's issuer.
    /// </summary>
    public string CertIssuer {
      get { return _CertIssuer; }
    }

    /// <summary>
    /// Status of the server authentication attempt.
    /// </summary>
    public string Status {
      get { return _Status; }
    }

    /// <summary>
    /// Whether or not the connection to the server is to be accepted.
    /// </summary>
    /// <remarks>   
    ///   If this parameter is set to False, the connection will fail.
    /// </remarks>
    public bool Accept {
      get { return _Accept; }
      // Setting this is the handler's only way to accept or reject the server identity.
      set { _Accept = value; }
    }

  }
}
