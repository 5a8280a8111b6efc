using System.ComponentModel;
using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when the connection to a remote server is closed.
  /// </summary>
  /// <remarks>   
  ///   SSHReverseTunnelDisconnectedEventArgs is part of the RaldaRix component. This type is used by certain events that notify the end-user of
  ///   a completed disconnection from a given server.  
  /// </remarks>
  public class SSHReverseTunnelDisconnectedEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Filled in by the component; handlers cannot change these values.
    /// </summary>
    internal int _StatusCode;
    internal string _Description;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The status code returned by the server.
    /// </summary>
    public int StatusCode {
      get { return _StatusCode; }
    }

    /// <summary>
    /// More information about the connection.
    /// </summary>
    public string Description {
      get { return _Description; }
    }

  }
}
