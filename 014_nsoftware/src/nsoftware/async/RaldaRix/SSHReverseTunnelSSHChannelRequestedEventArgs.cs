using System.Threading;

using CertificateModel;

namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when a request has been received on a channel.
  /// </summary>
  public class SSHReverseTunnelSSHChannelRequestedEventArgs : AsyncEventArgs {
    internal string Charset;

    internal string _ChannelId;
    internal string _RequestType;
    /// <summary>
    /// Raw request payload; there is no reply flag, so this event only reports the request.
    /// </summary>
    internal byte[] _PacketB;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelRequestedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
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

  }
}
