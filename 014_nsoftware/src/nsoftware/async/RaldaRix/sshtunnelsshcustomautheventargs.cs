using System.Threading;

namespace nsoftware.async.RaldaRix {
  /// <summary>
  /// Event data for custom SSH authentication, holding a single packet string that a handler may
  /// both read and replace.
  /// </summary>
  public class SSHTunnelSSHCustomAuthEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _Packet;

    public SSHTunnelSSHCustomAuthEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string Packet {
      get { return _Packet; }
      set { _Packet = value; }
    }
  } // SSHTunnel SSHTunnelSSHCustomAuthEventArgs
}
