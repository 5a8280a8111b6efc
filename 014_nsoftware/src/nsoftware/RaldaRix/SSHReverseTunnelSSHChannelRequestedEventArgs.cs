using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fires when the remote side requests an action on the channel. 
	/// </summary>
	public class SSHReverseTunnelSSHChannelRequestedEventArgs : System.EventArgs {
		/// <summary>
		/// Code page used by the Packet property to decode PacketB.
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
		/// The SSH request type sent by the remote side.
		/// </summary>
		internal string _RequestType;
		/// <summary>
		/// RequestType indicates the requested action. This is the standard SSH request type.
		/// </summary>
		public string RequestType
		{
		    get { return _RequestType; }
		}

		/// <summary>
		/// Raw request payload; unlike ChannelRequest, this event has no field for a reply.
		/// </summary>
		internal byte[] _PacketB;
		/// <summary>
		/// This parameter will hold the request payload. 
		/// </summary>
		public byte[] PacketB {
		    get { return _PacketB; }
		}
		/// <summary>
		/// This parameter will hold the request payload. 
		/// </summary>
		public string Packet {
		    // Decoded on each read using Charset.
		    get { return ByteTextConverter.GetConvertCodepage(PacketB, Charset); }
		}

		
	}
}
