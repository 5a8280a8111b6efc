using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the StartTransfer event of SShell.</para>
///    <para>Fires when a transfer is starting (Upload, Download, or Append).</para>
/// <remarks>   Fires when a transfer (upload, download or append) is to be started. </remarks>
/// </summary>
public class SSHPlexStartTransferEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component before the transfer starts.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _Direction;
	
	  internal String _LocalFile;
	
	  internal String _RemoteFile;
	
	  internal String _RemotePath;
	
	  internal String _FilePermissions;
	
	
  /// <summary>
  ///   The Id of the operation (upload or download) that is being performed.
  /// </summary>
	public String OperationId {
		get { 
			return _OperationId; 
		}
	}
	
	
  /// <summary>
  ///   The direction (upload, download, or append) of the operation being performed.
  /// </summary>
  /// <remarks>
  ///    <para>The direction (upload or download) of the operation being performed.</para><para>The possible values are as follows.<ul><li/>0: upload<li/>1: download<li/>2: append</ul></para>
  /// </remarks>
	public Int32 Direction {
		// 0 is upload, 1 download and 2 append.
		get { 
			return _Direction; 
		}
	}
	
	
  /// <summary>
  ///   Set this property to the file where to upload local data from or download the remote data to.
  /// </summary>
	public String LocalFile {
		get { 
			return _LocalFile; 
		}
	}
	
	
  /// <summary>
  ///   Set this property to the file where to upload local data from or download the remote data to.
  /// </summary>
	public String RemoteFile {
		get { 
			return _RemoteFile; 
		}
	}
	
	
  /// <summary>
  ///   The remote path of the file being transferred.
  /// </summary>
	public String RemotePath {
		get { 
			return _RemotePath; 
		}
	}
	
	
  /// <summary>
  /// FilePermissions is the only writable member, so a handler can change it before the transfer
  /// begins.
  /// </summary>
  public String FilePermissions {
		get { 
			return _FilePermissions; 
		}
		set { 
			_FilePermissions = value;
		}
	}
	

}

}
