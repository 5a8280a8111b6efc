using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer {
	////////////////////////////////////////////////////////////////////////////////
	// SshConnectionBase
	//

	internal partial class SshConnectionBase : BaseConnection, IKeyOperations {
		/// <summary>
		/// Handles the address part of a SOCKS5 reply. The address type picks how many more bytes
		/// must be read before the reply is complete, and an unknown type raises a firewall error
		/// that quotes the raw request.
		/// </summary>
		private void AppendAddressPart(byte addressType, byte firstByte)  {
			int remaining;
			string part;

			switch (addressType) {
				case 1: //ipv4
					part = (firstByte & 0xFF).ToString() + ".";
					// The 4-byte IPv4 address has one byte already consumed, which leaves 3
					// address bytes plus the 2-byte port, so 5 more bytes are needed.
					remaining = 5;
					break;

				case 3: //domain name
					part = "";
					// For a domain name the first byte is the name length, so the remaining count
					// is that length plus the 2-byte port. For example, a length of 11 needs 13
					// more bytes. The byte cast wraps a length of 254 or 255 to 0 or 1.
					remaining = (byte)(firstByte + 2);
					break;

				case 4: //ipv6
					part = StringHelper._3BB(firstByte) + ":";
					// The 16-byte IPv6 address has one byte already consumed, which leaves 15
					// address bytes plus the 2-byte port, so 17 more bytes are needed.
					remaining = 17;
					break;

				default:
					throw new SshException(FirewallErrorCode, "Firewall error. " + StringHelper._FTA(rawRequest) + ".");
			}

			if (traceEnabled) {
				// The partial address text is kept only when tracing is on, so that the full
				// address can be logged once the remaining bytes arrive.
				pendingMessage = part;
			}

			// The phase is advanced before the read is requested, so that the bytes which arrive
			// are parsed as the rest of the address.
			nextPhase = 4;
			Transport._sBD(remaining);
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendState))]
		private Task SendAsync(byte []data) {
			SendState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Data = data;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ConnectSendState))]
		private Task SendFramedAsync(byte []data, bool flush)  {
			ConnectSendState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Buffer = data;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ConnectSendState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		private void SendInitialPayload() {
			Transport._gwf(initialPayload);
			Transport._sBD(initialLength);
			Transport._3Vd(deferFlush);
		}

		protected internal virtual void OnSessionChanged(object session) {
		}

		[AsyncStateMachine(typeof(SshConnectionBase.HandleErrorState))]
		internal Task HandleErrorAsync(SshException error) {
			HandleErrorState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<HandleErrorState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		public override void ReportException(Exception e)  {
			// When the transport reports true for a non-null exception, the exception is swallowed
			// and the base report is skipped. Null exceptions are always passed to the base class.
			if (e != null && Transport != null && Transport._yDB()) {
				return;
			}

			base.ReportException(e);
		}

		[AsyncStateMachine(typeof(SshConnectionBase.WriteDataState))]
		internal Task WriteDataAsync(byte []data, bool flush)  {
			WriteDataState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Data = data;
			stateMachine_.Flush = flush;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<WriteDataState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ReceiveDataState))]
		protected internal virtual Task ReceiveDataAsync(byte []data) {
			ReceiveDataState stateMachine_;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ReceiveDataState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.NotifyErrorState))]
		internal Task NotifyErrorAsync(SshException error) {
			NotifyErrorState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.State = -1;
			// Only the error is captured here; the sender and args passed to
			// RaiseStatusWithFlagAsync are not stored in the state machine.
			stateMachine_.Builder.Start<NotifyErrorState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ShutdownWithErrorState))]
		internal Task ShutdownWithErrorAsync(SshException error)  {
			ShutdownWithErrorState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ShutdownWithErrorState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.FinishPendingState))]
		internal Task FinishPendingAsync()  {
			FinishPendingState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<FinishPendingState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		internal void ClearHandshakePending() {
			HandshakePending = false;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.CanReadState))]
		private Task<bool> CanReadAsync(int timeout) {
			CanReadState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder<bool>.Create();
			stateMachine_.Owner = this;
			stateMachine_.Timeout = timeout;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<CanReadState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.NegotiateState))]
		private Task NegotiateAsync() {
			NegotiateState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<NegotiateState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		public void ValidateSslSettings() {
			if (!LicenseChecker._46c && SslProvider == 1) {
				throw new SshException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
			}

			// The value 12288 is a two-bit mask and both bits must be set. This check only runs
			// for SSLProvider 1.
			if (SslProvider == 1 && (this._3XC() & 12288) == 12288 && (_ml & 2) == 2) {
				string message = "TLS1.3 is not supported on the current version of Windows.";

				// When allowTls13 is set, the unsupported TLS 1.3 combination is tolerated and no
				// exception is thrown.
				if (!allowTls13) {
					throw new SshException(202, message);
				}
			}
		}

		private bool GetCachedTls13Support()  {
			// The result is cached process-wide in a static field, where a negative value means it
			// has not been computed yet. The OS check therefore runs at most once per process,
			// apart from races, which only repeat the same check.
			if (LicenseChecker._6jE < 0) {
				LicenseChecker._6jE = CheckWindowsTls13() ? 1 : 0;
			}

			return (LicenseChecker._6jE > 0);
		}

		public bool CheckWindowsTls13() {
			if (!LicenseChecker._gLc()) {
				return false;
			}

			bool isServer = KeyProvider._aQb();
			int []version = KeyProvider._zwF();
			// TLS 1.3 needs major version 10 or later, and the build threshold depends on whether
			// this is a server edition: build 20348 or later for servers and 22000 or later for
			// clients.
			return version[0] >= 10 && ((isServer && version[2] >= 20348) || (!isServer && version[2] >= 22000));
		}

		protected internal void ValidateProtocols() {
			ValidateSslSettings();

			// The SSL 2.0 and 3.0 checks run only for proxy type 1 when the extra condition holds.
			// The combined message is checked first so that a caller with both protocols enabled
			// sees one error that names both.
			if (ProxyType == 1 && _Yhe()) {
				if ((EnabledProtocols & 48) != 0 && (EnabledProtocols & 12) != 0) {
					throw new SshException(278, "Unsupported SSL protocols enabled: SSL 3.0, SSL 2.0");
				}

				if ((EnabledProtocols & 48) != 0) {
					throw new SshException(278, "Unsupported SSL protocol enabled: SSL 3.0");
				}

				if ((EnabledProtocols & 12) != 0) {
					throw new SshException(278, "Unsupported SSL protocol enabled: SSL 2.0");
				}
			}
		}

		public static void ValidateCipherSuites(bool useInternal, string suites) {
			// A lone "*" (ignoring surrounding whitespace) means all suites, so validation is
			// skipped. A null suites string throws on Trim before this point.
			if (StringHelper._i4e(suites.Trim(), "*")) {
				return;
			}

			string []names = StringHelper._25c(suites, ";", true);

			for (int i = 0; i < names.Length; i++) {
				bool valid = true;

				if (useInternal) {
					// With the internal implementation, a suite is valid when its lookup returns a
					// positive id.
					valid = TlsKeyDerivation._KdF(names[i], LicenseChecker._Kqf) > 0;

				} else {
					// The system provider path is only available on supported platforms and throws
					// on any other runtime. It is checked per name, so an empty list never throws.
					if (!LicenseChecker._gLc()) {
						throw new SshException(_3Kb, "Functionality not available on " + RuntimeInfo._nnC() + ".");
					}

					UInt32 id = 0;
					// Names are upper-cased before lookup, so the system path matches suite names
					// without regard to case.
					valid = _vEb(names[i].ToUpper(), ref id);
				}

				if (!valid) {
					throw new SshException(202, "Invalid SSLEnabledCipherSuites Value: " + names[i] + ".");
				}
			}
		}

		[AsyncStateMachine(typeof(SshConnectionBase.DisposeSessionState))]
		private Task DisposeSessionAsync() {
			DisposeSessionState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<DisposeSessionState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ShutdownState))]
		private Task ShutdownAsync() {
			ShutdownState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ShutdownState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendAlertsState))]
		protected internal virtual Task SendAlertsAsync() {
			SendAlertsState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendAlertsState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.WriteSegmentState))]
		private Task WriteSegmentAsync(byte []buffer, int offset, int count, bool flush) {
			WriteSegmentState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Buffer = buffer;
			stateMachine_.Offset = offset;
			stateMachine_.Count = count;
			stateMachine_.Flush = flush;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<WriteSegmentState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ReadNextRecordState))]
		public override Task ReadNextRecordAsync() {
			ReadNextRecordState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ReadNextRecordState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendRequestState))]
		internal Task SendRequestAsync(string request)  {
			SendRequestState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Request = request;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendRequestState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		public virtual void OnClosed() {
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ImportKeyState))]
		public virtual Task ImportKey(string keyData, CancellationToken cancellationToken) {
			ImportKeyState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.KeyData = keyData;
			stateMachine_.CancellationToken = cancellationToken;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ImportKeyState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendClientHelloState))]
		internal Task SendClientHelloAsync(byte []data, string name, string value, string extra, bool []flags)  {
			SendClientHelloState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Data = data;
			stateMachine_.Name = name;
			stateMachine_.Value = value;
			stateMachine_.Extra = extra;
			stateMachine_.Flags = flags;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendClientHelloState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ExportKeyState))]
		public virtual Task ExportKey(byte []data, string name, string value, string extra, bool []flags, CancellationToken cancellationToken)  {
			ExportKeyState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Data = data;
			stateMachine_.Name = name;
			stateMachine_.Value = value;
			stateMachine_.Extra = extra;
			stateMachine_.Flags = flags;
			stateMachine_.CancellationToken = cancellationToken;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ExportKeyState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		public virtual void HandleConnectionCompleted(SshException error) {
			// When _2He is set and differs from the value now returned by CollectionHelper._pcC(),
			// completion is not handled here. The error is recorded and alerts are sent instead,
			// and the state is left unchanged.
			if (_2He != null && CollectionHelper._pcC() != _2He) {
				errorSink._F8A(error);
				TaskHelper._F2(SendAlertsAsync());
				return;
			}

			// The counter is raised for the duration of completion handling and lowered in
			// finally, so _PHc and other code can tell that handling is in progress even if an
			// exception escapes.
			Interlocked.Increment(ref reentrancyCount);

			try {
				if (error == null) {
					TaskHelper._F2(LogEventAsync("SSL handshake complete.", _tRF));

					if (Transport._nqc() != null) {
						object context = Transport._nqc()._KJD();

						// A new context replaces the active one only when it differs from the last
						// one seen, and the old one is disposed if it is disposable. Seeing the
						// same context again therefore never disposes the live one.
						if (context != null && (!context.Equals(lastContext))) {
							if (activeContext is IDisposable) {
								((IDisposable)activeContext).Dispose();
							}

							activeContext = context;
						}

						lastContext = context;
					}

				} else {
					ReportException(error);
					TaskHelper._F2(LogEventAsync("SSL connection broken.", _tRF));

					try {
						// Failures while tearing down after a broken connection are ignored, so
						// that the error report and state update below still run.
						TaskHelper._F2(_EKA(false, false));
					} catch (SshException) {
					}
				}

				// An error is always forwarded. On success, a message is sent only when the
				// connection is in state 2.
				if (connectionState == 2 || error != null) {
					TaskHelper._F2(SendErrorAsync(error));
				}

				// The handshake is marked finished whether it succeeded or failed.
				HandshakeState = 3;
			} finally {
				Interlocked.Decrement(ref reentrancyCount);
				_PHc();
			}
		}

		internal void ResetHandshakeState() {
			HandshakeState = 0;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendStatusState))]
		internal Task SendStatusAsync(SshException error, object sender, object args) {
			SendStatusState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.Sender = sender;
			stateMachine_.Args = args;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendStatusState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.RaiseStatusState))]
		internal Task RaiseStatusAsync(SshException error, object sender, object args) {
			RaiseStatusState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.Sender = sender;
			stateMachine_.Args = args;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<RaiseStatusState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.RaiseStatusWithFlagState))]
		internal Task RaiseStatusWithFlagAsync(SshException error, object sender, object args, bool flag)  {
			RaiseStatusWithFlagState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<RaiseStatusWithFlagState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.FlushOutputState))]
		private Task FlushOutputAsync() {
			FlushOutputState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<FlushOutputState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ConnectThroughProxyState))]
		public virtual Task ConnectThroughProxyAsync(string host, string user, string []args) {
			ConnectThroughProxyState stateMachine_;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ConnectThroughProxyState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.LogEventState))]
		public Task LogEventAsync(string message, SshException error)  {
			LogEventState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Message = message;
			stateMachine_.Error = error;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<LogEventState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendErrorState))]
		public Task SendErrorAsync(SshException error)  {
			SendErrorState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendErrorState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.HandleFailureState))]
		public Task HandleFailureAsync(SshException error) {
			HandleFailureState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Error = error;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<HandleFailureState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendSocksReplyState))]
		public virtual Task SendSocksReplyAsync(int code, string message)  {
			SendSocksReplyState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Code = code;
			stateMachine_.Message = message;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendSocksReplyState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendConnectRequestState))]
		public virtual Task SendConnectRequestAsync(string host, int port, string user, string password, CancellationToken cancellationToken) {
			SendConnectRequestState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Host = host;
			stateMachine_.Port = port;
			stateMachine_.User = user;
			stateMachine_.CancellationToken = cancellationToken;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendConnectRequestState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendDataState))]
		public virtual Task SendDataAsync(byte []data, bool flush)  {
			SendDataState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Data = data;
			stateMachine_.Flush = flush;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendDataState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendPacketState))]
		public virtual Task SendPacketAsync(int type, byte []payload) {
			SendPacketState stateMachine_;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendPacketState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.ConnectRequestState))]
		public override Task ConnectRequestAsync(int code, string message, CancellationToken cancellationToken)  {
			ConnectRequestState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Code = code;
			stateMachine_.Message = message;
			stateMachine_.CancellationToken = cancellationToken;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ConnectRequestState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		public override void LogProtocolMessage(int level, string message) {
			if (logger != null) {
				TaskHelper._F2(logger.RequestSubsystemAsync(level, message, _wkc()));
			}
		}

		[AsyncStateMachine(typeof(SshConnectionBase.DrainReceiveBufferState))]
		public virtual Task DrainReceiveBufferAsync()  {
			DrainReceiveBufferState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<DrainReceiveBufferState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendUserAuthState))]
		public virtual Task SendUserAuthAsync(int code, string user) {
			SendUserAuthState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Code = code;
			stateMachine_.User = user;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendUserAuthState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshConnectionBase.SendAuthDataState))]
		public virtual Task SendAuthDataAsync(int code, string user, string data, CancellationToken cancellationToken) {
			SendAuthDataState stateMachine_;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<SendAuthDataState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		public virtual void OnProxyResponse(int code, string host, string message) {
		}

		/// <summary>
		/// The array is indexed by the SOCKS5 reply code. Index 0 (success) has no message, and
		/// codes 1 to 8 map to the listed failures.
		/// </summary>
		private static string []socksErrorMessages = new string []{"", "General SOCKS server failure.", "Connection not allowed by ruleset.", "Network unreachable.", "Host unreachable.", "Connection refused.", "TTL expired.", "Command not supported.", "Address type not supported."};
		/// <summary>
		/// The array is indexed by the SOCKS4 rejection reason, offset so that 1 to 3 map to the
		/// listed reasons. Index 0 is unused.
		/// </summary>
		private static string []identdErrorMessages = new string []{"", "Request rejected or failed.", "Request rejected because SOCKS server cannot connect to identd on the client.", "Request rejected because the client program and identd report different user-ids."};

		[System.Diagnostics.DebuggerHiddenAttribute()]
		private Task WaitForStatusAsync(int status) {
			return base._gAf(status);
		}

		[System.Diagnostics.DebuggerHiddenAttribute()]
		private Task<string> GetReplyTextAsync(OptionReader reader) {
			return base._UUD(reader);
		}

		[StructLayout(LayoutKind.Auto)]
		struct BufferFlushState : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public SshConnectionBase Owner;
			public byte []Buffer;
			public int Flags;
			ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

			void IAsyncStateMachine.MoveNext()  {
				int num = State;
				SshConnectionBase @this = Owner;

				try {
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

					if (num != 0) {
						// The whole buffer is sent, with a fixed 64 KiB (0x10000) as the last
						// argument.
						awaiter = @this._Lib(Buffer, 0, Buffer.Length, Flags, 0x10000).ConfigureAwait(false).GetAwaiter();

						if (!awaiter.IsCompleted) {
							num = (State = 0);
							Awaiter = awaiter;
							Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, BufferFlushState>(ref awaiter, ref this);
							return;
						}

					} else {
						awaiter = Awaiter;
						Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = (State = -1);
					}

					awaiter.GetResult();
				} catch (Exception exception) {
					State = -2;
					Builder.SetException(exception);
					return;
				}

				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		struct SegmentSendState : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public SshConnectionBase Owner;
			public byte []Buffer;
			public int Offset;
			public int Count;
			public int Flags;
			ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

			void IAsyncStateMachine.MoveNext()  {
				int num = State;
				SshConnectionBase @this = Owner;

				try {
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

					if (num != 0) {
						awaiter = @this._Lib(Buffer, Offset, Count, Flags, 0x10000).ConfigureAwait(false).GetAwaiter();

						if (!awaiter.IsCompleted) {
							num = (State = 0);
							Awaiter = awaiter;
							Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, SegmentSendState>(ref awaiter, ref this);
							return;
						}

					} else {
						awaiter = Awaiter;
						Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = (State = -1);
					}

					awaiter.GetResult();
				} catch (Exception exception) {
					State = -2;
					Builder.SetException(exception);
					return;
				}

				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		struct TailSendState : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public SshConnectionBase Owner;
			public byte []Buffer;
			public int Offset;
			public int Flags;
			ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

			void IAsyncStateMachine.MoveNext()  {
				int num = State;
				SshConnectionBase @this = Owner;

				try {
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

					if (num != 0) {
						// Unlike the other senders, this one passes Offset and Flags as the fourth
						// and fifth arguments.
						awaiter = @this._Lib(Buffer, 0, Buffer.Length, Offset, Flags).ConfigureAwait(false).GetAwaiter();

						if (!awaiter.IsCompleted) {
							num = (State = 0);
							Awaiter = awaiter;
							Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, TailSendState>(ref awaiter, ref this);
							return;
						}

					} else {
						awaiter = Awaiter;
						Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = (State = -1);
					}

					awaiter.GetResult();
				} catch (Exception exception) {
					State = -2;
					Builder.SetException(exception);
					return;
				}

				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		partial struct ChunkedWriteState : IAsyncStateMachine {
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public SshConnectionBase Owner;
			public int Remaining;
			public int ChunkSize;
			public byte []Buffer;
			public int Offset;
			public int Flags;
			int ChunkLength;
			ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

			void IAsyncStateMachine.MoveNext()  {
				int num = State;
				SshConnectionBase @this = Owner;

				try {
					bool resuming = (num == 0);

					// This method writes the buffer in pieces of at most ChunkSize bytes until
					// Remaining reaches zero. When Remaining starts at zero or below, nothing is
					// sent. ChunkSize must be positive, or the loop never advances.
					while (resuming || Remaining > 0) {
						ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

						if (resuming) {
							awaiter = Awaiter;
							Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
							num = (State = -1);
							resuming = false;

						} else {
							// The connection state is checked before every chunk, so a disconnect
							// partway through stops the write with an error. Chunks already sent
							// are not rolled back.
							if (@this.connectionState != 2) {
								throw new SshException(_uXA, "Action impossible while not connected.");
							}

							// For example, with 100000 bytes and a chunk size of 65536, the first
							// chunk is 65536 bytes and the second is 34464 bytes.
							int num2 = (Remaining > ChunkSize) ? ChunkSize : Remaining;

							// The chunk length is stored in a field so that the offset and
							// remaining count can still be advanced after resuming from an await.
							ChunkLength = num2;
							awaiter = @this.Transport._Xnc(Buffer, Offset, ChunkLength, Flags).ConfigureAwait(false).GetAwaiter();

							if (!awaiter.IsCompleted) {
								num = (State = 0);
								Awaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, ChunkedWriteState>(ref awaiter, ref this);
								return;
							}
						}

						awaiter.GetResult();
						// Offset and Remaining are advanced only after the chunk's send has
						// completed, so a failed send leaves them pointing at that chunk.
						Offset += ChunkLength;
						Remaining -= ChunkLength;
					}

				} catch (Exception exception) {
					State = -2;
					Builder.SetException(exception);
					return;
				}

				State = -2;
				Builder.SetResult();
			}
		}
	}
}
