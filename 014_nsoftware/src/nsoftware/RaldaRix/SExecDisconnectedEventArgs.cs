using System;
using System.ComponentModel;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecDisconnected event.</summary>
	public class SExecDisconnectedEventArgs : EventArgs {
		/// <summary>
		/// Charset is kept with the disconnect data for any text decoding.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// A StatusCode of 0 means a graceful disconnect. Any other value gives the reason the
		/// connection ended.
		/// </summary>
		internal int _StatusCode;
		/// <summary>
		///  The error code that SCP returns to describe the results of the last action.
		/// </summary>
		/// <remarks>
		///  This parameter indicates the result of the last action. Please refer to the ErrorCode field for possible values.
		/// 
		///  This event reports the disconnection status: the error code is 0 if the host disconnects from the machine gracefully. Otherwise, the error code indicates the reason for disconnection. Please refer to the <a href="%ssh_doc_link_root%" target="_blank">SSH .NET Edition User's Guide</a> for more information.
		/// </remarks>
		public int StatusCode { get {return _StatusCode;} }

		/// <summary>
		/// Description holds the reason when the status is nonzero, and "Successful" when it is 0.
		/// </summary>
		internal string _Description;
		/// <summary>
		///  A description of the event.
		/// </summary>
		/// <remarks>
		///  This field contains a description of the reason of the disconnection if ErrorCode is nonzero. If ErrorCode is 0, this field contains "Successful".
		/// </remarks>
		public string Description { get {return _Description;} }

	}

}
