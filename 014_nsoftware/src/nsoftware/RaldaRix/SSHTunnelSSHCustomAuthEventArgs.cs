/*
 * Passes an authentication packet as a string in Packet, which handlers may read and replace.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelSSHCustomAuthEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _Packet;
		public string Packet {
			get { return _Packet; }
			set { _Packet = value; }
		}
	}
}
