/*
 * Carries a log entry's level, message and type to handlers; every property is read-only and
 * filled through internal fields.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellLogEventArgs : EventArgs { 
    internal string Charset;
		internal int _LogLevel;
		public int LogLevel { get { return _LogLevel; } }

		internal string _Message;
		public string Message { get { return _Message; } }

		internal string _LogType;
		public string LogType { get { return _LogType; } }

	}

	
}
