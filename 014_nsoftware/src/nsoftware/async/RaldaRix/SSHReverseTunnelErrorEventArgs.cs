using System.ComponentModel;
using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Information about errors during data delivery.
  /// </summary>
  /// <remarks>   
  ///   SSHReverseTunnelErrorEventArgs is part of the RaldaRix component. This type is used by certain events that notify the end-user of
  ///   errors that may or may not be fatal.
  /// </remarks>
  public class SSHReverseTunnelErrorEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Error details are set by the component and are read-only to handlers.
    /// </summary>
    internal int _ErrorCode;
    internal string _Description;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The error code as received from the system or from a third party server.
    /// </summary>
    public int ErrorCode {
      get { return _ErrorCode; }
    }

    /// <summary>
    /// The error message as received from the system or from a third party server.
    /// </summary>
    public string Description {
      get { return _Description; }
    }

  }
}
