/*
 * Presents one keyboard-interactive prompt together with its name and instructions. The handler
 * writes its answer into Response, the only settable member, and EchoResponse tells whether that
 * answer is flagged for echoing.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelSSHKeyboardInteractiveEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _Name;
		public string Name {
			get { return _Name; }
		}

		internal string _Instructions;
		public string Instructions {
			get { return _Instructions; }
		}

		internal string _Prompt;
		public string Prompt {
			get { return _Prompt; }
		}

		internal string _Response;
		public string Response {
			get { return _Response; }
			set { _Response = value; }
		}

		internal bool _EchoResponse;
		public bool EchoResponse {
			get { return _EchoResponse; }
		}
	}
}
