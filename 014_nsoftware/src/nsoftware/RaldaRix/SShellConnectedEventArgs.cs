/*
 * Carries a read-only status code and description for a connection-established event, set through
 * internal fields.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellConnectedEventArgs : EventArgs { 
    internal string Charset;
		internal int _StatusCode;
		public int StatusCode { get { return _StatusCode; } }

		internal string _Description;
		public string Description { get { return _Description; } }

	}

	
}
