using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the ConnectionStatus event of SShell.</para>
///    <para>Reports the connection status.</para>
/// <remarks>   Indicates connection events and status codes. </remarks>
/// </summary>
public class SSHPlexConnectionStatusEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component and exposed read-only.
	  /// </summary>
	  internal String _ConnectionEvent;
	
	  internal Int32 _StatusCode;
	
	  internal String _Description;
	
	
  /// <summary>
  ///   Indicates the property that was just changed or error that has occurred.
  /// </summary>
  /// <remarks>
  ///    <para>Indicates the property that was just changed or error that has occurred.</para><para>This property will be set to indicate what is being reported by the component.</para><para>One of the following:<table><tr><td>Property</td><td>Description</td></tr><tr><td>"Resolving"</td><td>Just before attempting to resolve RemoteHost.</td></tr><tr><td>"Resolved"</td><td>On connection to RemoteHost.</td></tr><tr><td>"Connecting"</td><td>Just before attempting to connect to RemoteHost.</td></tr><tr><td>"ConnectionStatus"</td><td>On subsequent connections when processing an error.</td></tr><tr><td>"SSHStatus"</td><td>After sending started/continuing to download a progress message from the server.</td></tr><tr><td>"Disconnected"</td><td>If the connection has been closed.</td></tr><tr><td>"Transfer"</td><td>After data is transferred.</td></tr></table></para>
  /// </remarks>
	public String ConnectionEvent {
		// Compare against the listed names exactly, since the value is a plain string.
		get { 
			return _ConnectionEvent; 
		}
	}
	
	
  /// <summary>
  ///   A status code indicating what the 'ConnectionEvent' signifies.
  /// </summary>
	public Int32 StatusCode {
		get { 
			return _StatusCode; 
		}
	}
	
	
  /// <summary>
  ///   On ConnectionEvent "SSHStatus" this property will be set to the progress message sent by the server.
  /// </summary>
	public String Description {
		// Per the summary, this holds the server's progress message only for the "SSHStatus"
		// event.
		get { 
			return _Description; 
		}
	}
	

}

}
