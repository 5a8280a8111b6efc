using System;
using ScpIO;

namespace nsoftware.RaldaRix {
	///<summary>The data for the SExecSSHKeyboardInteractive event.</summary>
	public class SExecSSHKeyboardInteractiveEventArgs : EventArgs {
		/// <summary>
		/// Charset travels with the prompt data for text decoding.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// A non-empty name marks the request as a secondary authentication.
		/// </summary>
		internal string _Name;
		/// <summary>
		///  The name of the authentication request as reported by the SSH server.
		/// </summary>
		/// <remarks>
		///  A non-empty <i>name</i> indicated that the authentication request is for secondary authentication.
		/// </remarks>
		public string Name { get {return _Name;} }

		internal string _Instructions;
		/// <summary>
		///  Instructions for the authentication request as reported by the SSH server.
		/// </summary>
		/// <remarks>
		///  This should be presented to the user.
		/// </remarks>
		public string Instructions { get {return _Instructions;} }

		internal string _Prompt;
		/// <summary>
		///  The prompt for user data.
		/// </summary>
		/// <remarks>
		///  This should be presented to the user, if the user can supply data. For example if a user password or challenge response should be entered.
		/// </remarks>
		public string Prompt { get {return _Prompt;} }

		/// <summary>
		/// Response is settable so the handler can change the default reply before it is sent back
		/// to the server.
		/// </summary>
		internal string _Response;
		/// <summary>
		///  The default response text.
		/// </summary>
		/// <remarks>
		///  The caller can leave this value as supplied or change it before sending the reply. If a response text cannot be provided based on the request and reply information provided, a simple password request may be assumed, in which case the user should be prompted for a password and the reply sent using the Response parameter, unless this is blank.
		/// </remarks>
		public string Response {
			get {return _Response;}
			set {_Response = value;}
		}

		/// <summary>
		/// When EchoResponse is false, the typed input should stay hidden, as for a password.
		/// </summary>
		internal bool _EchoResponse;
		/// <summary>
		///  Indicates whether the response should be echoed.
		/// </summary>
		/// <remarks>
		///  If true, the user input should be echoed as it is typed. If false, the user input should not be echoed as it is typed.
		/// </remarks>
		public bool EchoResponse { get {return _EchoResponse;} }
	}

}
