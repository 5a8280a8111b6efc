namespace nsoftware.@async.RaldaRix {

  using System.ComponentModel;
  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellDisconnected event.
  /// </summary>
  public class SShellDisconnectedEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set for text conversion; this class never reads it.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Backing fields are set before firing; the properties expose them read-only.
    /// </summary>
    internal int _StatusCode;
    internal string _Description;

    public SShellDisconnectedEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   The numeric status code of the operation.
    /// </summary>
    public int StatusCode { get { return _StatusCode; } }

    /// <summary>
    ///   A description of the event.
    /// </summary>
    public string Description { get { return _Description; } }
  }

}
