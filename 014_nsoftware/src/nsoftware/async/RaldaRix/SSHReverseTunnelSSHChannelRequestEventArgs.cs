using System.Threading;

using CertificateModel;

namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when a request has been received on a channel.
  /// </summary>
  /// <remarks>   
  ///   When a server sends a request on a specific channel, this event will be triggered so the client may respond with success or rejection.
  /// </remarks>
  public class SSHReverseTunnelSSHChannelRequestEventArgs : AsyncEventArgs {
    internal string Charset;

    internal string _ChannelId;
    internal string _RequestType;
    /// <summary>
    /// Raw request payload; Packet decodes it with Charset.
    /// </summary>
    internal byte[] _PacketB;
    /// <summary>
    /// The component reads this after the handler returns to reply with success or rejection.
    /// </summary>
    internal bool _Success;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The channel on which the request was sent.
    /// </summary>
    public string ChannelId {
      get { return _ChannelId; }
    }

    /// <summary>
    /// The type of request being sent.
    /// </summary>
    public string RequestType {
      get { return _RequestType; }
    }

    /// <summary>
    /// Miscellaneous Use
    /// </summary>
    /// <remarks>   
    ///   Additional data that is simultaneously transferred over with the request.
    /// </remarks>
    public byte[] PacketB {
      get { return _PacketB; }
    }

    /// <summary>
    /// Miscellaneous Use
    /// </summary>
    /// <remarks>   
    ///   Additional data that is simultaneously transferred over with the request.
    /// </remarks>
    public string Packet {
      // Decodes on every access using Charset.
      get { return TextConverter.BytesToString(PacketB, Charset);}
    }

    /// <summary>
    /// Whether or not the request was successful.
    /// </summary>
    public bool Success {
      get { return _Success; }
      set { _Success = value; }
    }

  }
}
