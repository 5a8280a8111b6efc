/*
 * Describes an incoming tunnel connection request by address and port; Accept is the only writable
 * member, so the handler's choice flows back to whoever raised the event.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelConnectionRequestEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _Address;
		public string Address {
			get { return _Address; }
		}

		internal int _Port;
		public int Port {
			get { return _Port; }
		}

		internal bool _Accept;
		public bool Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}
	}
}
