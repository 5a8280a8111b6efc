/*
 * Carries one read-only SSH status message to handlers.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellSSHStatusEventArgs : EventArgs { 
    internal string Charset;
		internal string _Message;
		public string Message { get { return _Message; } }

	}

	
}
