using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the FileClose event.</summary>
	public class SFTPServerFileCloseEventArgs : System.EventArgs {
		/// <summary>
		/// Handle is the value the FileOpen handler returned for this file.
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

		internal string _Handle;

		public string Handle { get { return _Handle; }
		}

		/// <summary>
		/// StatusCode is the only output. It starts at 0, which reports success.
		/// </summary>
		internal int _StatusCode;
		/// <summary>The status code sent back to the client. See the list of available status codes in the FileClose_StatusCode event, or use a standard SSH status code, such as SSH_FX_OK (0).</summary>
		/// <remarks>
		/// Use this parameter to set the status of the operation. In addition to standard SSH status codes, the StatusCode parameter accepts any HTTP status code.
		/// 
		/// For further details, see the FileClose_StatusCode event.
		/// 
		/// When the event is generated, this parameter will contain the value 0. If you leave this parameter at 0 when the event returns, your system will respond with SSH_FX_OK (0) or HTTP code 200 (Ok). Otherwise, the system will respond with the provided status code.
		/// </remarks>
		public int StatusCode {
			get { return _StatusCode; }
			set { _StatusCode = value; }
		}

	}
}
