/*
 * Reports an error on a tunnel connection by connection id, numeric error code and description,
 * all read-only to handlers and filled in through the internal fields.
 */
using System;
using System.ComponentModel;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelErrorEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _ConnectionId;
		public string ConnectionId {
			get { return _ConnectionId; }
		}

		internal int _ErrorCode;
		public int ErrorCode {
			get { return _ErrorCode; }
		}

		internal string _Description;
		public string Description {
			get { return _Description; }
		}
	}
}
