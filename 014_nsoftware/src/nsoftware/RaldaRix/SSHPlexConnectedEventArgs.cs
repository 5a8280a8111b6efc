using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the Connected event of SShell.</para>
///    <para>Fires when a connection completes (successfully or otherwise).</para>
/// </summary>
public class SSHPlexConnectedEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// Fields are set by the component before raising Connected; handlers can only read them.
	  /// </summary>
	  internal Int32 _StatusCode;
	
	  internal String _Description;
	
	
  /// <summary>
  ///   The status code of the status message that is being returned.
  /// </summary>
	public Int32 StatusCode {
		// Read together with Description; this class holds nothing else about the outcome.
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
