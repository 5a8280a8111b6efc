using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the ResolvePath event.</summary>
	public class SFTPServerResolvePathEventArgs : System.EventArgs {
		/// <summary>
		/// OriginalPath is read-only, and RealPath and StatusCode are the outputs.
		/// </summary>
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal string _User;

		public string User { get { return _User; }
		}

		internal string _OriginalPath;

		public string OriginalPath { get { return _OriginalPath; }
		}

		/// <summary>
		/// ControlFlags is passed through as an integer, with no decoding in this class.
		/// </summary>
		internal int _ControlFlags;

		public int ControlFlags { get { return _ControlFlags; }
		}

		/// <summary>
		/// RealPath starts equal to OriginalPath, so a handler that leaves it alone keeps the
		/// requested path.
		/// </summary>
		internal string _RealPath;
		/// <summary>Specifies the path resolved based on the original path provided in the event.</summary>
		/// <remarks>
		/// When the event is generated, RealPath will contain the OriginalPath argument. If the path is not to be changed (resolved), simply leave the RealPath value unchanged.
		/// </remarks>
		public string RealPath {
			// No check is made on the value, so the handler is responsible for the resolved path
			// it returns.
			get { return _RealPath; }
			set { _RealPath = value; }
		}

		/// <summary>
		/// Leaving StatusCode at 0 reports success, and any other value is sent to the client as
		/// given.
		/// </summary>
		internal int _StatusCode;
		/// <summary>The status code sent back to the client. See the list of available status codes in the ResolvePath_StatusCode event, or use a standard SSH status code, such as SSH_FX_OK (0).</summary>
		/// <remarks>
		/// Use this parameter to set the status of the operation. In addition to standard SSH status codes, the StatusCode parameter accepts any HTTP status code.
		/// 
		/// For further details, see the ResolvePath_StatusCode event.
		/// 
		/// When the event is generated, this parameter will contain the value 0. If you leave this parameter at 0 when the event returns, your system will respond with SSH_FX_OK (0) or HTTP code 200 (Ok). Otherwise, the system will respond with the provided status code.
		/// </remarks>
		public int StatusCode {
			get { return _StatusCode; }
			set { _StatusCode = value; }
		}

	}
}
