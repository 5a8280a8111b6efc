/*
 * Read-only event data carrying a log message with its numeric level and a log type string. All
 * three are set through internal fields before handlers read them.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPLogEventArgs : AsyncEventArgs {
    internal string Charset;
    internal int _LogLevel;
    internal string _Message;
    internal string _LogType;

    public SCPLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    public int LogLevel {
      get {
        return _LogLevel;
      }
    }
    public string Message {
      get {
        return _Message;
      }
    }
    public string LogType {
      get {
        return _LogType;
      }
    }
  }
}
