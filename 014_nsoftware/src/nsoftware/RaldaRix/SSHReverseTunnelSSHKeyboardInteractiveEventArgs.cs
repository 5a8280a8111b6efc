using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fires during keyboard-interactive authentication. 
	/// </summary>
	public class SSHReverseTunnelSSHKeyboardInteractiveEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion.
		/// </summary>
		internal string Charset;

		internal string _Name;
		/// <summary>
		/// The name of the keyboard-interactive request from the server. 
		/// </summary>
		public string Name
		{
		    get { return _Name; }
		}

		internal string _Instructions;
		/// <summary>
		/// The instructions of the keyboard-interactive request from the server.
		/// </summary>
		public string Instructions
		{
		    get { return _Instructions; }
		}

		/// <summary>
		/// This event covers one prompt; Name and Instructions come from the request that contains
		/// it.
		/// </summary>
		internal string _Prompt;
		/// <summary>
		/// The prompt to display to the end user. 
		/// </summary>
		public string Prompt
		{
		    get { return _Prompt; }
		}

		/// <summary>
		/// Handlers set this to the user's answer, and the component reads it after the handler
		/// returns.
		/// </summary>
		internal string _Response;
		/// <summary>
		/// This parameter should be set to the user's response to the prompt.
		/// </summary>
		public string Response
		{
		    get { return _Response; }
		    set { _Response = value; }
		}

		/// <summary>
		/// False means the input should be hidden, as with a password.
		/// </summary>
		internal bool _EchoResponse;
		/// <summary>
		/// Indicates whether or not the user's input should be displayed (i.e. be echoed back)
		///  when input is being obtained.
		/// </summary>
		public bool EchoResponse
		{
		    get { return _EchoResponse; }
		}

		
	}
}
