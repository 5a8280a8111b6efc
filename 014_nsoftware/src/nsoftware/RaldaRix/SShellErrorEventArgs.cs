/*
 * Carries a read-only error code and description for an error event, set through internal fields.
 */
using System;

namespace nsoftware.RaldaRix {
	public class SShellErrorEventArgs : EventArgs { 
    internal string Charset;
		internal int _ErrorCode;
		public int ErrorCode { get { return _ErrorCode; } }

		internal string _Description;
		public string Description { get { return _Description; } }

	}

	
}
