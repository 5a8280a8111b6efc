using System;
using System.ComponentModel;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecConnectionStatus event.</summary>
	public class SExecConnectionStatusEventArgs : EventArgs {
		/// <summary>
		/// Charset is carried with the status data so text can be decoded consistently.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// ConnectionEvent names the step of the connection process being reported.
		/// </summary>
		internal string _ConnectionEvent;
		/// <summary>
		///  The name of the event.
		/// </summary>
		/// <remarks>
		///  Indicates the event that occurred during the connection process.
		/// </remarks>
		public string ConnectionEvent { get {return _ConnectionEvent;} }

		/// <summary>
		/// A StatusCode of 0 means no error at this step. A nonzero value is an error code.
		/// </summary>
		internal int _StatusCode;
		/// <summary>
		///  The error code that SCP returns to describe the results of the last action.
		/// </summary>
		/// <remarks>
		///  This parameter indicates the result of the last action. Please refer to the ErrorCode field for possible values.
		/// 
		///  When this event fires, the StatusCode parameter will be set to a value of 0 if no error occurred during connection establishment, or an error code if an error occurred. For more information on error codes, please see the <a href="%ssh_doc_link_root%" target="_blank">SSH .NET Edition User's Guide</a>.
		/// </remarks>
		public int StatusCode { get {return _StatusCode;} }

		/// <summary>
		/// Description goes with ConnectionEvent and describes what happened on the connection.
		/// </summary>
		internal string _Description;
		/// <summary>
		///  A description of the event.
		/// </summary>
		/// <remarks>
		///  A description of the event that occurred on the connection.
		/// </remarks>
		public string Description { get {return _Description;} }

	}

}
