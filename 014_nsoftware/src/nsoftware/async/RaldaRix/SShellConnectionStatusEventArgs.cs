namespace nsoftware.@async.RaldaRix {

  using System.ComponentModel;
  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellConnectionStatus event.
  /// </summary>
  public class SShellConnectionStatusEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set for text conversion; nothing in this class reads it.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Backing fields are set before firing and exposed read-only, so handlers cannot change them.
    /// </summary>
    internal string _ConnectionEvent;
    internal int _StatusCode;
    internal string _Description;

    public SShellConnectionStatusEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   The kind of connection event.
    /// </summary>
    public string ConnectionEvent { get { return _ConnectionEvent; } }

    /// <summary>
    ///   The numeric status code.
    /// </summary>
    public int StatusCode { get { return _StatusCode; } }

    /// <summary>
    ///   A description of the event.
    /// </summary>
    public string Description { get { return _Description; } }
  }

}
