/*
 * Holds read-only Error event data: which connection failed, an error code and its description, in
 * internal fields that handlers cannot change.
 */
using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the Error event.</summary>
	public class SFTPServerErrorEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal int _ErrorCode;

		public int ErrorCode { get { return _ErrorCode; }
		}

		internal string _Description;

		public string Description { get { return _Description; }
		}

	}
}
