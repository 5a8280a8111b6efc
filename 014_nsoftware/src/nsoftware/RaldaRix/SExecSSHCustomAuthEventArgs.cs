using System;
using System.Runtime.InteropServices;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecSSHCustomAuth event.</summary>
	public class SExecSSHCustomAuthEventArgs : EventArgs {
		/// <summary>
		/// Charset travels with the packet data for text decoding.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// This is the only settable member here. The handler replaces the incoming packet with the
		/// response to send.
		/// </summary>
		internal string _Packet;
		/// <summary>
		///  Lets the user specify the response packet to send to the SSH server.
		/// </summary>
		/// <remarks>
		///  This parameter allows the user to specify the response packet to send to the SSH server.
		/// 
		///  Several SSH servers may request a custom authentication procedure using public or private key-based authentication, or GSS-API authentication. 
		/// 
		///  To support this behavior, when the name of the authentication method is customtype, an SExecSSHCustomAuth event is fired with the incoming packet data.
		/// 
		///  In the event handler the packet data may be process to compute the correct authentication procedure (including key-based authentication). The response packet can be returned by setting this response parameter.
		/// </remarks>
		public string Packet {
			// On entry this holds the incoming packet. After the handler returns it holds the
			// reply.
			get {return _Packet;}
			set {_Packet = value;}
		}
	}

}
