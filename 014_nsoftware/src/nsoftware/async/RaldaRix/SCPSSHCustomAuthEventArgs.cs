/*
 * Event data carrying a single packet string that a handler can both read and replace.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPSSHCustomAuthEventArgs : AsyncEventArgs {
    internal string Charset;
    internal string _Packet;

    public SCPSSHCustomAuthEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    public string Packet {
      get {
        return _Packet;
      }
      // A handler may overwrite the packet.
      set {
        _Packet = value;
      }
    }
  }
}
