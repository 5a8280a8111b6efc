using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when a channel is opened.
  /// </summary>
  /// <remarks>   
  ///   When a SSH channel is opened, this event is fired displaying the opened SSH channel's unique ChannelId.
  /// 
  ///   Note that ChannelId is always a string value.
  /// </remarks>
  public class SSHReverseTunnelSSHChannelOpenedEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Identifies the opened channel; read-only to handlers.
    /// </summary>
    internal string _ChannelId;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelOpenedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The unique ID of the SSH channel being opened.
    /// </summary>
    public string ChannelId {
      get { return _ChannelId; }
    }

  }
}
