/*
 * Presents one interactive prompt with its name, instructions and echo flag. Response alone is
 * writable, so a handler's answer is stored in _Response for assembly code to read.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHKeyboardInteractiveEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHKeyboardInteractiveEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _Name;

		public string Name { get { return _Name; } }
		internal string _Instructions;

		public string Instructions { get { return _Instructions; } }
		internal string _Prompt;

		public string Prompt { get { return _Prompt; } }
		internal string _Response;

		public string Response { get { return _Response; } set { _Response = value; } }
		internal bool _EchoResponse;

		public bool EchoResponse { get { return _EchoResponse; } }
	}

}
