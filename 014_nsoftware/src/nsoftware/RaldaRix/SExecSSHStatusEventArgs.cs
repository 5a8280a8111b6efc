using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecSSHStatus event.</summary>
	public class SExecSSHStatusEventArgs : EventArgs {
		/// <summary>
		/// Charset travels with the status message for text decoding.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Message is informational and is normally just logged.
		/// </summary>
		internal string _Message;
		/// <summary>
		///  The text of the status message.
		/// </summary>
		/// <remarks>
		///  This message text is normally just logged.
		/// </remarks>
		public string Message { get {return _Message;} }

	}

}
