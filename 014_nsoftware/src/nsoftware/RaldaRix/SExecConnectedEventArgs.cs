using System;
using System.ComponentModel;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecConnected event.</summary>
	public class SExecConnectedEventArgs : EventArgs {
		/// <summary>
		/// Charset is kept alongside the code for text decoding.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// A StatusCode of 0 means the connection attempt succeeded. Any other value is the error
		/// that ended it.
		/// </summary>
		internal int _StatusCode;
		/// <summary>
		///  The error code that SCP returns to describe the results of the last action.
		/// </summary>
		/// <remarks>
		///  This parameter indicates the result of the last action. Please refer to the ErrorCode field for possible values.
		/// 
		///  This event reports the status of the connection at the end of the connection attempt, whether through successful connection establishment or error. The error code is 0 if no error occurred. For more information, please see the <a href="%ssh_doc_link_root%" target="_blank">SSH .NET Edition User's Guide</a>.
		/// </remarks>
		public int StatusCode { get {return _StatusCode;} }

		/// <summary>
		/// Description is read-only to handlers and is filled in by the component before the event
		/// fires.
		/// </summary>
		internal string _Description;
		/// <summary>
		///  A description of the event.
		/// </summary>
		/// <remarks>
		///  A description of the last error received by SCP.
		/// </remarks>
		public string Description { get {return _Description;} }


		/// <summary>
		///  Initializes a new SExecConnectedEventArgs class.
		/// </summary>
		public SExecConnectedEventArgs() {}
	}

}
