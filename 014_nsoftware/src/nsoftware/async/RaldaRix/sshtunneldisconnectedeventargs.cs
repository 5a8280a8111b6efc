/*
 * Event data for a closed tunnel connection, giving the connection id, a status code and a
 * description, all read-only to handlers.
 */
using System.ComponentModel;
using System.Threading;

namespace nsoftware.async.RaldaRix {
  public class SSHTunnelDisconnectedEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _ConnectionId;
    internal int _StatusCode;
    internal string _Description;

    public SSHTunnelDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string ConnectionId {
      get { return _ConnectionId; }
    }

    public int StatusCode {
      get { return _StatusCode; }
    }

    public string Description {
      get { return _Description; }
    }
  } // SSHTunnel SSHTunnelDisconnectedEventArgs
}
