using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Information about errors during data delivery. 
	/// </summary>
	public class SSHReverseTunnelErrorEventArgs : System.EventArgs {
		internal string Charset;

		/// <summary>
		/// Handlers can read this but cannot change it; the component sets it before firing.
		/// </summary>
		internal int _ErrorCode;
		/// <summary>
		/// The code associated with the error. 
		/// </summary>
		public int ErrorCode
		{
		    get { return _ErrorCode; }
		}

		/// <summary>
		/// Text that goes with ErrorCode and is set together with it.
		/// </summary>
		internal string _Description;
		/// <summary>
		/// A description of the error. 
		/// </summary>
		public string Description
		{
		    get { return _Description; }
		}

		
	}
	
}
