/*
 * Carries one log entry, with its numeric level, message text and log type, exposed read-only to
 * handlers and filled in through the internal fields.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelLogEventArgs : EventArgs {
		// members

		internal string Charset;

		internal int _LogLevel;
		public int LogLevel {
			get { return _LogLevel; }
		}

		internal string _Message;
		public string Message {
			get { return _Message; }
		}

		internal string _LogType;
		public string LogType {
			get { return _LogType; }
		}
	}
}
