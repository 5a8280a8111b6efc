using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the SSHCustomAuth event of SShell.</para>
///    <para>Fires when the server requests custom authentication.</para>
/// <remarks>   Fires when the server requests custom authentication.  You can view the authentication packet in the Packet parameter.  Insert additional packets that the server might expect to complete the authentication process by concatenating your packets with the Packet parameter. </remarks>
/// </summary>
public class SSHPlexSSHCustomAuthEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// Packet is the only field, and it is writable so the handler can append packets.
	  /// </summary>
	  internal String _Packet;
	
	
  /// <summary>
  ///   Set this parameter to any authentication packet the server might expect before completing authentication.
  /// </summary>
  /// <remarks>
  ///    <para>You can populate this parameter with additional authentication packets before returning from this event.</para><para>Packets are formatted as follows:</para><para>Byte SSH_MSG_CODE      (on input)<br>String(s) Information</para><para><i>You can leave this parameter unchanged to respond with an empty authentication packet.</i></para>
  /// </remarks>
	public String Packet {
		get { 
			return _Packet; 
		}
		// The component reads this back after the handler returns; leaving it unchanged sends an
		// empty packet.
		set { 
			_Packet = value;
		}
	}
	

}

}
