using System.ComponentModel;
using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired when a connection is established with a remote host.
  /// </summary>
  /// <remarks>   
  ///   SSHReverseTunnelConnectionStatusEventArgs is part of the RaldaRix component. This type is used by certain events that notify the end-user of
  ///   events with a given connection.  
  /// </remarks>
  public class SSHReverseTunnelConnectionStatusEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Set by the component before raising; no public setter exists.
    /// </summary>
    internal string _ConnectionEvent;
    /// <summary>
    /// Status code and description are read-only to handlers.
    /// </summary>
    internal int _StatusCode;
    internal string _Description;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelConnectionStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The event being reported.
    /// </summary>
    public string ConnectionEvent {
      // May be null if the component did not set it.
      get { return _ConnectionEvent; }
    }

    /// <summary>
    /// The status code sent by the server.
    /// </summary>
    public int StatusCode {
      get { return _StatusCode; }
    }

    /// <summary>
    /// Text description of the event.
    /// </summary>
    public string Description {
      get { return _Description; }
    }

  }
}
