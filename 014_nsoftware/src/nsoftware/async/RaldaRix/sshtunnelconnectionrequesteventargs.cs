/*
 * Event data for an incoming tunnel connection request, exposing the requesting address and port
 * as read-only values.
 */
using System.Threading;

namespace nsoftware.async.RaldaRix {
  public class SSHTunnelConnectionRequestEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _Address;
    internal int _Port;
    internal bool _Accept;

    public SSHTunnelConnectionRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string Address {
      get { return _Address; }
    }

    public int Port {
      get { return _Port; }
    }

    /// <summary>
    /// Accept is the one member a handler can write, so its choice is left on the object.
    /// </summary>
    public bool Accept {
      get { return _Accept; }
      set { _Accept = value; }
    }
  } // SSHTunnel SSHTunnelConnectionRequestEventArgs
}
