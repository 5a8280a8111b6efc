using System.Threading;

namespace nsoftware.async.RaldaRix {
  /// <summary>
  /// Event data for one keyboard-interactive SSH prompt, giving the name, instructions, prompt text
  /// and whether the response should be echoed.
  /// </summary>
  public class SSHTunnelSSHKeyboardInteractiveEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _Name;
    internal string _Instructions;
    internal string _Prompt;
    internal string _Response;
    internal bool _EchoResponse;

    public SSHTunnelSSHKeyboardInteractiveEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string Name {
      get { return _Name; }
    }

    public string Instructions {
      get { return _Instructions; }
    }

    public string Prompt {
      get { return _Prompt; }
    }

    /// <summary>
    /// Response is the only writable member; a handler places its answer to the prompt here.
    /// </summary>
    public string Response {
      get { return _Response; }
      set { _Response = value; }
    }

    public bool EchoResponse {
      get { return _EchoResponse; }
    }
  } // SSHTunnel SSHTunnelSSHKeyboardInteractiveEventArgs
}
