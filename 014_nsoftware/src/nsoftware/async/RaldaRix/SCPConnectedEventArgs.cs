/*
 * Read-only event data holding a status code and description, filled through internal fields by
 * code in the same assembly; the cancellation token goes to the AsyncEventArgs base.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPConnectedEventArgs : AsyncEventArgs {
    internal string Charset;
    internal int _StatusCode;
    internal string _Description;

    public SCPConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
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
