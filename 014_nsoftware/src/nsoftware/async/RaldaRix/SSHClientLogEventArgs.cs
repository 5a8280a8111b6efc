/*
 * Holds a log entry's level, message and type, filled through internal fields and read through
 * get-only properties by event handlers.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientLogEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientLogEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal int _LogLevel;

		public int LogLevel { get { return _LogLevel; } }
		internal string _Message;

		public string Message { get { return _Message; } }
		internal string _LogType;

		public string LogType { get { return _LogType; } }
	}

}
