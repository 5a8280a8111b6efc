/*
 * Read-only event data pairing a connection event string with a status code and description. The
 * internal fields are filled within the assembly before handlers see them, and handlers cannot
 * change them.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPConnectionStatusEventArgs : AsyncEventArgs {
    internal string Charset;
    internal string _ConnectionEvent;
    internal int _StatusCode;
    internal string _Description;

    public SCPConnectionStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    public string ConnectionEvent {
      get {
        return _ConnectionEvent;
      }
    }
    public int StatusCode {
      get {
        return _StatusCode;
      }
    }
    public string Description {
      get {
        return _Description;
      }
    }
  }
}
