/*
 * Event data for an SSH status update, carrying a single read-only message.
 */
using System.Threading;

namespace nsoftware.async.RaldaRix {
  public class SSHTunnelSSHStatusEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _Message;

    public SSHTunnelSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string Message {
      get { return _Message; }
    }
  } // SSHTunnel SSHTunnelSSHStatusEventArgs
}
