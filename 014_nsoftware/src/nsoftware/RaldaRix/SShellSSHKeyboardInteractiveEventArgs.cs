/*
 * Carries one keyboard-interactive prompt with its name, instructions and echo flag, all
 * read-only. Response is the only writable property, so a handler answers the prompt by setting
 * it.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellSSHKeyboardInteractiveEventArgs : EventArgs { 
    internal string Charset;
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
