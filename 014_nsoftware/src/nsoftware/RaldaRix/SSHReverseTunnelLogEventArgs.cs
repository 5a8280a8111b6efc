using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fires once for each log message. 
	/// </summary>
	public class SSHReverseTunnelLogEventArgs : System.EventArgs {
		internal string Charset;

		/// <summary>
		/// Higher values mean more verbose messages; the field is read-only for handlers.
		/// </summary>
		internal int _LogLevel;
		/// <summary>
		/// The log verbosity level. 
		/// </summary>
		public int LogLevel
		{
		    get { return _LogLevel; }
		}

		internal string _Message;
		/// <summary>
		/// 
		/// This parameter is the actual message being logged.  
		/// 
		/// </summary>
		public string Message
		{
		    get { return _Message; }
		}

		/// <summary>
		/// Lets handlers filter messages by category as well as by LogLevel.
		/// </summary>
		internal string _LogType;
		/// <summary>
		/// 
		/// This parameter denotes the type of log message being received.
		/// 
		/// </summary>
		public string LogType
		{
		    get { return _LogType; }
		}

		
	}
}
