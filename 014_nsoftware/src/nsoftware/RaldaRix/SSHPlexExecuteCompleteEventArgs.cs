using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the ExecuteComplete event of SShell.</para>
///    <para>Fires when the device finishes executing.</para>
/// </summary>
public class SSHPlexExecuteCompleteEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component and exposed read-only.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _ErrorCode;
	
	  internal String _ErrorDescription;
	
	  internal Int32 _ExitStatus;
	
	
  /// <summary>
  ///   The Id of the operation (upload or download) that has finished.
  /// </summary>
	public String OperationId {
		get { 
			return _OperationId; 
		}
	}
	
	
  /// <summary>
  ///   This returns the code about the completion of the operation returned by the server.  
  /// </summary>
  /// <remarks>
  ///    <para>This returns the code about the completion of the operation returned by the server.</para>
  /// </remarks>
	public Int32 ErrorCode {
		// This is the error of the operation, separate from the command's ExitStatus.
		get { 
			return _ErrorCode; 
		}
	}
	
	
  /// <summary>
  ///   A description of the error code.  
  /// </summary>
  /// <remarks>
  ///    <para>A description of the error code.</para>
  /// </remarks>
	public String ErrorDescription {
		get { 
			return _ErrorDescription; 
		}
	}
	
	
  /// <summary>
  ///   The exit status of the last shell command executed.
  /// </summary>
	public Int32 ExitStatus {
		// ExitStatus is the remote command's own exit code, which can be nonzero even when
		// ErrorCode reports no error.
		get { 
			return _ExitStatus; 
		}
	}
	

}

}
