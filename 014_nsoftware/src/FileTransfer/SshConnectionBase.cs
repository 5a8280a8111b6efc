/*
 * Takes a connection from its socket through an optional firewall or proxy negotiation into the
 * connected state, then carries the protocol above and the end of the TLS handshake.
 * connectionState is 1 while the proxy is negotiated, 2 once the tunnel is open or no firewall is
 * set, and 0 after ShutdownAsync or ShutdownWithErrorAsync. Framed output queued in pendingOutput
 * during state 1 goes out through FlushOutputAsync when the tunnel opens. Handshake results that
 * arrive on another context are parked in errorSink and taken up by FinishPendingAsync. Events are
 * forwarded to sslEvents and logger, and application data is split into chunks by explicit
 * IAsyncStateMachine structs.
 */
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
		/// Handles the first address byte of a reply and sets how many bytes the transport should
		/// read next. For IPv4 that byte is one of four, so 5 covers the three address bytes left
		/// plus a two-byte port. For IPv6 it is one of sixteen, so 17 is fifteen plus two. For a
		/// domain it is the name length, plus two for the port.
		/// </summary>
		private void AppendAddressPart(byte addressType, byte firstByte)  {
			int remaining;
			string part;

			switch (addressType) {
				case 1: //ipv4
					part = (firstByte & 0xFF).ToString() + ".";
					remaining = 5;
					break;

				case 3: //domain name
					part = "";
					// The byte cast wraps: a length of 254 gives 0 and 255 gives 1.
					remaining = (byte)(firstByte + 2);
					break;

				case 4: //ipv6
					part = StringHelper.ToHex(firstByte) + ":";
					remaining = 17;
					break;

				default:
					// Any other address type ends the negotiation, and the message carries the raw
					// request in hex.
					throw new SshException(FirewallErrorCode, "Firewall error. " + StringHelper.ToHex(rawRequest) + ".");
			}

			if (traceEnabled) {
				// Only kept when tracing, so the address text is built up for the log only in that
				// case.
				pendingMessage = part;
			}

			nextPhase = 4;
			Transport.SetMaxLineLength(remaining);
		}

		private async Task SendAsync(byte []data) {
			// Raw bytes to the proxy during the negotiation.
			await Transport.WriteBytesAsync(data).ConfigureAwait(false);
		}

		private async Task SendFramedAsync(byte []data, bool flush) {
			// Bytes of the protocol above: while the firewall is still negotiated they wait in
			// pendingOutput and FlushOutputAsync sends them once the tunnel is open.
			if (connectionState == 1) {
				// The lock pairs with FlushOutputAsync, so bytes are not appended while the buffer
				// is being copied and cleared.
				lock (pendingOutput) {
					pendingOutput.Write(data, 0, data.Length);
				}
				return;
			}
			await Transport.WriteBytesAsync(data).ConfigureAwait(false);
		}

		private void SendInitialPayload() {
			// Applies the stored terminator, length and mode to the transport in one place, so
			// they take effect together.
			Transport.SetLineTerminator(initialPayload);
			Transport.SetMaxLineLength(initialLength);
			Transport.SetLineMode(deferFlush);
		}

		protected internal virtual void OnSessionChanged(object session) {
		}

		internal async Task HandleErrorAsync(SshException error) {
			// ReportError: an error that does not end the current call goes to the Error event,
			// unless the transport is already being torn down.
			if (error != null && Transport.IsConnectionClosing()) {
				return;
			}
			await NotifyErrorAsync(error).ConfigureAwait(false);
		}

		public override void ReportException(Exception e)  {
			// Transport is checked for null here, unlike in HandleErrorAsync, because this
			// override can be reached before a transport exists.
			if (e != null && Transport != null && Transport.IsConnectionClosing()) {
				return;
			}

			base.ReportException(e);
		}

		internal async Task WriteDataAsync(byte []data, bool flush) {
			// Sends the whole array, so the connected check and chunking in WriteSegmentAsync
			// apply to it.
			await WriteSegmentAsync(data, 0, data.Length, flush).ConfigureAwait(false);
		}

		protected internal virtual async Task ReceiveDataAsync(byte []data) {
		}

		internal async Task NotifyErrorAsync(SshException error) {
			await OnErrorWithTokenAsync(error.GetCode(), error.GetMessage(), GetCancellationToken()).ConfigureAwait(false);
		}

		internal async Task ShutdownWithErrorAsync(SshException error) {
			// The connection ends because of the error: the socket is dropped and Disconnected
			// carries the error's code and text.
			connectionState = 0;
			Transport.ResetConnection();
			await OnErrorAsync(error.GetCode(), error.GetMessage()).ConfigureAwait(false);
		}

		internal async Task FinishPendingAsync() {
			// A handshake result that arrived on another task is taken over by the waiting
			// operation: the kept error is thrown here.
			HandshakePending = false;
			// The error check comes before the flush, so queued output is not sent when the
			// handshake failed.
			SshException error = errorSink.Take();
			if (error != null) {
				throw error;
			}
			await FlushOutputAsync().ConfigureAwait(false);
		}

		internal void ClearHandshakePending() {
			HandshakePending = false;
		}

		private async Task<bool> CanReadAsync(int timeout) {
			// Waits up to timeout milliseconds for data to arrive.
			long deadline = Clock.Now() + timeout;
			while (IsConnected()) {
				if (Transport.GetBufferedInputLength() > 0) {
					return true;
				}
				if (Clock.Now() >= deadline) {
					break;
				}
				await Transport.WaitForDataAsync().ConfigureAwait(false);
			}
			// A final look catches data that arrived just as the loop ended through disconnect or
			// deadline.
			return Transport.GetBufferedInputLength() > 0;
		}

		private async Task NegotiateAsync() {
			await StartFirewallAsync().ConfigureAwait(false);
		}

		public void ValidateSslSettings() {
			// Both checks throw 202. The second applies only when TLS 1.3 is requested and
			// allowTls13 is off.
			if (!LicenseChecker._46c && SslProvider == 1) {
				throw new SshException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
			}

			if (SslProvider == 1 && (this.GetEnabledProtocols() & 12288) == 12288 && (_ml & 2) == 2) {
				string message = "TLS1.3 is not supported on the current version of Windows.";

				if (!allowTls13) {
					throw new SshException(202, message);
				}
			}
		}

		private bool GetCachedTls13Support()  {
			// A negative value means not yet computed. The result is cached in a static field, so
			// every connection shares the first answer.
			if (LicenseChecker._6jE < 0) {
				LicenseChecker._6jE = CheckWindowsTls13() ? 1 : 0;
			}

			return (LicenseChecker._6jE > 0);
		}

		public bool CheckWindowsTls13() {
			if (!LicenseChecker._gLc()) {
				return false;
			}

			bool isServer = KeyProvider.IsWindowsServer();
			int []version = KeyProvider.GetOSVersion();
			// version[0] is compared with 10 and version[2] with a build threshold that differs
			// for server and client. For example, a client at 10 with build 19045 gives false.
			return version[0] >= 10 && ((isServer && version[2] >= 20348) || (!isServer && version[2] >= 22000));
		}

		protected internal void ValidateProtocols() {
			// The general SSL settings are checked first, so their error wins over the protocol
			// errors below.
			ValidateSslSettings();

			if (ProxyType == 1 && _Yhe()) {
				// The combined case is tested before the two single ones, so enabling both groups
				// reports both names in one message.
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
			// A lone "*", ignoring case and surrounding spaces, accepts every suite without
			// checking names.
			if (StringHelper.EqualsIgnoreCase(suites.Trim(), "*")) {
				return;
			}

			// Names are checked one by one, and the first unknown name stops validation with error
			// 202.
			string []names = StringHelper.Split(suites, ";", true);

			for (int i = 0; i < names.Length; i++) {
				bool valid = true;

				if (useInternal) {
					// Internal names are valid when they map to an id above zero.
					valid = TlsKeyDerivation.IdFromName(names[i], LicenseChecker._Kqf) > 0;

				} else {
					if (!LicenseChecker._gLc()) {
						throw new SshException(ErrorUnsupported, "Functionality not available on " + RuntimeInfo.GetOsDescription() + ".");
					}

					UInt32 id = 0;
					// The platform lookup is made with the name in upper case.
					valid = TryGetCipherSuiteId(names[i].ToUpper(), ref id);
				}

				if (!valid) {
					throw new SshException(202, "Invalid SSLEnabledCipherSuites Value: " + names[i] + ".");
				}
			}
		}

		private async Task DisposeSessionAsync() {
			// The proxy has opened the tunnel: the connection is up and the protocol above starts.
			if (traceEnabled) {
				await LogEventAsync("Firewall negotiation complete.", null).ConfigureAwait(false);
			}
			// The state moves to 2 before the flush, so later SendFramedAsync calls write straight
			// to the transport instead of queuing into a buffer that has already been drained.
			connectionState = 2;
			receiveBuffer.Clear();
			challengeBuffer.Clear();
			if (ntlm != null) {
				ntlm.Dispose();
				ntlm = null;
			}
			// Queued bytes are sent before Connected is announced, so they precede anything a
			// handler writes in response.
			await FlushOutputAsync().ConfigureAwait(false);
			await AnnounceConnectedAsync(0, "OK").ConfigureAwait(false);
		}

		private async Task ShutdownAsync() {
			connectionState = 0;
			await Transport.CloseAsync(false, false).ConfigureAwait(false);
		}

		protected internal virtual async Task SendAlertsAsync() {
			// Wakes the operation that waits for a completion made on another task.
			errorSink.Signal();
			await Task.CompletedTask.ConfigureAwait(false);
		}

		private async Task WriteSegmentAsync(byte []buffer, int offset, int count, bool flush) {
			if (connectionState != 2) {
				throw new SshException(ErrorNotConnected, "Action impossible while not connected.");
			}
			// Data goes out in chunks of at most 0x10000 bytes, and flush becomes flag 1 or 0.
			await WriteChunkedAsync(buffer, offset, count, flush ? 1 : 0, 0x10000).ConfigureAwait(false);
		}

		public override async Task ReadNextRecordAsync() {
			// The socket is connected: a firewall is negotiated first, otherwise the connection is
			// announced at once.
			FirewallSettings firewall = GetFirewall();
			if (firewall != null && firewall.FirewallType != 0) {
				// The proxy's replies are delivered to the negotiation as they arrive, until the
				// tunnel is open or the connection is dropped.
				bool wasReceiving = Transport.IsReceiving();
				Transport.SetReceiving(true);
				try {
					await NegotiateAsync().ConfigureAwait(false);
					// The negotiation advances as replies are read. This loop only waits until it
					// leaves state 1 or the socket closes.
					while (connectionState == 1 && Transport.IsConnected()) {
						await Transport.WaitForDataAsync().ConfigureAwait(false);
					}
				} finally {
					Transport.SetReceiving(wasReceiving);
				}
				if (connectionState != 2) {
					throw new SshException(FirewallErrorCode, "Firewall error: the connection was closed during the firewall negotiation.");
				}
				return;
			}
			connectionState = 2;
			await AnnounceConnectedAsync(0, "OK").ConfigureAwait(false);
		}

		internal async Task SendRequestAsync(string request) {
			if (traceEnabled) {
				// Line breaks are replaced with spaces only in the log text; the bytes sent keep
				// them.
				await LogEventAsync("Sending firewall request: " + request.Replace("\r\n", " "), null).ConfigureAwait(false);
			}
			await SendAsync(StringHelper.ToBytes(request)).ConfigureAwait(false);
		}

		public virtual void OnClosed() {
		}

		public virtual async Task ImportKey(string keyData, CancellationToken cancellationToken) {
			// SSLStatus.
			if (sslEvents != null && !ReferenceEquals(sslEvents, this)) {
				await sslEvents.ImportKey(keyData, cancellationToken).ConfigureAwait(false);
			}
		}

		internal async Task SendClientHelloAsync(byte []data, string name, string value, string extra, bool []flags) {
			// SSLServerAuthentication, raised with the operation's token.
			await ExportKey(data, name, value, extra, flags, GetCancellationToken()).ConfigureAwait(false);
		}

		public virtual async Task ExportKey(byte []data, string name, string value, string extra, bool []flags, CancellationToken cancellationToken) {
			// SSLServerAuthentication: flags[0] carries the handler's accept.
			if (sslEvents != null && !ReferenceEquals(sslEvents, this)) {
				// flags is passed by reference, so whatever the handler writes into it is seen by
				// the caller.
				await sslEvents.ExportKey(data, name, value, extra, flags, cancellationToken).ConfigureAwait(false);
			}
		}

		public virtual void HandleConnectionCompleted(SshException error) {
			// When operationContext is set and differs from the value now returned by CollectionHelper.GetCurrentContext(),
			// completion is not handled here. The error is recorded and alerts are sent instead,
			// and the state is left unchanged.
			if (operationContext != null && CollectionHelper.GetCurrentContext() != operationContext) {
				errorSink.SetError(error);
				TaskHelper.Forget(SendAlertsAsync());
				return;
			}

			// The counter is raised for the duration of completion handling and lowered in
			// finally, so WakeHandshakeWaiter and other code can tell that handling is in progress even if an
			// exception escapes.
			Interlocked.Increment(ref reentrancyCount);

			try {
				if (error == null) {
					TaskHelper.Forget(LogEventAsync("SSL handshake complete.", pendingError));

					if (Transport.GetTlsSession() != null) {
						object context = Transport.GetTlsSession().GetContext();

						// A new, non-null TLS context replaces activeContext, and the previous one
						// is disposed if it can be.
						if (context != null && (!context.Equals(lastContext))) {
							if (activeContext is IDisposable) {
								((IDisposable)activeContext).Dispose();
							}

							activeContext = context;
						}

						// lastContext is updated even when the context is null.
						lastContext = context;
					}

				} else {
					ReportException(error);
					TaskHelper.Forget(LogEventAsync("SSL connection broken.", pendingError));

					try {
						// The close is not awaited. The catch only sees exceptions thrown before
						// CloseAsync returns its task.
						TaskHelper.Forget(CloseAsync(false, false));
					} catch (SshException) {
					}
				}

				// On success the connection is announced only if it is already in state 2. Any
				// error always goes on to shutdown.
				if (connectionState == 2 || error != null) {
					TaskHelper.Forget(SendErrorAsync(error));
				}

				// Set before finally, so WakeHandshakeWaiter sees the handshake as finished.
				HandshakeState = 3;
			} finally {
				Interlocked.Decrement(ref reentrancyCount);
				WakeHandshakeWaiter();
			}
		}

		internal void ResetHandshakeState() {
			HandshakeState = 0;
		}

		internal async Task SendStatusAsync(SshException error, object sender, object args) {
			await RaiseStatusAsync(error, sender, args).ConfigureAwait(false);
		}

		internal async Task RaiseStatusAsync(SshException error, object sender, object args) {
			await RaiseStatusWithFlagAsync(error, sender, args, false).ConfigureAwait(false);
		}

		internal async Task RaiseStatusWithFlagAsync(SshException error, object sender, object args, bool flag) {
			// A completion callback: it is handled as the end of the handshake.
			HandleConnectionCompleted(error);
			await Task.CompletedTask.ConfigureAwait(false);
		}

		private async Task FlushOutputAsync() {
			byte[] pending;
			lock (pendingOutput) {
				// The copy is taken under the lock, but the write happens outside it, so other
				// writers are not blocked during network I/O.
				pending = pendingOutput.ToArray();
				pendingOutput.Clear();
			}
			// An empty buffer causes no write.
			if (pending.Length > 0) {
				await Transport.WriteBytesAsync(pending).ConfigureAwait(false);
			}
		}

		public virtual async Task ConnectThroughProxyAsync(string host, string user, string []args) {
		}

		public async Task LogEventAsync(string message, SshException error) {
			// SSLStatus lines; an error, when given, is appended.
			string text = error == null ? message : message + " " + error.GetMessage();
			// Log lines reach handlers through ImportKey with the operation's token.
			await ImportKey(text, GetCancellationToken()).ConfigureAwait(false);
		}

		public async Task SendErrorAsync(SshException error) {
			// The end of the handshake: success announces the connection, an error ends it.
			if (error == null) {
				// The state is set before the announcement, so handlers of Connected can already
				// write.
				connectionState = 2;
				await AnnounceConnectedAsync(0, "OK").ConfigureAwait(false);
				return;
			}
			await ShutdownWithErrorAsync(error).ConfigureAwait(false);
		}

		public async Task HandleFailureAsync(SshException error) {
			// A failure while connecting: the connection is dropped with the error, which the
			// waiting operation then throws.
			errorSink.SetError(error);
			await ShutdownWithErrorAsync(error).ConfigureAwait(false);
		}

		public virtual async Task SendSocksReplyAsync(int code, string message) {
			// Connected.
			if (logger != null) {
				// Each logger forward below does nothing when logger is null.
				await logger.RequestPtyAsync(code, message, GetCancellationToken()).ConfigureAwait(false);
			}
		}

		public virtual async Task SendConnectRequestAsync(string host, int port, string user, string password, CancellationToken cancellationToken) {
			// ConnectionStatus (event, status code, description).
			if (logger != null) {
				await logger.RequestExecAsync(host, port, user, cancellationToken).ConfigureAwait(false);
			}
		}

		public virtual async Task SendDataAsync(byte []data, bool flush) {
			// DataIn.
			if (logger != null) {
				await logger.RequestDataAsync(data, flush, GetCancellationToken()).ConfigureAwait(false);
			}
		}

		public virtual async Task SendPacketAsync(int type, byte []payload) {
		}

		public override async Task ConnectRequestAsync(int code, string message, CancellationToken cancellationToken) {
			// Error.
			if (logger != null) {
				await logger.RequestSubsystemAsync(code, message, cancellationToken).ConfigureAwait(false);
			}
		}

		public override void LogProtocolMessage(int level, string message) {
			if (logger != null) {
				// This override is synchronous, so the forward is started and not awaited.
				TaskHelper.Forget(logger.RequestSubsystemAsync(level, message, GetCancellationToken()));
			}
		}

		public virtual async Task DrainReceiveBufferAsync() {
			// ReadyToSend.
			if (logger != null) {
				await logger.RequestEofAsync(GetCancellationToken()).ConfigureAwait(false);
			}
		}

		public virtual async Task SendUserAuthAsync(int code, string user) {
			// Disconnected.
			if (logger != null) {
				await logger.RequestSignalAsync(code, user, GetCancellationToken()).ConfigureAwait(false);
			}
		}

		public virtual async Task SendAuthDataAsync(int code, string user, string data, CancellationToken cancellationToken) {
		}

		public virtual void OnProxyResponse(int code, string host, string message) {
		}

		/// <summary>
		/// Entry 0 is empty, so a reply code n maps straight to entry n: 1 to 8 for the first
		/// table, 1 to 3 for the second.
		/// </summary>
		private static string []socksErrorMessages = new string []{"", "General SOCKS server failure.", "Connection not allowed by ruleset.", "Network unreachable.", "Host unreachable.", "Connection refused.", "TTL expired.", "Command not supported.", "Address type not supported."};
		private static string []identdErrorMessages = new string []{"", "Request rejected or failed.", "Request rejected because SOCKS server cannot connect to identd on the client.", "Request rejected because the client program and identd report different user-ids."};

		[System.Diagnostics.DebuggerHiddenAttribute()]
		private Task WaitForStatusAsync(int status) {
			// A thin pass-through to the base class.
			return base.CheckIdleTimeoutAsync(status);
		}

		[System.Diagnostics.DebuggerHiddenAttribute()]
		private Task<string> GetReplyTextAsync(OptionReader reader) {
			return base.GetOrSetConfigAsync(reader);
		}

		[StructLayout(LayoutKind.Auto)]
		struct BufferFlushState : IAsyncStateMachine {
			/// <summary>
			/// State is -1 while running, 0 while suspended on Awaiter, and -2 once finished. The
			/// same scheme is used by the other structs below.
			/// </summary>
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
						// Writes the whole Buffer from offset 0 in chunks of 0x10000, with Flags
						// passed through.
						awaiter = @this.WriteChunkedAsync(Buffer, 0, Buffer.Length, Flags, 0x10000).ConfigureAwait(false).GetAwaiter();

						if (!awaiter.IsCompleted) {
							num = (State = 0);
							Awaiter = awaiter;
							// Suspends with the awaiter stored in the struct. MoveNext runs again
							// with State 0 when the write completes.
							Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, BufferFlushState>(ref awaiter, ref this);
							return;
						}

					} else {
						awaiter = Awaiter;
						// The stored awaiter is cleared after it is taken back, so the struct
						// stops holding the finished task.
						Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = (State = -1);
					}

					awaiter.GetResult();
				} catch (Exception exception) {
					State = -2;
					// Any failure, including one from GetResult, completes the task as faulted
					// instead of escaping MoveNext.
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
						// Same pattern as BufferFlushState, but it writes only Count bytes
						// starting at Offset.
						awaiter = @this.WriteChunkedAsync(Buffer, Offset, Count, Flags, 0x10000).ConfigureAwait(false).GetAwaiter();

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
						// Passes its fields to WriteChunkedAsync in the order shown and resumes
						// like the structs above.
						awaiter = @this.WriteChunkedAsync(Buffer, 0, Buffer.Length, Offset, Flags).ConfigureAwait(false).GetAwaiter();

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
			/// <summary>
			/// Kept as a field so the length of the chunk in flight survives a suspension and can
			/// be added after it completes.
			/// </summary>
			int ChunkLength;
			ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

			void IAsyncStateMachine.MoveNext()  {
				int num = State;
				SshConnectionBase @this = Owner;

				try {
					// On re-entry with State 0, the loop runs once to finish the pending write
					// even if Remaining would not otherwise keep it going.
					bool resuming = (num == 0);

					while (resuming || Remaining > 0) {
						ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;

						if (resuming) {
							awaiter = Awaiter;
							Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
							num = (State = -1);
							resuming = false;

						} else {
							// The connection is checked before each chunk, so a drop between
							// chunks stops the rest with ErrorNotConnected.
							if (@this.connectionState != 2) {
								throw new SshException(ErrorNotConnected, "Action impossible while not connected.");
							}

							// Each chunk is the smaller of Remaining and ChunkSize. For example,
							// 150000 bytes with 65536 go out as 65536, 65536 and 18928. A count of
							// 0 writes nothing.
							int num2 = (Remaining > ChunkSize) ? ChunkSize : Remaining;

							ChunkLength = num2;
							awaiter = @this.Transport.WriteBytesAsync(Buffer, Offset, ChunkLength, Flags).ConfigureAwait(false).GetAwaiter();

							if (!awaiter.IsCompleted) {
								num = (State = 0);
								Awaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, ChunkedWriteState>(ref awaiter, ref this);
								return;
							}
						}

						awaiter.GetResult();
						// Offset and Remaining advance only after GetResult, so a failed write
						// leaves them at the chunk that failed.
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
