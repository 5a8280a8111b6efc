using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the Log event of SShell.</para>
///    <para>This event fires once for each log message.</para>
/// <remarks>   The Log event fires once for each log message, and exposes the contents of the message along with an indication of its type and severity. </remarks>
/// </summary>
public class SSHPlexLogEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component and exposed read-only.
	  /// </summary>
	  internal Int32 _LogLevel;
	
	  internal String _Message;
	
	  internal String _LogType;
	
	
  /// <summary>
  ///   An indication of the importance of the message.
  /// </summary>
	public Int32 LogLevel {
		// An integer level; larger or smaller meaning is not defined in this class.
		get { 
			return _LogLevel; 
		}
	}
	
	
  /// <summary>
  ///   The contents of the log message.
  /// </summary>
	public String Message {
		get { 
			return _Message; 
		}
	}
	
	
  /// <summary>
  ///   The type of message being logged.
  /// </summary>
	public String LogType {
		// LogType is free text that a handler can use to filter messages.
		get { 
			return _LogType; 
		}
	}
	

}

}
