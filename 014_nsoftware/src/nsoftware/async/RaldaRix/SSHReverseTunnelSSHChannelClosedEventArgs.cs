using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when a channel is closed.
  /// </summary>
  /// <remarks>   
  ///   When a SSH channel is closed, this event is fired displaying the closed SSH channel's unique ChannelId.
  /// 
  ///   Note that the ChannelId is always a string value.
  /// </remarks>
  public class SSHReverseTunnelSSHChannelClosedEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Identifies the closed channel; set by the component before raising the event.
    /// </summary>
    internal string _ChannelId;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelClosedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The unique ID of the SSH channel being closed.
    /// </summary>
    public string ChannelId {
      get { return _ChannelId; }
    }

  }
}
