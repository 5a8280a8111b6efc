namespace nsoftware.@async.RaldaRix {

  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellSSHServerAuthentication event.
  /// </summary>
  public class SShellSSHServerAuthenticationEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// The host key is kept as raw bytes; the text form is derived on each read.
    /// </summary>
    internal byte[] _HostKeyB;
    internal string _Fingerprint;
    internal string _KeyAlgorithm;
    internal string _CertSubject;
    internal string _CertIssuer;
    internal string _Status;
    internal bool _Accept;

    public SShellSSHServerAuthenticationEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   The raw bytes of the host key of the SSH server.
    /// </summary>
    public byte[] HostKeyB { get { return _HostKeyB; } }

    /// <summary>
    ///   The host key of the SSH server as text.
    /// </summary>
    public string HostKey { get { return CertificateModel.TextConverter.BytesToString(HostKeyB, Charset); } }

    /// <summary>
    ///   The server's host key fingerprint.
    /// </summary>
    public string Fingerprint { get { return _Fingerprint; } }

    /// <summary>
    ///   The server's key algorithm.
    /// </summary>
    public string KeyAlgorithm { get { return _KeyAlgorithm; } }

    /// <summary>
    ///   The server's certificate subject.
    /// </summary>
    public string CertSubject { get { return _CertSubject; } }

    /// <summary>
    ///   The server's certificate issuer.
    /// </summary>
    public string CertIssuer { get { return _CertIssuer; } }

    /// <summary>
    ///   The status of the validation of the host key.
    /// </summary>
    public string Status { get { return _Status; } }

    /// <summary>
    ///   Set to true to accept the server's credentials and continue with the connection, false otherwise.
    /// </summary>
    public bool Accept { get { return _Accept; } set { _Accept = value; } }
  }

}
