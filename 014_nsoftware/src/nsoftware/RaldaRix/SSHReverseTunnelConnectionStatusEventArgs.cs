using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Shows the progress of the connection. 
	/// </summary>
	public class SSHReverseTunnelConnectionStatusEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion; every field here is already a string or number.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Read-only for handlers; the component fills it in for each progress step.
		/// </summary>
		internal string _ConnectionEvent;
		/// <summary>
		/// The type of connection event. 
		/// </summary>
		public string ConnectionEvent
		{
		    get { return _ConnectionEvent; }
		}

		/// <summary>
		/// Holds an HTTP-style code, so 200 means the step succeeded.
		/// </summary>
		internal int _StatusCode;
		/// <summary>
		/// An HTTP-style error code (e.g. 200 for success). 
		/// </summary>
		public int StatusCode
		{
		    get { return _StatusCode; }
		}

		internal string _Description;
		/// <summary>
		/// A description of the error (if any). 
		/// </summary>
		public string Description
		{
		    get { return _Description; }
		}

		
	}
}
