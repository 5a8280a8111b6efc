using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   This event is used to obtain messages sent by the SSH server.
  /// </summary>
  /// <remarks>   
  ///   Messages to notify the client of various session activity may be sent by the SSH server to the client.
  /// </remarks>
  public class SSHReverseTunnelSSHStatusEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Plain text from the server; read-only to handlers.
    /// </summary>
    internal string _Message;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The status message that was sent by the server. This is received as a plain text string.
    /// </summary>
    public string Message {
      get { return _Message; }
    }

  }
}
