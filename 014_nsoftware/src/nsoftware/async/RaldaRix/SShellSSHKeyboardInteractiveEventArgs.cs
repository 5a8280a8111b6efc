namespace nsoftware.@async.RaldaRix {

  using System.Threading;

  /// <summary>
  ///   The event data fired in the SShellSSHKeyboardInteractive event.
  /// </summary>
  public class SShellSSHKeyboardInteractiveEventArgs : AsyncEventArgs {
    /// <summary>
    /// Character set for text conversion; this class never reads it.
    /// </summary>
    internal string Charset;

    /// <summary>
    /// Only the response is writable; the challenge fields are set before firing.
    /// </summary>
    internal string _Name;
    internal string _Instructions;
    internal string _Prompt;
    internal string _Response;
    internal bool _EchoResponse;

    public SShellSSHKeyboardInteractiveEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) { }

    /// <summary>
    ///   The name of the challenge.
    /// </summary>
    public string Name { get { return _Name; } }

    /// <summary>
    ///   Comments or instructions that should be shown to the user while answering the challenge.
    /// </summary>
    public string Instructions { get { return _Instructions; } }

    /// <summary>
    ///   The challenge.
    /// </summary>
    public string Prompt { get { return _Prompt; } }

    /// <summary>
    ///   Temporarily stores the user's response.
    /// </summary>
    public string Response { get { return _Response; } set { _Response = value; } }

    /// <summary>
    ///   Whether the user's response should be echoed.
    /// </summary>
    public bool EchoResponse { get { return _EchoResponse; } }
  }

}
