namespace nsoftware.@async.RaldaRix {

  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellLog event.
  /// </summary>
  public class SShellLogEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set for text conversion; this class never reads it.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Filled in before the event fires; all three are read-only to handlers.
    /// </summary>
    internal int _LogLevel;
    internal string _Message;
    internal string _LogType;

    public SShellLogEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   A verbosity level for the event.
    /// </summary>
    public int LogLevel { get { return _LogLevel; } }

    /// <summary>
    ///   The log message.
    /// </summary>
    public string Message { get { return _Message; } }

    /// <summary>
    ///   A type identifier for the event.
    /// </summary>
    public string LogType { get { return _LogType; } }
  }

}
