using System;
namespace nsoftware.RaldaRix{

using ScpIO;/// <summary>
///    <para>The event data class for the Stderr event of SShell.</para>
///    <para>Fires when error text is retrieved from the server.</para>
/// </summary>
public class SSHPlexStderrEventArgs : System.EventArgs
{
		internal String Charset;
		
	  internal String _OperationId;
	
	  /// <summary>
	  /// The raw bytes are kept; Text decodes them on demand.
	  /// </summary>
	  internal Byte[] _TextB;
	
	
  /// <summary>
  ///   The Id of the operation (upload or download) that has finished.
  /// </summary>
	public String OperationId {
		get { 
			return _OperationId; 
		}
	}
	
	
  /// <summary>
  ///   The error text returned for a command sent to the server.
  /// </summary>
	public Byte[] TextB {
		get { 
			return _TextB; 
		}
	}
	
	/// <summary>
	/// Decoded with Charset on each access, so repeated reads convert again.
	/// </summary>
	public String Text {
		get { 
			return ByteTextConverter.BytesToString(TextB, Charset); 
		}
	}
	

}

}
