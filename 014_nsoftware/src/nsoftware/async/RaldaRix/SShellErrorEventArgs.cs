namespace nsoftware.@async.RaldaRix {

  using System.ComponentModel;
  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellError event.
  /// </summary>
  public class SShellErrorEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set for text conversion; this class never reads it.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Set before firing; handlers see them read-only.
    /// </summary>
    internal int _ErrorCode;
    internal string _Description;

    public SShellErrorEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   The error code.
    /// </summary>
    public int ErrorCode { get { return _ErrorCode; } }

    /// <summary>
    ///   A description of the event.
    /// </summary>
    public string Description { get { return _Description; } }
  }

}
