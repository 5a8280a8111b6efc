/*
 * Carries a connection event name, status code and description for status changes, all read-only
 * to handlers and set through internal fields.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellConnectionStatusEventArgs : EventArgs { 
    internal string Charset;
		internal string _ConnectionEvent;
		public string ConnectionEvent { get { return _ConnectionEvent; } }

		internal int _StatusCode;
		public int StatusCode { get { return _StatusCode; } }

		internal string _Description;
		public string Description { get { return _Description; } }

	}

	
}
