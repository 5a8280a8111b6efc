using System;
namespace nsoftware.RaldaRix{

using ScpIO;/// <summary>
///    <para>The event data class for the Stdout event of SShell.</para>
///    <para>Fires when text from command execution is retrieved from the server.</para>
/// </summary>
public class SSHPlexStdoutEventArgs : System.EventArgs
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
  ///   The concatenated data of all output packets sent from the server for the current session.
  /// </summary>
	public Byte[] TextB {
		get { 
			return _TextB; 
		}
	}
	
	/// <summary>
	/// Decoded with Charset on each access, and no decoded result is cached.
	/// </summary>
	public String Text {
		get { 
			return ByteTextConverter.BytesToString(TextB, Charset); 
		}
	}
	

}

}
