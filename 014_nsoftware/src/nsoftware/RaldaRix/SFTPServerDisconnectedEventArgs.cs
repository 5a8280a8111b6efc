/*
 * Holds read-only Disconnected event data; its internal fields are filled within the assembly, and
 * handlers see them only through getters.
 */
using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the Disconnected event.</summary>
	public class SFTPServerDisconnectedEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal int _StatusCode;

		public int StatusCode { get { return _StatusCode; }
		}

		internal string _Description;

		public string Description { get { return _Description; }
		}

	}
}
