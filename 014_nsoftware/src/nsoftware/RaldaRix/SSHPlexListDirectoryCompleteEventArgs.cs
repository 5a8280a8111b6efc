using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the ListDirectoryComplete event of SShell.</para>
///    <para>Fires when the component is finished retrieving a listing of files from the server.</para>
/// <remarks>   Fires when the directory list operation is complete. </remarks>
/// </summary>
public class SSHPlexListDirectoryCompleteEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component once the listing ends.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _ErrorCode;
	
	  internal String _ErrorDescription;
	
	  internal String _RemotePath;
	
	
  /// <summary>
  ///   The Id of the operation (upload or download) that has finished.
  /// </summary>
	public String OperationId {
		get { 
			return _OperationId; 
		}
	}
	
	
  /// <summary>
  ///   The error code returned by the BeginUpload/BeginDownload/BeginAppend method.
  /// </summary>
	public Int32 ErrorCode {
		// ErrorCode is the field to check to see whether the listing succeeded.
		get { 
			return _ErrorCode; 
		}
	}
	
	
  /// <summary>
  ///   The information about the error that occurred.
  /// </summary>
	public String ErrorDescription {
		get { 
			return _ErrorDescription; 
		}
	}
	
	
  /// <summary>
  ///   The remote path from where to retrieve directory entries.
  /// </summary>
	public String RemotePath {
		get { 
			return _RemotePath; 
		}
	}
	

}

}
