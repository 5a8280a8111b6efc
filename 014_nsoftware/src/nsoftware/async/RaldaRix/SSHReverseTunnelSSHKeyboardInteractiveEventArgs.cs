using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Handles authentication with a remote host that uses keyboard-interactive authentication.
  /// </summary>
  /// <remarks>   
  ///   This event is fired anytime the SSH server being connected requests information from the user.
  /// </remarks>
  public class SSHReverseTunnelSSHKeyboardInteractiveEventArgs : AsyncEventArgs {
    internal string Charset;

    internal string _Name;
    internal string _Instructions;
    internal string _Prompt;
    /// <summary>
    /// The only value a handler can set; the component reads it as the answer to Prompt.
    /// </summary>
    internal string _Response;
    /// <summary>
    /// Read-only; tells the handler whether the answer should be shown while typed.
    /// </summary>
    internal bool _EchoResponse;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelSSHKeyboardInteractiveEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }


    /// <summary>
    /// Displays the name of the prompt being issued by the server.
    /// </summary>
    public string Name {
      get { return _Name; }
    }

    /// <summary>
    /// Displays the instructions for the prompt.
    /// </summary>
    public string Instructions {
      get { return _Instructions; }
    }

    /// <summary>
    /// Displays which prompt the server is issuing.
    /// </summary>
    public string Prompt {
      get { return _Prompt; }
    }

    /// <summary>
    /// The response to the prompt.
    /// </summary>
    /// <remarks>   
    ///   This parameter is the response set by the user to the server's question.
    /// </remarks>
    public string Response {
      get { return _Response; }
      set { _Response = value; }
    }

    /// <summary>
    /// Whether or not to echo the response back to the user.
    /// </summary>
    public bool EchoResponse {
      get { return _EchoResponse; }
    }

  }
}
