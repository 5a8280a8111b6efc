using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when the remote host has finished sending the data; an End Of File packet is received.
  /// </summary>
  /// <remarks>   
  ///   This event will fire when an End Of File packet is received on the component's connection to a remote server.
  /// </remarks>
  public class SSHReverseTunnelSSHChannelEOFEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Identifies the channel that received EOF; read-only to handlers.
    /// </summary>
    internal string _ChannelId;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelEOFEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The unique ID of the SSH channel receiving the EOF packet.
    /// </summary>
    public string ChannelId {
      get { return _ChannelId; }
    }

  }
}
