using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the FileWrite event.</summary>
	public class SFTPServerFileWriteEventArgs : System.EventArgs {
		/// <summary>
		/// Handle matches the value set during FileOpen for the same file.
		/// </summary>
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal string _User;

		public string User { get { return _User; }
		}

		internal string _Handle;

		public string Handle { get { return _Handle; }
		}

		/// <summary>
		/// FileOffset is a long so that writes can land past 2 GB.
		/// </summary>
		internal long _FileOffset;

		public long FileOffset { get { return _FileOffset; }
		}

		/// <summary>
		/// BeforeExec separates the call made before the write from the one made after it.
		/// </summary>
		internal bool _BeforeExec;

		public bool BeforeExec { get { return _BeforeExec; }
		}

		/// <summary>
		/// StatusCode is the only output. It starts at 0, which reports success.
		/// </summary>
		internal int _StatusCode;
		/// <summary>The status code sent back to the client. See the list of available status codes in the FileWrite_StatusCode event, or use a standard SSH status code, such as SSH_FX_OK (0).</summary>
		/// <remarks>
		/// Use this parameter to set the status of the operation. In addition to standard SSH status codes, the StatusCode parameter accepts any HTTP status code.
		/// 
		/// For further details, see the FileWrite_StatusCode event.
		/// 
		/// When the event is generated, this parameter will contain the value 0. If you leave this parameter at 0 when the event returns, your system will respond with SSH_FX_OK (0) or HTTP code 200 (Ok). Otherwise, the system will respond with the provided status code.
		/// </remarks>
		public int StatusCode {
			get { return _StatusCode; }
			set { _StatusCode = value; }
		}

	}
}
