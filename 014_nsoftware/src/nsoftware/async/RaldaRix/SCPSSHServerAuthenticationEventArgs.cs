/*
 * Event data describing a server's host key: raw key bytes, fingerprint, key algorithm,
 * certificate subject and issuer, and a status string. Handlers read these and decide through
 * Accept, the only writable member. HostKey is not stored separately but is decoded from the raw
 * bytes with the instance's Charset on every read.
 */
using System.Threading;
using nsoftware.RaldaRix;
using CertificateModel;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPSSHServerAuthenticationEventArgs : AsyncEventArgs {
    internal string Charset;
    internal byte[] _HostKeyB;
    internal string _Fingerprint;
    internal string _KeyAlgorithm;
    internal string _CertSubject;
    internal string _CertIssuer;
    internal string _Status;
    internal bool _Accept;

    public SCPSSHServerAuthenticationEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    public byte[] HostKeyB {
      get {
        return _HostKeyB;
      }
    }

    /// <summary>
    /// Each read decodes HostKeyB again using Charset, so it depends on Charset being set when the
    /// event is built.
    /// </summary>
    public string HostKey {
      get {
        return TextConverter.BytesToString(HostKeyB, Charset);
      }
    }
    public string Fingerprint {
      get {
        return _Fingerprint;
      }
    }
    public string KeyAlgorithm {
      get {
        return _KeyAlgorithm;
      }
    }
    public string CertSubject {
      get {
        return _CertSubject;
      }
    }
    public string CertIssuer {
      get {
        return _CertIssuer;
      }
    }
    public string Status {
      get {
        return _Status;
      }
    }
    /// <summary>
    /// Accept is the only value a handler can write back on this event.
    /// </summary>
    public bool Accept {
      get {
        return _Accept;
      }
      set {
        _Accept = value;
      }
    }
  }
}
