using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the GetAttributes event.</summary>
	public class SFTPServerGetAttributesEventArgs : System.EventArgs {
		/// <summary>
		/// Unlike the other file events, the attribute members here have setters. The handler fills
		/// them in, and the values are read back after the event returns.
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
		/// Flags is read-only input from the request.
		/// </summary>
		internal int _Flags;

		public int Flags { get { return _Flags; }
		}

		/// <summary>
		/// Any attribute the handler leaves unset keeps the value it had when the event was raised.
		/// </summary>
		internal int _FileType;

		public int FileType { get { return _FileType; }
			set { _FileType = value; }
		}

		internal long _FileSize;

		public long FileSize { get { return _FileSize; }
			set { _FileSize = value; }
		}

		internal string _FileOwner;

		public string FileOwner { get { return _FileOwner; }
			set { _FileOwner = value; }
		}

		internal string _FileGroup;

		public string FileGroup { get { return _FileGroup; }
			set { _FileGroup = value; }
		}

		internal int _FilePermissions;

		public int FilePermissions { get { return _FilePermissions; }
			set { _FilePermissions = value; }
		}

		internal long _FileATime;

		public long FileATime { get { return _FileATime; }
			set { _FileATime = value; }
		}

		internal long _FileCreateTime;

		public long FileCreateTime { get { return _FileCreateTime; }
			set { _FileCreateTime = value; }
		}

		internal long _FileMTime;

		public long FileMTime { get { return _FileMTime; }
			set { _FileMTime = value; }
		}

		/// <summary>
		/// FileAttribBitsValid goes with FileAttribBits, so the two should be set together.
		/// </summary>
		internal int _FileAttribBits;

		public int FileAttribBits { get { return _FileAttribBits; }
			set { _FileAttribBits = value; }
		}

		internal int _FileAttribBitsValid;

		public int FileAttribBitsValid { get { return _FileAttribBitsValid; }
			set { _FileAttribBitsValid = value; }
		}

		/// <summary>
		/// OtherAttributes is stored as given, with no parsing in this class.
		/// </summary>
		internal string _OtherAttributes;

		public string OtherAttributes { get { return _OtherAttributes; }
			set { _OtherAttributes = value; }
		}

		/// <summary>
		/// StatusCode starts at 0, which reports success together with the attributes set above.
		/// </summary>
		internal int _StatusCode;
		/// <summary>The status code sent back to the client. See the list of available status codes in the GetAttributes_StatusCode event, or use a standard SSH status code, such as SSH_FX_OK (0).</summary>
		/// <remarks>
		/// Use this parameter to set the status of the operation. In addition to standard SSH status codes, the StatusCode parameter accepts any HTTP status code.
		/// 
		/// For further details, see the GetAttributes_StatusCode event.
		/// 
		/// When the event is generated, this parameter will contain the value 0. If you leave this parameter at 0 when the event returns, your system will respond with SSH_FX_OK (0) or HTTP code 200 (Ok). Otherwise, the system will respond with the provided status code.
		/// </remarks>
		public int StatusCode {
			get { return _StatusCode; }
			set { _StatusCode = value; }
		}

	}
}
