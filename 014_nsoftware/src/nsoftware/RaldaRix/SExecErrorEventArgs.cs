using System;
using System.ComponentModel;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecError event.</summary>
	public class SExecErrorEventArgs : EventArgs {
		/// <summary>
		/// Charset travels with the error data for text decoding.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// ErrorCode is read-only and is set by the component before handlers run.
		/// </summary>
		internal int _ErrorCode;
		/// <summary>
		///  The error code that SCP returned..
		/// </summary>
		/// <remarks>
		///  The error code shown in the <a href="%ssh_doc_link_root%" target="_blank">SSH .NET Edition User's Guide</a>.
		/// </remarks>
		public int ErrorCode { get {return _ErrorCode;} }

		/// <summary>
		/// Description is the text of the last error received.
		/// </summary>
		internal string _Description;
		/// <summary>
		///  A description of the event.
		/// </summary>
		/// <remarks>
		///  A description of the last error received by SCP.
		/// </remarks>
		public string Description { get {return _Description;} }

	}

}
