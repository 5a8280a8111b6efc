/*
 * Event data naming the local file, remote file and remote path for a transfer, with its direction
 * as an int. FilePermissions is the only writable member, so a handler can replace the permission
 * string.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPStartTransferEventArgs : AsyncEventArgs {
    internal string Charset;
    internal int _Direction;
    internal string _LocalFile;
    internal string _RemoteFile;
    internal string _RemotePath;
    internal string _FilePermissions;

    public SCPStartTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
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
    /// <summary>
    /// This setter lets a handler replace the permission string; it is the only writable member of
    /// this event.
    /// </summary>
    public string FilePermissions {
      get {
        return _FilePermissions;
      }
      set {
        _FilePermissions = value;
      }
    }
  }
}
