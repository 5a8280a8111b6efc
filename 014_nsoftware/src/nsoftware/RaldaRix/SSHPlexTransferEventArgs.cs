using System;
namespace nsoftware.RaldaRix{

using ScpIO;/// <summary>
///    <para>The event data class for the Transfer event of SShell.</para>
///    <para>Fires as any part of a file is transferred (uploaded or downloaded).</para>
/// </summary>
public class SSHPlexTransferEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// The fields are filled by the component on each chunk; only Cancel is writable.
	  /// </summary>
	  internal String _OperationId;
	
	  internal Int32 _Direction;
	
	  internal String _LocalFile;
	
	  internal String _RemoteFile;
	
	  internal String _RemotePath;
	
	  /// <summary>
	  /// Int64, a running total for the whole transfer rather than this chunk.
	  /// </summary>
	  internal Int64 _BytesTransferred;
	
	  /// <summary>
	  /// Stays 0 when the server gives no total size, so 0 does not mean the transfer has not
	  /// started.
	  /// </summary>
	  internal Int32 _PercentDone;
	
	  /// <summary>
	  /// Only this chunk's bytes; Text decodes them with Charset on each read.
	  /// </summary>
	  internal Byte[] _TextB;
	
	  internal Boolean _Cancel;
	
	
  /// <summary>
  ///   The Id of the operation (upload or download) that is being performed.
  /// </summary>
	public String OperationId {
		get { 
			return _OperationId; 
		}
	}
	
	
  /// <summary>
  ///   The direction (upload or download) of the operation being performed.
  /// </summary>
  /// <remarks>
  ///    <para>The direction (upload or download) of the operation being performed.</para><para>The possible values are as follows.<ul><li/>0: upload<li/>1: download<li/>2: append</ul></para>
  /// </remarks>
	public Int32 Direction {
		get { 
			return _Direction; 
		}
	}
	
	
  /// <summary>
  ///   When downloading, this is the local file being saved to.  When uploading, this is the local file being read from.
  /// </summary>
	public String LocalFile {
		get { 
			return _LocalFile; 
		}
	}
	
	
  /// <summary>
  ///   When downloading, this is the remote file being read from. When uploading, this is the remote file being saved to.
  /// </summary>
	public String RemoteFile {
		get { 
			return _RemoteFile; 
		}
	}
	
	
  /// <summary>
  ///   The remote path when uploading or downloading data.
  /// </summary>
	public String RemotePath {
		get { 
			return _RemotePath; 
		}
	}
	
	
  /// <summary>
  ///   The total number of bytes that have been transferred so far by the component.
  /// </summary>
	public Int64 BytesTransferred {
		get { 
			return _BytesTransferred; 
		}
	}
	
	
  /// <summary>
  ///   The percent of the transfer that has been completed by the component.
  /// </summary>
  /// <remarks>
  ///    <para>The percent of the transfer that has been completed by the component (when applicable).  If the server supports returning the total size of the file being transferred, then this value will be calculated as the percentage of the transfer that has been completed.  If not, then this value will be set to 0.</para>
  /// </remarks>
	public Int32 PercentDone {
		get { 
			return _PercentDone; 
		}
	}
	
	
  /// <summary>
  ///   When downloading, one or more bytes read from RemoteFile during the transfer.  When uploading, one or more bytes read from LocalFile during the transfer.
  /// </summary>
	public Byte[] TextB {
		get { 
			return _TextB; 
		}
	}
	
	public String Text {
		get { 
			return ByteTextConverter.BytesToString(TextB, Charset); 
		}
	}
	
	
  /// <summary>
  ///   This parameter can be set to True to stop the transfer.
  /// </summary>
	public Boolean Cancel {
		get { 
			return _Cancel; 
		}
		// Setting this to true asks the component to stop the transfer after the handler returns.
		set { 
			_Cancel = value;
		}
	}
	

}

}
