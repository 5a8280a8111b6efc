/*
 * Holds read-only SSHStatus event data, pairing a connection id with a status message; both are
 * set only inside the assembly.
 */
using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the SSHStatus event.</summary>
	public class SFTPServerSSHStatusEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal string _Message;

		public string Message { get { return _Message; }
		}

	}
}
