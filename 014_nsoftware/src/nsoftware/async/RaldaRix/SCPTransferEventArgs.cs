/*
 * Read-only event data for transfer progress: direction, local and remote file names, remote path,
 * bytes transferred, percent done, and a block of raw text bytes. Text is not stored itself; each
 * read decodes TextB with the instance's Charset.
 */
using System.Threading;
using nsoftware.RaldaRix;
using CertificateModel;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPTransferEventArgs : AsyncEventArgs {
    internal string Charset;
    internal int _Direction;
    internal string _LocalFile;
    internal string _RemoteFile;
    internal string _RemotePath;
    internal long _BytesTransferred;
    internal int _PercentDone;
    internal byte[] _TextB;

    public SCPTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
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
    /// The byte count is a long, while PercentDone is an int.
    /// </summary>
    public long BytesTransferred {
      get {
        return _BytesTransferred;
      }
    }
    public int PercentDone {
      get {
        return _PercentDone;
      }
    }
    public byte[] TextB {
      get {
        return _TextB;
      }
    }
    /// <summary>
    /// Each read decodes TextB again using Charset, so it depends on Charset being set when the
    /// event is built.
    /// </summary>
    public string Text {
      get {
        return TextConverter.BytesToString(TextB, Charset);
      }
    }
  }
}
