namespace nsoftware.@async.RaldaRix {

  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellSSHStatus event.
  /// </summary>
  public class SShellSSHStatusEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set for text conversion; this class never reads it.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Set before firing; exposed read-only.
    /// </summary>
    internal string _Message;

    public SShellSSHStatusEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   A status message.
    /// </summary>
    public string Message { get { return _Message; } }
  }

}
