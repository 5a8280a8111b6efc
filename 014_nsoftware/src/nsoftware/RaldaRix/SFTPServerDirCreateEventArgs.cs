using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the DirCreate event.</summary>
	public class SFTPServerDirCreateEventArgs : System.EventArgs {
		/// <summary>
		/// Every member except StatusCode is read-only and describes the requested directory and
		/// its attributes.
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
		/// The attribute fields mirror those in the other file events, so a handler can treat them
		/// the same way everywhere.
		/// </summary>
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
		/// BeforeExec tells the handler whether it is running before or after the operation is
		/// carried out.
		/// </summary>
		internal bool _BeforeExec;

		public bool BeforeExec { get { return _BeforeExec; }
		}

		/// <summary>
		/// StatusCode is the only value the handler can return. It starts at 0, which is sent as
		/// success.
		/// </summary>
		internal int _StatusCode;
		/// <summary>The status code sent back to the client. See the list of available status codes in the DirCreate_StatusCode event, or use a standard SSH status code, such as SSH_FX_OK (0).</summary>
		/// <remarks>
		/// Use this parameter to set the status of the operation. In addition to standard SSH status codes, the StatusCode parameter accepts any HTTP status code.
		/// 
		/// For further details, see the DirCreate_StatusCode event.
		/// 
		/// When the event is generated, this parameter will contain the value 0. If you leave this parameter at 0 when the event returns, your system will respond with SSH_FX_OK (0) or HTTP code 200 (Ok). Otherwise, the system will respond with the provided status code.
		/// </remarks>
		public int StatusCode {
			get { return _StatusCode; }
			set { _StatusCode = value; }
		}

	}
}
