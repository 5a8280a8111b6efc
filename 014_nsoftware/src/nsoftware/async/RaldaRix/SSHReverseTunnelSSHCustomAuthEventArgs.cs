using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fires when the server requires custom authentication.
  /// </summary>
  public class SSHReverseTunnelSSHCustomAuthEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Read and write: the handler replaces the server's challenge with the reply to send.
    /// </summary>
    internal string _Packet;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHCustomAuthEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The protocol message to be sent in response to the server's challenge..
    /// </summary>
    public string Packet {
      get { return _Packet; }
      set { _Packet = value; }
    }

  }
}
