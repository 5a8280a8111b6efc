/*
 * Carries read-only details of a tunnel connection that has been established: its connection id, a
 * numeric status code and a text description, all filled in through the internal underscored
 * fields.
 */
using System;
using System.ComponentModel;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelConnectedEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _ConnectionId;
		public string ConnectionId {
			get { return _ConnectionId; }
		}

		internal int _StatusCode;
		public int StatusCode {
			get { return _StatusCode; }
		}

		internal string _Description;
		public string Description {
			get { return _Description; }
		}
	}
}
