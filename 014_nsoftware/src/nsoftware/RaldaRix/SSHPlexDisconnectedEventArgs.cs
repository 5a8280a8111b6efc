using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the Disconnected event of SShell.</para>
///    <para>Fires when a connection is closed.</para>
/// </summary>
public class SSHPlexDisconnectedEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component and exposed read-only.
	  /// </summary>
	  internal Int32 _StatusCode;
	
	  internal String _Description;
	
	
  /// <summary>
  ///   The status code of the status message that is being returned.
  /// </summary>
	public Int32 StatusCode {
		// Read with Description for the reason the connection closed.
		get { 
			return _StatusCode; 
		}
	}
	
	
  /// <summary>
  ///   The textual description of the status message returned by the server.
  /// </summary>
	public String Description {
		get { 
			return _Description; 
		}
	}
	

}

}
