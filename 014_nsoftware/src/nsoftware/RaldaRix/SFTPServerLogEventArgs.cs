/*
 * Holds read-only Log event data: the connection, a numeric level, the message and a log type
 * string, all set through internal fields within the assembly.
 */
using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the Log event.</summary>
	public class SFTPServerLogEventArgs : System.EventArgs {
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal int _LogLevel;

		public int LogLevel { get { return _LogLevel; }
		}

		internal string _Message;

		public string Message { get { return _Message; }
		}

		internal string _LogType;

		public string LogType { get { return _LogType; }
		}

	}
}
