using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the RenameFileComplete event of SShell.</para>
///    <para>Fired when a RenameFile transfer is complete.</para>
/// </summary>
public class SSHPlexRenameFileCompleteEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component; both the old and new names are reported.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _ErrorCode;
	
	  internal String _ErrorDescription;
	
	  internal String _RemoteFile;
	
	  internal String _RemotePath;
	
	  internal String _NewFileName;
	
	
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
		// ErrorCode is the field to check to see whether the rename succeeded.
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
  ///   The current name or path of the file to be renamed.
  /// </summary>
	public String RemoteFile {
		// RemoteFile is the name before the rename; NewFileName is the name after it.
		get { 
			return _RemoteFile; 
		}
	}
	
	
  /// <summary>
  ///   The path where the file is renamed.
  /// </summary>
	public String RemotePath {
		get { 
			return _RemotePath; 
		}
	}
	
	
  /// <summary>
  ///   The new name or path of the file being renamed.
  /// </summary>
	public String NewFileName {
		get { 
			return _NewFileName; 
		}
	}
	

}

}
