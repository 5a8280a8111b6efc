/*
 * Read-only event data carrying a single status message string.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPSSHStatusEventArgs : AsyncEventArgs {
    internal string Charset;
    internal string _Message;

    public SCPSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    public string Message {
      get {
        return _Message;
      }
    }
  }
}
