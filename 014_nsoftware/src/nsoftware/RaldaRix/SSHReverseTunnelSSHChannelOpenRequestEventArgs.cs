using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fires when requesting to open a channel.
	/// </summary>
	public class SSHReverseTunnelSSHChannelOpenRequestEventArgs : System.EventArgs {
		internal string Charset;

		/// <summary>
		/// The ID that the new channel will have if the request is accepted.
		/// </summary>
		internal string _ChannelId;
		/// <summary>
		/// The ID of the channel being used.
		/// </summary>
		public string ChannelId
		{
		    get { return _ChannelId; }
		}

		/// <summary>
		/// Name of the service that was requested.
		/// </summary>
		internal string _Service;
		/// <summary>
		/// This parameter will contain the name of the service that has been requested.
		/// </summary>
		public string Service
		{
		    get { return _Service; }
		}

		/// <summary>
		/// The connected pair gives the remote-side target address and port.
		/// </summary>
		internal string _ConnectedAddress;
		/// <summary>
		/// This parameter is the IP address to connect to on the remote side.
		/// </summary>
		public string ConnectedAddress
		{
		    get { return _ConnectedAddress; }
		}

		internal int _ConnectedPort;
		/// <summary>
		/// This parameter is the port number to connect to on the remote side.
		/// </summary>
		public int ConnectedPort
		{
		    get { return _ConnectedPort; }
		}

		/// <summary>
		/// The origin pair identifies the peer that started the request.
		/// </summary>
		internal string _OriginAddress;
		/// <summary>
		/// This parameter represents the originator IP address.
		/// </summary>
		public string OriginAddress
		{
		    get { return _OriginAddress; }
		}

		internal int _OriginPort;
		/// <summary>
		/// This parameter represents the originator port number.
		/// </summary>
		public int OriginPort
		{
		    get { return _OriginPort; }
		}

		/// <summary>
		/// Handlers set this to true to accept the request or false to reject it.
		/// </summary>
		internal bool _Accept;
		/// <summary>
		/// Use this parameter to indicate whether to accept or reject the open request. Set to true to accept the request. Set to false to reject the request.
		/// </summary>
		public bool Accept
		{
		    get { return _Accept; }
		    // The component reads this back once the handler returns.
		    set { _Accept = value; }
		}

		
	}
}
