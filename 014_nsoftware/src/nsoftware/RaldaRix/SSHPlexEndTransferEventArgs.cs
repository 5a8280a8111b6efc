using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the EndTransfer event of SShell.</para>
///    <para>Fires when a transfer ends (Upload, Download, or Append).</para>
/// <remarks>   Fires when a transfer (upload, download or append) is finished with all the data successfully transferred. </remarks>
/// </summary>
public class SSHPlexEndTransferEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component; all properties are read-only.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _Direction;
	
	  internal String _LocalFile;
	
	  internal String _RemoteFile;
	
	  internal String _RemotePath;
	
	
  /// <summary>
  ///   The Id of the operation (upload or download) that has ended.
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
		// 0 is upload, 1 download and 2 append; the value is a plain Int32, not an enum.
		get { 
			return _Direction; 
		}
	}
	
	
  /// <summary>
  ///   Set this property to the file where to upload local data from or download the remote data to.
  /// </summary>
	public String LocalFile {
		// Read-only here despite the "Set" wording of the summary.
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
  ///   The remote path of the file that was uploaded or downloaded.
  /// </summary>
	public String RemotePath {
		get { 
			return _RemotePath; 
		}
	}
	

}

}
