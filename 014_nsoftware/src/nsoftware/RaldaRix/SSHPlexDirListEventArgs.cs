using System;
namespace nsoftware.RaldaRix{

/// <summary>
///    <para>The event data class for the DirList event of SShell.</para>
///    <para>Returns directory entries from the server.</para>
/// </summary>
public class SSHPlexDirListEventArgs : System.EventArgs
{
		internal String Charset;
		
	  /// <summary>
	  /// One instance describes one directory entry; the fields are filled by the component.
	  /// </summary>
	  internal String _OperationId;
	
	  internal String _DirEntry;
	
	  internal String _FileName;
	
	  internal Boolean _IsDir;
	
	  internal Int64 _FileSize;
	
	  internal String _FileTime;
	
	  internal Boolean _IsSymlink;
	
	
  /// <summary>
  ///   The Id of the operation (upload or download) that has finished.
  /// </summary>
	public String OperationId {
		get { 
			return _OperationId; 
		}
	}
	
	
  /// <summary>
  ///   The directory entry listed by the server.
  /// </summary>
	public String DirEntry {
		get { 
			return _DirEntry; 
		}
	}
	
	
  /// <summary>
  ///   The name of the file in 'DirEntry'.  (If 'DirEntry' is a symlink, this is the name of the symlink's target.)
  /// </summary>
	public String FileName {
		// For a symlink this names the target, not the link; use DirEntry for the link itself.
		get { 
			return _FileName; 
		}
	}
	
	
  /// <summary>
  ///   A boolean value indicating whether or not 'DirEntry' is a directory.  (If 'DirEntry' is a symlink, this is true only if the symlink's target is a directory.)
  /// </summary>
	public Boolean IsDir {
		// For a symlink this reflects the target, so IsDir and IsSymlink can both be true.
		get { 
			return _IsDir; 
		}
	}
	
	
  /// <summary>
  ///   The size (in bytes) of the file that 'DirEntry' points to.  (If 'DirEntry' is a symlink, this is the size of the symlink target.)
  /// </summary>
	public Int64 FileSize {
		// Int64, so sizes past 2 GB are kept without overflow.
		get { 
			return _FileSize; 
		}
	}
	
	
  /// <summary>
  ///   The last modified time of 'DirEntry'.  (If 'DirEntry' is a symlink, this is the last modified time of the symlink target.).
  /// </summary>
	public String FileTime {
		get { 
			// Returned as the text given, not parsed into a date.
			return _FileTime; 
		}
	}
	
	
  /// <summary>
  ///   A boolean value indicating whether or not 'DirEntry' is a symlink.
  /// </summary>
	public Boolean IsSymlink {
		get { 
			return _IsSymlink; 
		}
	}
	

}

}
