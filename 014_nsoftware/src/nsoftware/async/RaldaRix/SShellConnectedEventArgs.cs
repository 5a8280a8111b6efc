namespace nsoftware.@async.RaldaRix {

  using System.ComponentModel;
  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellConnected event.
  /// </summary>
  public class SShellConnectedEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set used for text conversion; this class has no text-from-bytes property that
    /// reads it.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Backing fields are filled in before the event fires; callers only read them.
    /// </summary>
    internal int _StatusCode;
    internal string _Description;

    public SShellConnectedEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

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
