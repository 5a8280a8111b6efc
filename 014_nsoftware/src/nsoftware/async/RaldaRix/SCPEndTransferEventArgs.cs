/*
 * Read-only event data naming the local file, remote file and remote path of a transfer, plus its
 * direction. Every value is set through internal fields, so handlers can only read them.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPEndTransferEventArgs : AsyncEventArgs {
    internal string Charset;
    internal int _Direction;
    internal string _LocalFile;
    internal string _RemoteFile;
    internal string _RemotePath;

    public SCPEndTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    /// <summary>
    /// Direction is a raw int, and this class defines no meaning for its values.
    /// </summary>
    public int Direction {
      get {
        return _Direction;
      }
    }
    public string LocalFile {
      get {
        return _LocalFile;
      }
    }
    public string RemoteFile {
      get {
        return _RemoteFile;
      }
    }
    public string RemotePath {
      get {
        return _RemotePath;
      }
    }
  }
}
