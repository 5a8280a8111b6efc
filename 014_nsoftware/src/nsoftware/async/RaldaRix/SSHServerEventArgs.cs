namespace nsoftware.@async.RaldaRix{
	using System.Threading;
	using nsoftware.RaldaRix;

	/// <summary>The event args class for the SSHServer.onConnected event.</summary>
	public class SSHServerConnectedEventArgs : AsyncEventArgs {
		/// <summary>
		/// Charset names the encoding the byte fields are decoded with. Only the classes with byte
		/// fields read it, through their string properties.
		/// </summary>
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal int _StatusCode;
		internal string _Description;
		/// <summary>
		/// The certificate fields are writable, so a handler can pick the client certificate for
		/// this connection while the event runs.
		/// </summary>
		internal int _CertStoreType;
		internal string _CertStore;
		internal string _CertPassword;
		internal string _CertSubject;



		/// <summary>The Server ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>An integer indicating the status of the connection [as sent by the client].</summary>
		public int StatusCode { 
			get { 
				return _StatusCode;
			} 
		}

		/// <summary>A textual description of the connection status.</summary>
		public string Description { 
			get { 
				return _Description;
			} 
		}

		/// <summary>The type of certificate store for <i>CertStore</i>, where <i>CertStore</i> is the name of the certificate store for the client certificate.</summary>
		public int CertStoreType {
			get {
				return _CertStoreType;
        	}
			set {
				_CertStoreType = value;
			}
		}

		/// <summary>The name of the certificate store for the client certificate.</summary>
		public string CertStore {
			get {
				return _CertStore;
        	}
			set {
				_CertStore = value;
			}
		}

		/// <summary>The password for the client certificate (if <i>CertStore</i> requires one).</summary>
		public string CertPassword {
			get {
				return _CertPassword;
        	}
			set {
				_CertPassword = value;
			}
		}

		/// <summary>The subject of the client certificate.</summary>
		public string CertSubject {
			get {
				return _CertSubject;
        	}
			set {
				_CertSubject = value;
			}
		}

		/// <summary>
		/// Every event args class takes the token of the async operation that raised it and passes
		/// it to AsyncEventArgs.
		/// </summary>
		public SSHServerConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onConnectionRequest event.</summary>
	public class SSHServerConnectionRequestEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _Address;
		internal int _Port;
		/// <summary>
		/// Accept is writable, and the component reads the value the handler leaves here; if the
		/// handler does not set it, the field keeps its default of false.
		/// </summary>
		internal bool _Accept;



		/// <summary>The IP address of the connecting party.</summary>
		public string Address { 
			get { 
				return _Address;
			} 
		}

		/// <summary>The TCP port of the connecting party.</summary>
		public int Port { 
			get { 
				return _Port;
			} 
		}

		/// <summary>Whether to accept the incoming connection.</summary>
		public bool Accept {
			get {
				return _Accept;
        	}
			set {
				_Accept = value;
			}
		}

		public SSHServerConnectionRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onDisconnected event.</summary>
	public class SSHServerDisconnectedEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal int _StatusCode;
		internal string _Description;



		/// <summary>The Server ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>An integer indicating the status of the disconnection [as sent by the client].</summary>
		public int StatusCode { 
			get { 
				return _StatusCode;
			} 
		}

		/// <summary>A textual description of the disconnection status.</summary>
		public string Description { 
			get { 
				return _Description;
			} 
		}

		public SSHServerDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onError event.</summary>
	public class SSHServerErrorEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal int _ErrorCode;
		internal string _Description;



		/// <summary>The Server ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>An error code corresponding to the description of the error.</summary>
		public int ErrorCode { 
			get { 
				return _ErrorCode;
			} 
		}

		/// <summary>A textual description of the error.</summary>
		public string Description { 
			get { 
				return _Description;
			} 
		}

		public SSHServerErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onLog event.</summary>
	public class SSHServerLogEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		/// <summary>
		/// Level runs from 0 (None) to 3 (Debug), so a handler can filter by comparing against a
		/// threshold.
		/// </summary>
		internal int _LogLevel;
		internal string _Message;
		internal string _LogType;



		/// <summary>The Server ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The log level for the activity being logged. 0 (None), 1 (Info), 2 (Verbose), 3 (Debug).</summary>
		public int LogLevel { 
			get { 
				return _LogLevel;
			} 
		}

		/// <summary>The logged message.</summary>
		public string Message { 
			get { 
				return _Message;
			} 
		}

		/// <summary>The type of log entry: AUTH, DATA, REKEY, SFTP, or SSH.</summary>
		public string LogType { 
			get { 
				return _LogType;
			} 
		}

		public SSHServerLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelClosed event.</summary>
	public class SSHServerSSHChannelClosedEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The Id of the channel being closed.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		public SSHServerSSHChannelClosedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelDataIn event.</summary>
	public class SSHServerSSHChannelDataInEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;
		/// <summary>
		/// Raw payload bytes. The Data property decodes these with Charset each time it is read, so
		/// binary data may not round-trip through Data.
		/// </summary>
		internal byte[] _DataB;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The Id of the channel receiving the data.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		/// <summary>The data being sent from the client.</summary>
		public byte[] DataB { 
			get { 
				return _DataB;
			} 
		}

		/// <summary>The data being sent from the client.</summary>
		public string Data { 
			get { 
				// Decoded on every read rather than cached, so a caller should keep the string if
				// it needs it repeatedly.
				return CertificateModel.TextConverter.BytesToString(DataB, Charset);
			} 
		}

		public SSHServerSSHChannelDataInEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelEOF event.</summary>
	public class SSHServerSSHChannelEOFEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The Id of the channel received the EOF.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		public SSHServerSSHChannelEOFEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelOpened event.</summary>
	public class SSHServerSSHChannelOpenedEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The ChannelId for this channel.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		public SSHServerSSHChannelOpenedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelOpenRequest event.</summary>
	public class SSHServerSSHChannelOpenRequestEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;
		internal string _Service;
		/// <summary>
		/// For direct-tcpip and forwarded-tcpip this carries the host and port. Parameters gives
		/// the same bytes decoded with Charset.
		/// </summary>
		internal byte[] _ParametersB;
		/// <summary>
		/// Decides whether the channel opens, and is read back after the handler returns.
		/// </summary>
		internal bool _Accept;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The Id of the channel being opened.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		/// <summary>The type of transport requested by the client.</summary>
		public string Service { 
			get { 
				return _Service;
			} 
		}

		/// <summary>Service parameters (host and port for direct-tcpip and forwarded-tcpip).</summary>
		public byte[] ParametersB { 
			get { 
				return _ParametersB;
			} 
		}

		/// <summary>Service parameters (host and port for direct-tcpip and forwarded-tcpip).</summary>
		public string Parameters { 
			get { 
				return CertificateModel.TextConverter.BytesToString(ParametersB, Charset);
			} 
		}

		/// <summary>Whether the channel is accepted.</summary>
		public bool Accept {
			get {
				return _Accept;
        	}
			set {
				_Accept = value;
			}
		}

		public SSHServerSSHChannelOpenRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelReadyToSend event.</summary>
	public class SSHServerSSHChannelReadyToSendEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The Id of the channel ready to send.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		public SSHServerSSHChannelReadyToSendEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelRequest event.</summary>
	public class SSHServerSSHChannelRequestEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;
		internal string _RequestType;
		internal byte[] _PacketB;
		/// <summary>
		/// When the handler sets this true, the library sends back the matching response message
		/// itself.
		/// </summary>
		internal bool _Success;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The Id of the channel receiving the request.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		/// <summary>The type of channel request being sent from the client.</summary>
		public string RequestType { 
			get { 
				return _RequestType;
			} 
		}

		/// <summary>The raw packet being sent from the client.</summary>
		public byte[] PacketB { 
			get { 
				return _PacketB;
			} 
		}

		/// <summary>The raw packet being sent from the client.</summary>
		public string Packet { 
			get { 
				return CertificateModel.TextConverter.BytesToString(PacketB, Charset);
			} 
		}

		/// <summary>Whether the request was successful. If true, the library will automatically send back an appropriate response message.</summary>
		public bool Success {
			get {
				return _Success;
        	}
			set {
				_Success = value;
			}
		}

		public SSHServerSSHChannelRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHChannelRequested event.</summary>
	public class SSHServerSSHChannelRequestedEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _ChannelId;
		internal string _RequestType;
		/// <summary>
		/// Unlike the request event, this class has no Success field, so a handler cannot change
		/// the outcome here.
		/// </summary>
		internal byte[] _PacketB;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The ChannelId for this channel.</summary>
		public string ChannelId { 
			get { 
				return _ChannelId;
			} 
		}

		/// <summary>The type of channel request being sent from the client.</summary>
		public string RequestType { 
			get { 
				return _RequestType;
			} 
		}

		/// <summary>The raw packet being sent from the client.</summary>
		public byte[] PacketB { 
			get { 
				return _PacketB;
			} 
		}

		/// <summary>The raw packet being sent from the client.</summary>
		public string Packet { 
			get { 
				return CertificateModel.TextConverter.BytesToString(PacketB, Charset);
			} 
		}

		public SSHServerSSHChannelRequestedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHServiceRequest event.</summary>
	public class SSHServerSSHServiceRequestEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _Service;
		/// <summary>
		/// Decides whether the requested service is accepted, and is read back after the handler
		/// returns.
		/// </summary>
		internal bool _Accept;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The type of service being requested by the client.</summary>
		public string Service { 
			get { 
				return _Service;
			} 
		}

		/// <summary>Whether to accept the service requested.</summary>
		public bool Accept {
			get {
				return _Accept;
        	}
			set {
				_Accept = value;
			}
		}

		public SSHServerSSHServiceRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHStatus event.</summary>
	public class SSHServerSSHStatusEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _Message;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The contents of the message from the server.</summary>
		public string Message { 
			get { 
				return _Message;
			} 
		}

		public SSHServerSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHTunnelClosed event.</summary>
	public class SSHServerSSHTunnelClosedEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _Address;
		internal int _Port;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The address of the SSH Remote Port Forwarding tunnel being closed.</summary>
		public string Address { 
			get { 
				return _Address;
			} 
		}

		/// <summary>The port of the SSH Remote Port Forwarding tunnel being closed.</summary>
		public int Port { 
			get { 
				return _Port;
			} 
		}

		public SSHServerSSHTunnelClosedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHTunnelRequested event.</summary>
	public class SSHServerSSHTunnelRequestedEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		/// <summary>
		/// Direction is 0 (None), 1 (Remote) or 2 (Local), matching the values listed on the
		/// Direction property.
		/// </summary>
		internal int _Direction;
		internal string _Address;
		internal int _Port;
		internal bool _Accept;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The direction of the port forwarder being opened: 0 (None), 1 (Remote), or 2 (Local).</summary>
		public int Direction { 
			get { 
				return _Direction;
			} 
		}

		/// <summary>The tunnel address being requested.</summary>
		public string Address { 
			get { 
				return _Address;
			} 
		}

		/// <summary>The tunnel port being requested.</summary>
		public int Port {
			get {
				return _Port;
        	}
			// Port is writable here, unlike in the other events, so a handler can change the port
			// the tunnel uses before accepting it.
			set {
				_Port = value;
			}
		}

		/// <summary>Whether to accept the tunnel.</summary>
		public bool Accept {
			get {
				return _Accept;
        	}
			set {
				_Accept = value;
			}
		}

		public SSHServerSSHTunnelRequestedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}

	/// <summary>The event args class for the SSHServer.onSSHUserAuthRequest event.</summary>
	public class SSHServerSSHUserAuthRequestEventArgs : AsyncEventArgs {
		internal string Charset;
		//Wrapper events class
		internal string _ConnectionId;
		internal string _User;
		internal string _Service;
		internal string _AuthMethod;
		internal string _AuthParam;
		internal bool _Accept;
		/// <summary>
		/// Accept and PartialSuccess are both writable, and PartialSuccess marks the step as done
		/// while asking for further authentication.
		/// </summary>
		internal bool _PartialSuccess;
		/// <summary>
		/// Comma-separated method list sent back when the current method is denied or
		/// PartialSuccess is set true.
		/// </summary>
		internal string _AvailableMethods;
		/// <summary>
		/// KeyAlgorithm applies only when AuthMethod is "publickey".
		/// </summary>
		internal string _KeyAlgorithm;



		/// <summary>The ConnectionId for this connection.</summary>
		public string ConnectionId { 
			get { 
				return _ConnectionId;
			} 
		}

		/// <summary>The authenticating user's name.</summary>
		public string User { 
			get { 
				return _User;
			} 
		}

		/// <summary>The requested service.</summary>
		public string Service { 
			get { 
				return _Service;
			} 
		}

		/// <summary>The authentication method.</summary>
		public string AuthMethod { 
			get { 
				return _AuthMethod;
			} 
		}

		/// <summary>The contents of <i>AuthMethod</i>, specific to the authentication method used.</summary>
		public string AuthParam { 
			get { 
				return _AuthParam;
			} 
		}

		/// <summary>Whether to accept the authentication request.</summary>
		public bool Accept {
			get {
				return _Accept;
        	}
			set {
				_Accept = value;
			}
		}

		/// <summary>Whether to accept the authentication as a partial success.</summary>
		public bool PartialSuccess {
			get {
				return _PartialSuccess;
        	}
			set {
				_PartialSuccess = value;
			}
		}

		/// <summary>A comma-separated list of authentication methods supported by the client in the event that the current authentication method is denied or <i>PartialSuccess</i> is set to true.</summary>
		public string AvailableMethods {
			get {
				return _AvailableMethods;
        	}
			set {
				_AvailableMethods = value;
			}
		}

		/// <summary>The key algorithm associated with the user's public key, used when <i>AuthMethod</i> is "publickey"</summary>
		public string KeyAlgorithm { 
			get { 
				return _KeyAlgorithm;
			} 
		}

		public SSHServerSSHUserAuthRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
	}


}
