namespace nsoftware.@async.RaldaRix {

  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellStderr event.
  /// </summary>
  public class SShellStderrEventArgs : AsyncEventArgs {
    /// <summary>
    /// Charset decides how the stderr bytes are turned into text.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Raw bytes are stored; Text is derived from them on demand.
    /// </summary>
    internal byte[] _TextB;

    public SShellStderrEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   Textual output sent by the remote server on the stderr data stream.
    /// </summary>
    public byte[] TextB { get { return _TextB; } }

    /// <summary>
    ///   Textual output sent by the remote server on the stderr data stream.
    /// </summary>
    public string Text { get { return CertificateModel.TextConverter.BytesToString(TextB, Charset); } }
  }

}
