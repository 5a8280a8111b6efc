using System.ComponentModel;
using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when a ReverseTunnel component has successfully connected to a remote server.
  /// </summary>
  /// <remarks>   
  ///   SSHReverseTunnelConnectedEventArgs is part of the RaldaRix component. This type is used by certain events that notify the end-user of
  ///   a successful connection to a given server.  
  /// </remarks>
  public class SSHReverseTunnelConnectedEventArgs : AsyncEventArgs {
    /// <summary>
    /// Internal fields are filled in by the component before the event is raised; handlers only
    /// read them.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Backing field for StatusCode; the component sets it before raising the event.
    /// </summary>
    internal int _StatusCode;
    internal string _Description;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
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
