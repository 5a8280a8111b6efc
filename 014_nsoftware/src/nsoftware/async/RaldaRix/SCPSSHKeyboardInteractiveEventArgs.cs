/*
 * Event data for one keyboard-interactive prompt. The name, instructions, prompt and echo flag are
 * read-only, while Response is the one value a handler fills in.
 */
using System.Threading;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix{
#pragma warning disable CS1591

  public class SCPSSHKeyboardInteractiveEventArgs : AsyncEventArgs {
    internal string Charset;
    internal string _Name;
    internal string _Instructions;
    internal string _Prompt;
    internal string _Response;
    internal bool _EchoResponse;

    public SCPSSHKeyboardInteractiveEventArgs(CancellationToken cancellationToken) : base(cancellationToken){}
    public string Name {
      get {
        return _Name;
      }
    }
    public string Instructions {
      get {
        return _Instructions;
      }
    }
    public string Prompt {
      get {
        return _Prompt;
      }
    }
    /// <summary>
    /// Response is the only writable member, so a handler answers the prompt by setting it.
    /// </summary>
    public string Response {
      get {
        return _Response;
      }
      set {
        _Response = value;
      }
    }
    /// <summary>
    /// The echo flag is read-only and is set within the assembly alongside the prompt.
    /// </summary>
    public bool EchoResponse {
      get {
        return _EchoResponse;
      }
    }
  }
}
