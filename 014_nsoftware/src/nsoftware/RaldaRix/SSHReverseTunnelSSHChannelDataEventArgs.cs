using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fired when data arrives on a channel. 
	/// </summary>
	public class SSHReverseTunnelSSHChannelDataEventArgs : System.EventArgs {
		/// <summary>
		/// Code page used by the ChannelData property to decode ChannelDataB.
		/// </summary>
		internal string Charset;

		internal string _ChannelId;
		/// <summary>
		/// The ID of the channel being used.
		/// </summary>
		public string ChannelId
		{
		    get { return _ChannelId; }
		}

		/// <summary>
		/// Raw bytes exactly as they were received.
		/// </summary>
		internal byte[] _ChannelDataB;
		/// <summary>
		/// The data that arrived on the channel.
		/// </summary>
		public byte[] ChannelDataB {
		    get { return _ChannelDataB; }
		}
		/// <summary>
		/// The data that arrived on the channel.
		/// </summary>
		public string ChannelData {
		    // Decoded again on every read using Charset; use ChannelDataB for binary data.
		    get { return ByteTextConverter.GetConvertCodepage(ChannelDataB, Charset); }
		}

		/// <summary>
		/// True when the data ends with a line-end character.
		/// </summary>
		internal bool _ChannelDataEOLFound;
		/// <summary>
		/// This parameter is set to True if the value of ChannelData ends with a line-end character.
		/// </summary>
		public bool ChannelDataEOLFound
		{
		    get { return _ChannelDataEOLFound; }
		}

		
	}
}
