using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired once for each log message.
  /// </summary>
  public class SSHReverseTunnelLogEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// All three log values are set by the component; handlers only read them.
    /// </summary>
    internal int _LogLevel;
    internal string _Message;
    internal string _LogType;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// The level of log message.
    /// </summary>
    public int LogLevel {
      get { return _LogLevel; }
    }

    /// <summary>
    /// The Message that was logged.
    /// </summary>
    public string Message {
      get { return _Message; }
    }

    /// <summary>
    /// The type of the log message.
    /// </summary>
    public string LogType {
      get { return _LogType; }
    }

  }
}
