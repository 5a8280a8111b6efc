/*
 * Read-only event data reporting an error code and description together with the local file,
 * remote file and remote path involved. Handlers can only read these values, which are set through
 * internal fields by code in the same assembly.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPErrorEventArgs : AsyncEventArgs {
    internal string Charset;
    internal int _ErrorCode;
    internal string _Description;
    internal string _LocalFile;
    internal string _RemoteFile;
    internal string _RemotePath;

    public SCPErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    /// <summary>
    /// The error code is passed through unchanged as an int, with no mapping to an exception or
    /// enum here.
    /// </summary>
    public int ErrorCode {
      get {
        return _ErrorCode;
      }
    }
    public string Description {
      get {
        return _Description;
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
