using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the SSHStatus event of SShell.</para>
///    <para>Shows the progress of the secure connection.</para>
/// <remarks>   Indicates the progress of the secure connection. The parameter Message shows the message sent by the server. </remarks>
/// </summary>
public class SSHPlexSSHStatusEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// Message is the only field, and it is filled by the component.
	  /// </summary>
	  internal String _Message;
	
	
  /// <summary>
  ///   The progress message sent by the server.
  /// </summary>
	public String Message {
		get { 
			return _Message; 
		}
	}
	

}

}
