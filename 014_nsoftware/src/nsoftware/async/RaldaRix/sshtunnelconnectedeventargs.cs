/*
 * Event data for an established tunnel connection, carrying the connection id, status code and
 * description; the internal fields are filled by the raising code and handlers only read them.
 */
using System.ComponentModel;
using System.Threading;

namespace nsoftware.async.RaldaRix {
  public class SSHTunnelConnectedEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _ConnectionId;
    internal int _StatusCode;
    internal string _Description;

    public SSHTunnelConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string ConnectionId {
      get { return _ConnectionId; }
    }

    public int StatusCode {
      get { return _StatusCode; }
    }

    public string Description {
      get { return _Description; }
    }
  } // SSHTunnel SSHTunnelConnectedEventArgs
}
