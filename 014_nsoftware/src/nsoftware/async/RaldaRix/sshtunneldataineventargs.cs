/*
 * Event data for bytes received on a tunnel connection, holding the raw bytes, the connection id
 * and an end-of-line flag.
 */
using System.Text;
using System.Threading;

namespace nsoftware.async.RaldaRix {
  using CertificateModel;

  public class SSHTunnelDataInEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _ConnectionId;
    internal byte[] _TextB;
    internal bool _EOL;

    public SSHTunnelDataInEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string ConnectionId {
      get { return _ConnectionId; }
    }

    public byte[] TextB {
      get { return _TextB; }
    }

    /// <summary>
    /// Text decodes TextB with the Charset field on every read, so it is recomputed on each access
    /// and not cached.
    /// </summary>
    public string Text {
      get { return TextConverter.GetString(TextB, Charset); }
    }

    public bool EOL {
      get { return _EOL; }
    }
  } // SSHTunnel SSHTunnelDataInEventArgs
}
