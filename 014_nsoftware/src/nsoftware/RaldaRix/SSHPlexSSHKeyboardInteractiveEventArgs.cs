using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the SSHKeyboardInteractive event of SShell.</para>
///    <para>Fired when the SSH server asks for generic authentication information.</para>
/// <remarks>   Fires when the SSH server requests generic authentication information. In order to proceed assign appropriate value to the <i>response</i> parameter of this event. </remarks>
/// </summary>
public class SSHPlexSSHKeyboardInteractiveEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// Only Response is writable; the others describe the prompt.
	  /// </summary>
	  internal String _Name;
	
	  internal String _Instructions;
	
	  internal String _Prompt;
	
	  /// <summary>
	  /// The component sends this value as the answer to Prompt, so it must be set for
	  /// authentication to proceed.
	  /// </summary>
	  internal String _Response;
	
	  internal Boolean _EchoResponse;
	
	
  /// <summary>
  ///   Name for the interactive authentication request.
  /// </summary>
  /// <remarks>
  ///    <para>Name for the interactive authentication request.</para>
  /// </remarks>
	public String Name {
		get { 
			return _Name; 
		}
	}
	
	
  /// <summary>
  ///   Instructions for the interactive authentication request.
  /// </summary>
  /// <remarks>
  ///    <para>Instructions for the interactive authentication request.</para>
  /// </remarks>
	public String Instructions {
		get { 
			return _Instructions; 
		}
	}
	
	
  /// <summary>
  ///   Prompt for the interactive authentication request.
  /// </summary>
  /// <remarks>
  ///    <para>Prompt for the interactive authentication request.</para>
  /// </remarks>
	public String Prompt {
		get { 
			return _Prompt; 
		}
	}
	
	
  /// <summary>
  ///   The response to send for the interactive authentication request.
  /// </summary>
	public String Response {
		get { 
			return _Response; 
		}
		// The handler assigns the answer here before returning.
		set { 
			_Response = value;
		}
	}
	
	
  /// <summary>
  ///   A boolean value indicating whether or not 'Response' should be echoed.
  /// </summary>
  /// <remarks>
  ///    <para>A boolean value indicating whether or not 'Response' should be echoed.</para>
  /// </remarks>
	public Boolean EchoResponse {
		// EchoResponse is read-only and only tells the client whether to show the typed response.
		get { 
			return _EchoResponse; 
		}
	}
	

}

}
