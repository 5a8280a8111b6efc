using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fired when the component is ready to send data on the specified channel.
	/// </summary>
	public class SSHReverseTunnelSSHChannelReadyToSendEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion; no field here is byte-based.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// The channel that is now ready to accept more data.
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
