using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fires if the channel is ready to send more data.
  /// </summary>
  public class SSHReverseTunnelSSHChannelReadyToSendEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Identifies the channel that can take more data.
    /// </summary>
    internal string _ChannelId;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelReadyToSendEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The channel that is ready to send data.
    /// </summary>
    public string ChannelId {
      get { return _ChannelId; }
    }

  }
}
