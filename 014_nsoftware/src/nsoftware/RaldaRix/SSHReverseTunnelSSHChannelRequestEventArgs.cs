using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Requests nonstandard actions on the specified channel. 
	/// </summary>
	public class SSHReverseTunnelSSHChannelRequestEventArgs : System.EventArgs {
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

		internal string _RequestType;
		/// <summary>
		/// RequestType indicates the requested action. This is the standard SSH request type.
		/// </summary>
		public string RequestType
		{
		    get { return _RequestType; }
		}

		/// <summary>
		/// The raw request payload.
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
		    // Decoded on each read using Charset; binary payloads should be read from PacketB.
		    get { return ByteTextConverter.GetConvertCodepage(PacketB, Charset); }
		}

		/// <summary>
		/// Handlers set this to report whether they handled the request; it is the only writable
		/// field.
		/// </summary>
		internal bool _Success;
		/// <summary>
		/// Use this parameter to indicate failure or success of the handling of the request. 
		/// </summary>
		public bool Success
		{
		    get { return _Success; }
		    // The component reads this back once the handler returns.
		    set { _Success = value; }
		}

		
	}
}
