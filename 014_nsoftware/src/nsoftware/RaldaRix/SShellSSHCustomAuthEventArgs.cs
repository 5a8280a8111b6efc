/*
 * Carries a packet that handlers can read and replace during custom authentication.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellSSHCustomAuthEventArgs : EventArgs { 
    internal string Charset;
		internal string _Packet;
		public string Packet { get { return _Packet; } set { _Packet = value; } }

	}

	
}
