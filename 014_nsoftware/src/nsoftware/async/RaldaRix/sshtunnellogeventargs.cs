using System.Threading;

namespace nsoftware.async.RaldaRix {
  /// <summary>
  /// Event data for a tunnel log entry, exposing the log level, message text and log type as
  /// read-only values set through internal fields.
  /// </summary>
  public class SSHTunnelLogEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal int _LogLevel;
    internal string _Message;
    internal string _LogType;

    public SSHTunnelLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public int LogLevel {
      get { return _LogLevel; }
    }

    public string Message {
      get { return _Message; }
    }

    public string LogType {
      get { return _LogType; }
    }
  } // SSHTunnel SSHTunnelLogEventArgs
}
