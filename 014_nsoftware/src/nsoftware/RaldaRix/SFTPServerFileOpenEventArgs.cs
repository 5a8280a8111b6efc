using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the FileOpen event.</summary>
	public class SFTPServerFileOpenEventArgs : System.EventArgs {
		/// <summary>
		/// Every member except Handle and StatusCode is a read-only description of the open
		/// request.
		/// </summary>
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal string _User;

		public string User { get { return _User; }
		}

		internal string _Path;

		public string Path { get { return _Path; }
		}

		/// <summary>
		/// DesiredAccess and Flags are passed through as integers, with no decoding in this class.
		/// </summary>
		internal int _DesiredAccess;

		public int DesiredAccess { get { return _DesiredAccess; }
		}

		internal int _Flags;

		public int Flags { get { return _Flags; }
		}

		internal int _FileType;

		public int FileType { get { return _FileType; }
		}

		internal long _FileSize;

		public long FileSize { get { return _FileSize; }
		}

		internal string _FileOwner;

		public string FileOwner { get { return _FileOwner; }
		}

		internal string _FileGroup;

		public string FileGroup { get { return _FileGroup; }
		}

		internal int _FilePermissions;

		public int FilePermissions { get { return _FilePermissions; }
		}

		internal long _FileATime;

		public long FileATime { get { return _FileATime; }
		}

		internal long _FileCreateTime;

		public long FileCreateTime { get { return _FileCreateTime; }
		}

		internal long _FileMTime;

		public long FileMTime { get { return _FileMTime; }
		}

		internal int _FileAttribBits;

		public int FileAttribBits { get { return _FileAttribBits; }
		}

		internal int _FileAttribBitsValid;

		public int FileAttribBitsValid { get { return _FileAttribBitsValid; }
		}

		internal string _OtherAttributes;

		public string OtherAttributes { get { return _OtherAttributes; }
		}

		/// <summary>
		/// Handle starts empty. Whatever the handler sets here is the value that FileRead,
		/// FileWrite and FileClose later receive.
		/// </summary>
		internal string _Handle;
		/// <summary>Identifies the file handle sent back to the client.</summary>
		/// <remarks>
		/// Use this parameter to specify the handle for the file being opened. The handle is used to identify the file in sub sequent  commands to the SFTP Server such as: FileRead, FileWrite, and FileClose.
		/// 
		/// When the event is generated, this parameter will contain the value &quot;&quot;.
		/// </remarks>
		public string Handle {
			get { return _Handle; }
			set { _Handle = value; }
		}

		/// <summary>
		/// BeforeExec separates the call made before the open from the one made after it.
		/// </summary>
		internal bool _BeforeExec;

		public bool BeforeExec { get { return _BeforeExec; }
		}

		/// <summary>
		/// Leaving StatusCode at 0 reports success, and any other value is sent to the client as
		/// given.
		/// </summary>
		internal int _StatusCode;
		/// <summary>The status code sent back to the client. See the list of available status codes in the FileOpen_StatusCode event, or use a standard SSH status code, such as SSH_FX_OK (0).</summary>
		/// <remarks>
		/// Use this parameter to set the status of the operation. In addition to standard SSH status codes, the StatusCode parameter accepts any HTTP status code.
		/// 
		/// For further details, see the FileOpen_StatusCode event.
		/// 
		/// When the event is generated, this parameter will contain the value 0. If you leave this parameter at 0 when the event returns, your system will respond with SSH_FX_OK (0) or HTTP code 200 (Ok). Otherwise, the system will respond with the provided status code.
		/// </remarks>
		public int StatusCode {
			get { return _StatusCode; }
			set { _StatusCode = value; }
		}

	}
}
