namespace nsoftware.@async.RaldaRix {

  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellSSHCustomAuth event.
  /// </summary>
  public class SShellSSHCustomAuthEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set for text conversion; this class never reads it.
    /// </summary>
    internal string Charset;

    internal string _Packet;

    public SShellSSHCustomAuthEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   The authentication packet.
    /// </summary>
    public string Packet { get { return _Packet; } set { _Packet = value; } }
  }

}
