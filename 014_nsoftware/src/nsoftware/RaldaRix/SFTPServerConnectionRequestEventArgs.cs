using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the ConnectionRequest event.</summary>
	public class SFTPServerConnectionRequestEventArgs : System.EventArgs {
		/// <summary>
		/// Address and Port are read-only inputs, and Accept is the handler's only output.
		/// </summary>
		internal string Charset;
		internal string _Address;

		public string Address { get { return _Address; }
		}

		internal int _Port;

		public int Port { get { return _Port; }
		}

		/// <summary>
		/// Accept starts false, so a handler that does nothing rejects the connection.
		/// </summary>
		internal bool _Accept;
		/// <summary>Indicates whether the server should accept the incoming connection.</summary>
		/// <remarks>
		/// By default, this value will be false. Set this to true if the server should accept the incoming connection.
		/// </remarks>
		public bool Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}

	}
}
