using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Reports the disconnection of the component from the reverse host. 
	///  
	/// The StatusCode and Description parameters indicate the reason for the disconnection.
	/// </summary>
	public class SSHReverseTunnelDisconnectedEventArgs : System.EventArgs {
		internal string Charset;

		/// <summary>
		/// A value of 200 means no error, so the disconnect was not caused by a failure.
		/// </summary>
		internal int _StatusCode;
		/// <summary>
		/// An HTTP-style error code (e.g. 200 for no error). 
		/// </summary>
		public int StatusCode
		{
		    get { return _StatusCode; }
		}

		/// <summary>
		/// Explains the reason when StatusCode signals an error.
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
