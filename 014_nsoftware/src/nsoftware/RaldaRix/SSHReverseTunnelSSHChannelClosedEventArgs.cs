using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fired when a channel is closed. 
	/// </summary>
	public class SSHReverseTunnelSSHChannelClosedEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion; no field here is byte-based.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Matches the ChannelId reported when this channel was opened.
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
