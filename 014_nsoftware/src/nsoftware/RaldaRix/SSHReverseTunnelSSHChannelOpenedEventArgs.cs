using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fired when the specified channel is successfully opened.
	/// </summary>
	public class SSHReverseTunnelSSHChannelOpenedEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion; no field here is byte-based.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Later events for this channel report the same ID.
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
