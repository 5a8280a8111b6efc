/*
 * Read-only event data with a status code and description, set through internal fields; the
 * cancellation token is handed to the AsyncEventArgs base.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPDisconnectedEventArgs : AsyncEventArgs {
    internal string Charset;
    internal int _StatusCode;
    internal string _Description;

    public SCPDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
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
