/*
 * Carries a single status message string, read-only to handlers.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelSSHStatusEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _Message;
		public string Message {
			get { return _Message; }
		}
	}
}
