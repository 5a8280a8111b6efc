using System.Threading;

using CertificateModel;

namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when data arrives on the SSH channel.
  /// </summary>
  /// <remarks>   
  ///   This event fires when there is input on the identified channel. The unique ChannelId is displayed by this event.
  /// </remarks>
  public class SSHReverseTunnelSSHChannelDataEventArgs : AsyncEventArgs {
    internal string Charset;

    internal string _ChannelId;
    /// <summary>
    /// Raw channel bytes; ChannelData decodes these on each read.
    /// </summary>
    internal byte[] _ChannelDataB;
    internal bool _ChannelDataEOLFound;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHChannelDataEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The unique ID of the SSH channel on which the data arrived.
    /// </summary>
    public string ChannelId {
      get { return _ChannelId; }
    }

    /// <summary>
    /// The data arriving on the SSH channel.
    /// </summary>
    public byte[] ChannelDataB {
      get { return _ChannelDataB; }
    }

    /// <summary>
    /// The data arriving on the SSH channel.
    /// </summary>
    public string ChannelData {
      // Decodes on every access using Charset, so repeated reads allocate a new string each time.
      get { return TextConverter.BytesToString(ChannelDataB, Charset);}
    }

    /// <summary>
    /// Indicates whether a complete line (EOL terminated) was found.
    /// </summary>
    public bool ChannelDataEOLFound {
      get { return _ChannelDataEOLFound; }
    }

  }
}
