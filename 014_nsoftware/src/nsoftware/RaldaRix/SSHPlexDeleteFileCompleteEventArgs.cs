using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the DeleteFileComplete event of SShell.</para>
///    <para>Fired when a DeleteFile transfer is complete.</para>
/// </summary>
public class SSHPlexDeleteFileCompleteEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component and exposed read-only to handlers.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _ErrorCode;
	
	  internal String _ErrorDescription;
	
	  internal String _RemoteFile;
	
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
		// ErrorCode is the field to check to see whether the delete succeeded.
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
  ///   The name and path of the file to be deleted.
  /// </summary>
	public String RemoteFile {
		get { 
			return _RemoteFile; 
		}
	}
	
	
  /// <summary>
  ///   The remote path where the file is deleted.
  /// </summary>
	public String RemotePath {
		get { 
			return _RemotePath; 
		}
	}
	

}

}
