using System.ComponentModel;
using System.Threading;

namespace nsoftware.async.RaldaRix {
  /// <summary>
  /// Event data for a tunnel error, carrying the affected connection id, a numeric error code and
  /// its description; handlers read these through getters while the raising code sets the internal
  /// fields.
  /// </summary>
  public class SSHTunnelErrorEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _ConnectionId;
    internal int _ErrorCode;
    internal string _Description;

    public SSHTunnelErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string ConnectionId {
      get { return _ConnectionId; }
    }

    public int ErrorCode {
      get { return _ErrorCode; }
    }

    public string Description {
      get { return _Description; }
    }
  } // SSHTunnel SSHTunnelErrorEventArgs
}
