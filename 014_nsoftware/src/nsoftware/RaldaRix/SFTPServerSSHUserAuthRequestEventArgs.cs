using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the SSHUserAuthRequest event.</summary>
	public class SFTPServerSSHUserAuthRequestEventArgs : System.EventArgs {
		/// <summary>
		/// The user, service, method and parameter are read-only inputs. Accept, PartialSuccess,
		/// AvailableMethods and HomeDir are the handler's outputs.
		/// </summary>
		internal string Charset;
		internal string _ConnectionId;

		public string ConnectionId { get { return _ConnectionId; }
		}

		internal string _User;

		public string User { get { return _User; }
		}

		internal string _Service;

		public string Service { get { return _Service; }
		}

		internal string _AuthMethod;

		public string AuthMethod { get { return _AuthMethod; }
		}

		internal string _AuthParam;

		public string AuthParam { get { return _AuthParam; }
		}

		/// <summary>
		/// Accept starts false, so a handler that does nothing denies the request.
		/// </summary>
		internal bool _Accept;
		/// <summary>Whether the client request should be accepted or rejected.</summary>
		/// <remarks>
		/// This indicates whether the client request should be granted or denied. If this is set to false when the event handler exits then the client request will be denied.  By default this is set to false.
		/// </remarks>
		public bool Accept {
			get { return _Accept; }
			set { _Accept = value; }
		}

		/// <summary>
		/// PartialSuccess only has an effect together with Accept set to true.
		/// </summary>
		internal bool _PartialSuccess;
		/// <summary>When accepting the authentication request, this indicates whether further method(s) are required.</summary>
		/// <remarks>
		/// This property should be left false in nearly all server implementations. It is used to instruct the RaldaRix Server to accept the user authentication request even though further methods are required to authenticate the user. 
		/// </remarks>
		public bool PartialSuccess {
			get { return _PartialSuccess; }
			set { _PartialSuccess = value; }
		}

		/// <summary>
		/// When PartialSuccess is true, this must list the methods that remain.
		/// </summary>
		internal string _AvailableMethods;
		/// <summary>Identifies the available methods that a client can use to authenticate.</summary>
		/// <remarks>
		/// This indicates the methods by which a client may attempt to authenticate. If PartialSuccess is true when the event exits, this property must be set to a list of methods not yet completed before authentication is accepted.
		/// </remarks>
		public string AvailableMethods {
			get { return _AvailableMethods; }
			set { _AvailableMethods = value; }
		}

		internal string _HomeDir;
		/// <summary>The home directory for the client.</summary>
		/// <remarks>
		/// This indicates the home directory that should be used for the client.
		/// </remarks>
		public string HomeDir {
			get { return _HomeDir; }
			set { _HomeDir = value; }
		}

		/// <summary>
		/// KeyAlgorithm is read-only.
		/// </summary>
		internal string _KeyAlgorithm;

		public string KeyAlgorithm { get { return _KeyAlgorithm; }
		}

	}
}
