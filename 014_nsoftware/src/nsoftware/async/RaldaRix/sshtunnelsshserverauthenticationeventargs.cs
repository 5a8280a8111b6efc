/*
 * Event data for checking the SSH server's identity, giving the raw host key, its fingerprint and
 * algorithm, certificate subject and issuer, and a status string.
 */
using System.Text;
using System.Threading;

namespace nsoftware.async.RaldaRix {
  using CertificateModel;

  public class SSHTunnelSSHServerAuthenticationEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal byte[] _HostKeyB;
    internal string _Fingerprint;
    internal string _KeyAlgorithm;
    internal string _CertSubject;
    internal string _CertIssuer;
    internal string _Status;
    internal bool _Accept;

    public SSHTunnelSSHServerAuthenticationEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public byte[] HostKeyB {
      get { return _HostKeyB; }
    }

    /// <summary>
    /// HostKey decodes HostKeyB with the Charset field on each read, so the text form is rebuilt
    /// every access rather than cached.
    /// </summary>
    public string HostKey {
      get { return TextConverter.GetString(HostKeyB, Charset); }
    }

    public string Fingerprint {
      get { return _Fingerprint; }
    }

    public string KeyAlgorithm {
      get { return _KeyAlgorithm; }
    }

    public string CertSubject {
      get { return _CertSubject; }
    }

    public string CertIssuer {
      get { return _CertIssuer; }
    }

    public string Status {
      get { return _Status; }
    }

    /// <summary>
    /// Accept is the only settable member, so a handler records its decision on the server key
    /// here.
    /// </summary>
    public bool Accept {
      get { return _Accept; }
      set { _Accept = value; }
    }
  } // SSHTunnel SSHTunnelSSHServerAuthenticationEventArgs
}
