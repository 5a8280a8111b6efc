using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Fired immediately after a connection completes (or fails). 
	/// </summary>
	public class SSHReverseTunnelConnectedEventArgs : System.EventArgs {
		/// <summary>
		/// Code page used for text conversion; these arguments expose no byte-based fields.
		/// </summary>
		internal string Charset;

		/// <summary>
		/// Set internally before the event fires; callers can only read it.
		/// </summary>
		internal int _StatusCode;
		/// <summary>
		/// An HTTP-style error code (e.g. 200 for success). 
		/// </summary>
		public int StatusCode
		{
		    get { return _StatusCode; }
		}

		/// <summary>
		/// Can be empty when the connection succeeded.
		/// </summary>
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
