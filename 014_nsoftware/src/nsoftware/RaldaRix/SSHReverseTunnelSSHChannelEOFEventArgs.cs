using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fires when receiving EOF (end of file) on the specified channel.
	/// </summary>
	public class SSHReverseTunnelSSHChannelEOFEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion; no field here is byte-based.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Identifies the channel that received EOF.
		/// </summary>
		internal string _ChannelId;
		/// <summary>
		/// The ID of the channel being used.
		/// </summary>
		public string ChannelId
		{
		    get { return _ChannelId; }
		}

		
	}
}
