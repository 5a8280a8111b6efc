using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Shows progress of the negotiation/handshake process.
	/// </summary>
	public class SSHReverseTunnelSSHStatusEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion; no field here is byte-based.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Reports the progress of the negotiation or handshake; read-only.
		/// </summary>
		internal string _Message;
		/// <summary>
		/// This parameter shows the progress of the negotiation/handshake process.
		/// </summary>
		public string Message
		{
		    get { return _Message; }
		}

		
	}
}
