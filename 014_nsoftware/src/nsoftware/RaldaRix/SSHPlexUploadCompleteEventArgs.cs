using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the UploadComplete event of SShell.</para>
///    <para>Fired when a Upload transfer is complete.</para>
/// </summary>
public class SSHPlexUploadCompleteEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component and exposed read-only.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _ErrorCode;
	
	  internal String _ErrorDescription;
	
	  internal String _LocalFile;
	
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
		// ErrorCode is the field to check to see whether the upload succeeded.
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
  ///   The local file that was uploaded.
  /// </summary>
	public String LocalFile {
		get { 
			return _LocalFile; 
		}
	}
	
	
  /// <summary>
  ///   Set this property to the file where to upload local data to.
  /// </summary>
	public String RemoteFile {
		// Read-only here despite the "Set" wording of the summary.
		get { 
			return _RemoteFile; 
		}
	}
	
	
  /// <summary>
  ///   The remote path where the uploaded file is placed.
  /// </summary>
	public String RemotePath {
		get { 
			return _RemotePath; 
		}
	}
	

}

}
