using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecLog event.</summary>
	public class SExecLogEventArgs : EventArgs {
		/// <summary>
		/// Charset travels with the log data for text decoding.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// LogLevel ranges from 1 to 3 when the event fires. Level 0 suppresses the event entirely.
		/// </summary>
		internal int _LogLevel;
		/// <summary>
		///  An indication of the importance of this log message.
		/// </summary>
		/// <remarks>
		///  This contains an indication of the importance of this message: 0 for no logging (the event will not fire), 1 for major messages (such as connects and disconnects), 2 for minor messages (such as header information), and 3 for debug messages (for debugging only).
		/// </remarks>
		public int LogLevel { get {return _LogLevel;} }

		internal string _Message;
		/// <summary>
		///  The log message.
		/// </summary>
		/// <remarks>
		///  This is the complete log message.
		/// </remarks>
		public string Message { get {return _Message;} }

		/// <summary>
		/// LogType is one of Info, Error or Data.
		/// </summary>
		internal string _LogType;
		/// <summary>
		///  The type of message being logged.
		/// </summary>
		/// <remarks>
		///  This value can be Info, Error, or Data.
		/// </remarks>
		public string LogType { get {return _LogType;} }

	}

}
