using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fires when a non-standard packet is received during custom authentication. 
	/// </summary>
	public class SSHReverseTunnelSSHCustomAuthEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Holds the custom packet that was received; handlers overwrite it with their reply.
		/// </summary>
		internal string _Packet;
		/// <summary>
		/// This parameter can be set to respond to custom authentication packets.
		/// </summary>
		public string Packet
		{
		    get { return _Packet; }
		    set { _Packet = value; }
		}

		
	}
}
