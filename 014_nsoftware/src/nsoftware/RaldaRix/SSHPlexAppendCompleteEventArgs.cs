using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the AppendComplete event of SShell.</para>
///    <para>Fired when a Append transfer is complete.</para>
/// </summary>
public class SSHPlexAppendCompleteEventArgs : System.EventArgs
{
		/// <summary>
		/// Charset is kept for text conversion and has no public accessor here.
		/// </summary>
		internal String Charset;
		
	  /// <summary>
	  /// The fields are internal so the component can fill them before raising the event; the
	  /// public properties are read-only.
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
		// ErrorCode is the field the handler checks to tell whether the append succeeded.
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
  ///   The local file whose data was appended.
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
