using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the Error event of SShell.</para>
///    <para>Fired when information is available about errors during data delivery.</para>
/// </summary>
public class SSHPlexErrorEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// Unlike the other classes, the operation id is camel-cased here, as operationId.
	  /// </summary>
	  internal String _operationId;
	
	  internal Int32 _ErrorCode;
	
	  internal String _Description;
	
	  internal String _LocalFile;
	
	  internal String _RemoteFile;
	
	
  /// <summary>
  ///   The Id of the operation that returned the error.
  /// </summary>
	public String operationId {
		// Lower-case name; callers must use operationId, not OperationId.
		get { 
			return _operationId; 
		}
	}
	
	
  /// <summary>
  ///   The error code.
  /// </summary>
	public Int32 ErrorCode {
		// Check this with Description to find why the delivery failed.
		get { 
			return _ErrorCode; 
		}
	}
	
	
  /// <summary>
  ///   A description of the error.
  /// </summary>
	public String Description {
		get { 
			return _Description; 
		}
	}
	
	
  /// <summary>
  ///   The local file involved in the operation.
  /// </summary>
	public String LocalFile {
		get { 
			return _LocalFile; 
		}
	}
	
	
  /// <summary>
  ///   The remote file involved in the operation.
  /// </summary>
	public String RemoteFile {
		get { 
			return _RemoteFile; 
		}
	}
	

}

}
