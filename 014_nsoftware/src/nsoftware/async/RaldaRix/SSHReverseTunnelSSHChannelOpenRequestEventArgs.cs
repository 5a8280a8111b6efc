using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when the server requests a new inbound channel.
  /// </summary>
  /// <remarks>   
  ///   Within an active port-forwarding session, the server may request that a new inbound channel is opened from the client to itself.
  /// </remarks>
  public class SSHReverseTunnelSSHChannelOpenRequestEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Request details are read-only; only _Accept can be changed by a handler.
    /// </summary>
    internal string _ChannelId;
    internal string _Service;
    internal string _ConnectedAddress;
    internal int _ConnectedPort;
    internal string _OriginAddress;
    internal int _OriginPort;
    /// <summary>
    /// The component reads this after the handler returns to decide whether to open the channel.
    /// </summary>
    internal bool _Accept;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelOpenRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The unique ID of the SSH channel being opened.
    /// </summary>
    public string ChannelId {
      get { return _ChannelId; }
    }

    /// <summary>
    /// The service the client is attempting to open a channel on.
    /// </summary>
    public string Service {
      get { return _Service; }
    }

    /// <summary>
    /// This is the remote host address that the server has requested be forwarded.
    /// </summary>
    public string ConnectedAddress {
      get { return _ConnectedAddress; }
    }

    /// <summary>
    /// This is the remote port that the server has requested be forwarded.
    /// </summary>
    public int ConnectedPort {
      get { return _ConnectedPort; }
    }

    /// <summary>
    /// This is the address of the endpoint that connected to the server.
    /// </summary>
    public string OriginAddress {
      get { return _OriginAddress; }
    }

    /// <summary>
    /// This is the port of the endpoint that connected to the server.
    /// </summary>
    public int OriginPort {
      get { return _OriginPort; }
    }

    /// <summary>
    /// Whether to accept the request.
    /// </summary>
    public bool Accept {
      get { return _Accept; }
      // Setting this is the handler's answer to the server's channel open request.
      set { _Accept = value; }
    }

  }
}
