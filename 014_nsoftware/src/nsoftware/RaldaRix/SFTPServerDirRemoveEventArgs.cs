using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the DirRemove event.</summary>
	public class SFTPServerDirRemoveEventArgs : System.EventArgs {
		/// <summary>
		/// The path and user are inputs, and only StatusCode can be changed.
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
		/// BeforeExec separates the call made before the removal from the one made after it.
		/// </summary>
		internal bool _BeforeExec;

		public bool BeforeExec { get { return _BeforeExec; }
		}

		/// <summary>
		/// Leaving StatusCode at 0 reports success, and any other value is sent to the client as
		/// given.
		/// </summary>
		internal int _StatusCode;
		/// <summary>The status code sent back to the client. See the list of available status codes in the DirRemove_StatusCode event, or use a standard SSH status code, such as SSH_FX_OK (0).</summary>
		/// <remarks>
		/// Use this parameter to set the status of the operation. In addition to standard SSH status codes, the StatusCode parameter accepts any HTTP status code.
		/// 
		/// For further details, see the DirRemove_StatusCode event.
		/// 
		/// When the event is generated, this parameter will contain the value 0. If you leave this parameter at 0 when the event returns, your system will respond with SSH_FX_OK (0) or HTTP code 200 (Ok). Otherwise, the system will respond with the provided status code.
		/// </remarks>
		public int StatusCode {
			get { return _StatusCode; }
			set { _StatusCode = value; }
		}

	}
}
