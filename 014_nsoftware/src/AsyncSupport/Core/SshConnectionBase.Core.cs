using System;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The part of SshConnectionBase that is not in the tree: its state, its construction and the
	/// firewall negotiation that runs between the socket connect and the connected notification.
	///
	/// SshConnectionBase is the client connection of the engine with its events: it raises them on
	/// the component through IChannelRequests and IKeyOperations when the component implements
	/// them (RequestPtyAsync = Connected, RequestExecAsync = ConnectionStatus, RequestDataAsync =
	/// DataIn, RequestSignalAsync = Disconnected, RequestSubsystemAsync = Error, RequestEofAsync =
	/// ReadyToSend, ImportKey = SSLStatus, ExportKey = SSLServerAuthentication). Before the
	/// connection is announced a firewall, when one is set, is asked for the remote host: an HTTP
	/// tunnel (CONNECT, with Basic, Digest or NTLM proxy authentication) or SOCKS 4, 4A or 5. The
	/// negotiation runs on nextPhase as the proxy's replies arrive; DisposeSessionAsync ends it.
	///
	/// The transport (the socket of BaseConnection) is this connection itself: no TLS layer is
	/// put on it, so the security-context notifications find no context.
	/// </summary>
	internal partial class SshConnectionBase
	{
		#region constants
		// BaseConnection's error codes, under the names the engine's classes use.
		/// <summary>The firewall error code of the negotiation.</summary>
		protected internal const int FirewallErrorCode = ErrorFirewall;
		/// <summary>The SOCKS 4 "request granted" status.</summary>
		private const byte ReplySuccess = 90;
		#endregion

		#region state
		/// <summary>The component's connection events, when it takes them.</summary>
		private IChannelRequests logger;
		/// <summary>The component's SSL events, when it takes them.</summary>
		private IKeyOperations sslEvents;

		/// <summary>0: closed, 1: connecting (firewall negotiation), 2: connected.</summary>
		private int connectionState;
		protected internal int HandshakeState;
		protected internal bool HandshakePending;
		protected internal int SslProvider;
		protected internal int ProxyType;
		protected internal int EnabledProtocols = 0x3000 | 0xC00 | 0x300 | 0xC0;
		protected internal int _ml;
		protected internal bool allowTls13;
		/// <summary>The task that runs the current operation, when completions must come back to it.</summary>
		protected internal object operationContext;
		/// <summary>An error that arrived on another task, kept for the running operation.</summary>
		private readonly PendingError errorSink = new PendingError();
		private int reentrancyCount;
		private object activeContext;
		private object lastContext;
		private bool traceEnabled;
		/// <summary>The SCP transfer's pending error (null when there is none).</summary>
		protected internal SshException pendingError;

		// Firewall negotiation.
		private int firewallKind;
		private int nextPhase;
		private string pendingMessage = "";
		private byte[] rawRequest = LicenseChecker.EmptyBytes;
		private bool savedLineMode;
		private byte[] savedLineTerminator = LicenseChecker.EmptyBytes;
		private byte[] initialPayload = LicenseChecker.EmptyBytes;
		private int initialLength;
		private bool deferFlush;
		private readonly TextBuffer receiveBuffer = new TextBuffer();
		private readonly TextBuffer challengeBuffer = new TextBuffer();
		private readonly DigestAuthenticator digestAuth = new DigestAuthenticator();
		private FirewallSettings proxySettings;
		private string httpVersion = "HTTP/1.1";
		private string authScheme = "Basic";
		private string extraHeaders = "";
		private bool isChunked;
		private int contentLength;
		private int bytesReceived;
		private NegotiateAuthentication ntlm;
		/// <summary>Data written while the firewall is still being negotiated.</summary>
		private readonly ByteAccumulator pendingOutput = new ByteAccumulator();
		#endregion

		public SshConnectionBase(object owner, object context) : this(owner, null, context) { }

		public SshConnectionBase(object owner, Socket socket, object context) : base(owner, socket, context)
		{
			logger = owner as IChannelRequests;
			sslEvents = owner as IKeyOperations;
			if (socket != null) connectionState = 2;
			operationContext = null;
		}

		/// <summary>The transport the connection runs on: its own socket.</summary>
		protected internal SshConnectionBase Transport { get { return this; } }

		/// <summary>The TLS session on the transport, if one is layered on it (none here).</summary>
		private TlsSessionState tlsSession;
		protected internal TlsSessionState GetTlsSession() { return tlsSession; }

		/// <summary>The state of a TLS session: its security context.</summary>
		protected internal sealed class TlsSessionState
		{
			private object context;
			public object GetContext() { return context; }
			public void SetContext(object value) { context = value; }
		}

		protected internal bool IsNegotiatingFirewall() { return connectionState == 1; }

		#region event sinks (AttachEvents/DetachEvents)
		public virtual void AttachContext(object context) { OnSessionChanged(context); }
		public virtual void DetachContext() { OnClosed(); }
		public virtual void SetEventSink(object sink) { OnSessionChanged(sink); }
		#endregion

		#region the notifications of BaseConnection, raised on the component
		public override Task OnConnectedAsync(int code, string description) { return SendSocksReplyAsync(code, description); }
		public override Task OnDisconnectedAsync(int code, string description) { return SendUserAuthAsync(code, description); }
		public override Task ConnectAsync(string connectionEvent, int code, string description, string detail, CancellationToken cancellationToken)
		{
			return SendConnectRequestAsync(connectionEvent, code, description, detail, cancellationToken);
		}
		/// <summary>ReadyToSend.</summary>
		public override Task CloseAsync() { return DrainReceiveBufferAsync(); }

		/// <summary>
		/// Incoming data: while the firewall is negotiated it is the proxy's reply; afterwards it
		/// goes to the protocol (ReceiveDataAsync) and to the DataIn event.
		/// </summary>
		public override async Task DeliverAsync(byte[] data, bool isFinal)
		{
			if (connectionState == 1)
			{
				await HandleFirewallReplyAsync(data, isFinal).ConfigureAwait(false);
				return;
			}
			await ReceiveDataAsync(data).ConfigureAwait(false);
			await SendDataAsync(data, isFinal).ConfigureAwait(false);
		}

		/// <summary>Log lines: at this level they go nowhere (the SSH sessions raise their Log event).</summary>
		public virtual void OnLog(int level, string message, string logType) { OnProxyResponse(level, message, logType); }
		public virtual void LogSessionEvent(int level, string message, string logType) { OnLog(level, message, logType); }
		public virtual void LogMessage(int level, string message, string logType) { LogSessionEvent(level, message, logType); }
		public virtual Task SendLogMessageAsync(int level, string message, string logType, CancellationToken cancellationToken) { return SendAuthDataAsync(level, message, logType, cancellationToken); }
		public virtual Task LogAsync(int level, string message, string logType, CancellationToken cancellationToken) { return SendLogMessageAsync(level, message, logType, cancellationToken); }

		#endregion

		#region other names of BaseConnection members
		public virtual FirewallSettings GetChannelState() { return GetFirewall(); }
		public virtual void SetChannelState(FirewallSettings value) { SetFirewall(value); }
		public virtual bool IsSessionConnected() { return IsConnected(); }
		/// <summary>ResetSessionState: the client engines' name for it.</summary>
		public virtual Task LoginAsync() { return ConnectAsync(); }
		public override Task ConnectAsync() { ResetSessionState(); return Task.CompletedTask; }
		#endregion

		/// <summary>Forgets per-session state: a kept error and the firewall negotiation.</summary>
		public virtual void ResetSessionState()
		{
			errorSink.Clear();
			nextPhase = 0;
			firewallKind = FirewallSettings.TypeNone;
			receiveBuffer.Clear();
			challengeBuffer.Clear();
		}

		private void WakeHandshakeWaiter()
		{
			// The last completion handler out wakes the operation that waits for the handshake.
			if (Volatile.Read(ref reentrancyCount) == 0) TaskHelper.Forget(SendAlertsAsync());
		}

		protected internal bool _Yhe() { return SslProvider == 1 && LicenseChecker._gLc(); }
		protected internal int GetEnabledProtocols() { return EnabledProtocols; }
		private static bool TryGetCipherSuiteId(string name, ref uint id)
		{
			TlsCipherSuite suite;
			if (Enum.TryParse(name, true, out suite)) { id = (uint)suite; return true; }
			return false;
		}

		private string GetAuthScheme() { return authScheme; }
		private string GetExtraHeaders() { return extraHeaders; }

		/// <summary>
		/// The Authorization token of a connection-oriented scheme (NTLM, Negotiate): the first
		/// call, without a challenge, gives the client's opening token; the next one answers the
		/// proxy's challenge. The operating system's authentication does the work.
		/// </summary>
		private string BuildAuthToken(string scheme, string user, string password, string host, string challenge)
		{
			if (ntlm == null || string.IsNullOrEmpty(challenge))
			{
				if (ntlm != null) ntlm.Dispose();
				NegotiateAuthenticationClientOptions options = new NegotiateAuthenticationClientOptions();
				options.Package = scheme;
				options.Credential = string.IsNullOrEmpty(user) ? CredentialCache.DefaultNetworkCredentials : new NetworkCredential(user, password);
				options.TargetName = "HTTP/" + host;
				ntlm = new NegotiateAuthentication(options);
			}
			NegotiateAuthenticationStatusCode status;
			string token = ntlm.GetOutgoingBlob(string.IsNullOrEmpty(challenge) ? null : challenge, out status);
			if (status != NegotiateAuthenticationStatusCode.Completed && status != NegotiateAuthenticationStatusCode.ContinueNeeded)
			{
				throw new SshException(FirewallErrorCode, "Firewall error: " + scheme + " authentication failed (" + status + ").");
			}
			return token ?? "";
		}

		#region TLS settings of a listener and its connections (SSLStartMode, SSLCert, SSLEnabledCipherSuites)
		/// <summary>The configured local host of a listener.</summary>
		protected internal string configuredLocalHost;
		/// <summary>0 automatic, 1 implicit, 2 explicit, 3 none (the SSH servers use none).</summary>
		private int sslStartMode = 3;
		private CertificateHandle sslCertificate;
		private string sslCipherSuites = "*";
		private bool useIPv6;
		private int dualStackMode;

		public int GetSslStartMode() { return sslStartMode; }
		public void SetSslStartMode(int value) { sslStartMode = value; }
		public CertificateHandle GetSslCertificate() { return sslCertificate; }
		public void SetSslCertificate(CertificateHandle value) { sslCertificate = value; }
		public string GetSslCipherSuites() { return sslCipherSuites; }
		public void SetSslCipherSuites(string value) { sslCipherSuites = value ?? "*"; }
		/// <summary>Whether a listener binds IPv6 (with no local host set).</summary>
		public bool GetUseIPv6() { return useIPv6; }
		public void SetUseIPv6(bool value) { useIPv6 = value; }
		/// <summary>2: an IPv6 listener also accepts IPv4 clients.</summary>
		public int GetDualStackMode() { return dualStackMode; }
		public void SetDualStackMode(int value) { dualStackMode = value; }
		/// <summary>A new start: an error kept from before no longer applies.</summary>
		protected internal void ClearErrorAndBeginOperation() { errorSink.Clear(); BeginOperation(); }
		#endregion

		#region firewall negotiation
		/// <summary>
		/// The proxy request the negotiation starts with. The transport's line mode is kept and
		/// put back once the tunnel is open (DigestAuthAsync, NtlmAuthAsync, DisposeSessionAsync).
		/// </summary>
		private async Task StartFirewallAsync()
		{
			proxySettings = GetFirewall();
			firewallKind = proxySettings.FirewallType;
			connectionState = 1;
			savedLineMode = Transport.IsLineMode();
			savedLineTerminator = Transport.GetLineTerminator();
			initialPayload = savedLineTerminator;
			initialLength = Transport.GetMaxLineLength();
			deferFlush = savedLineMode;
			receiveBuffer.Clear();
			challengeBuffer.Clear();
			isChunked = false;
			contentLength = bytesReceived = 0;
			string host = GetRemoteHost();
			int port = GetRemotePort();
			switch (firewallKind)
			{
				case FirewallSettings.TypeTunnel:
				{
					Transport.SetLineMode(true);
					Transport.SetLineTerminator(LicenseChecker.CrLf);
					nextPhase = 1;
					string request = "CONNECT " + host + ":" + port + " " + httpVersion + "\r\n" +
						(!StringHelper.EqualsIgnoreCase(httpVersion, "HTTP/1.0") ? "Host: " + host + ":" + port + "\r\n" : "");
					if (!string.IsNullOrEmpty(proxySettings.User))
					{
						request += "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(proxySettings.User + ":" + proxySettings.Password)) + "\r\n";
					}
					await SendRequestAsync(request + GetExtraHeaders() + "\r\n").ConfigureAwait(false);
					break;
				}
				case FirewallSettings.TypeSocks4:
				case FirewallSettings.TypeSocks4A:
				{
					Packet request = new Packet();
					request.WriteByte(4);
					request.WriteByte(1);
					request.WriteUInt16(port);
					IPAddress address = null;
					if (firewallKind == FirewallSettings.TypeSocks4)
					{
						if (!IPAddress.TryParse(host, out address))
						{
							foreach (IPAddress candidate in await Dns.GetHostAddressesAsync(host).ConfigureAwait(false))
							{
								if (candidate.AddressFamily == AddressFamily.InterNetwork) { address = candidate; break; }
							}
						}
						if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
						{
							throw new SshException(FirewallErrorCode, "Firewall error. SOCKS4 needs an IPv4 address for " + host + ".");
						}
						request.WriteRaw(address.GetAddressBytes());
					}
					else
					{
						request.WriteRaw(new byte[] { 0, 0, 0, 1 });
					}
					request.WriteRaw(Encoding.ASCII.GetBytes(proxySettings.User ?? ""));
					request.WriteByte(0);
					if (firewallKind == FirewallSettings.TypeSocks4A)
					{
						request.WriteRaw(Encoding.ASCII.GetBytes(host));
						request.WriteByte(0);
					}
					// The reply is 8 bytes: version, status, port and address.
					Transport.SetLineMode(true);
					Transport.SetLineTerminator(LicenseChecker.EmptyData);
					Transport.SetMaxLineLength(8);
					nextPhase = 1;
					await SendAsync(request.ToArray()).ConfigureAwait(false);
					break;
				}
				case FirewallSettings.TypeSocks5:
				{
					bool withPassword = !string.IsNullOrEmpty(proxySettings.User);
					// The greeting offers "no authentication" and, with a user, user/password.
					byte[] greeting = withPassword ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 };
					Transport.SetLineMode(true);
					Transport.SetLineTerminator(LicenseChecker.EmptyData);
					Transport.SetMaxLineLength(2);
					nextPhase = 1;
					await SendAsync(greeting).ConfigureAwait(false);
					break;
				}
				default:
					throw new SshException(FirewallErrorCode, "Firewall error. Unknown firewall type " + firewallKind + ".");
			}
		}

		/// <summary>One reply (a line, or the bytes asked for) of the proxy.</summary>
		private async Task HandleFirewallReplyAsync(byte[] data, bool isFinal)
		{
			rawRequest = data;
			try
			{
				switch (firewallKind)
				{
					case FirewallSettings.TypeTunnel:
						if (StringHelper.EqualsIgnoreCase(authScheme, "Digest")) await DigestAuthAsync(data, isFinal).ConfigureAwait(false);
						else if (!StringHelper.EqualsIgnoreCase(authScheme, "Basic")) await NtlmAuthAsync(data, isFinal).ConfigureAwait(false);
						else await TunnelReplyAsync(data, isFinal).ConfigureAwait(false);
						break;
					case FirewallSettings.TypeSocks4:
					case FirewallSettings.TypeSocks4A:
						await CheckStatusCodeAsync(data).ConfigureAwait(false);
						break;
					case FirewallSettings.TypeSocks5:
						await Socks5ReplyAsync(data).ConfigureAwait(false);
						break;
				}
			}
			catch (SshException ex)
			{
				await ShutdownWithErrorAsync(ex).ConfigureAwait(false);
				throw;
			}
		}

		/// <summary>
		/// The reply to a CONNECT with Basic (or no) authentication. A 407 that asks for Digest,
		/// NTLM or Negotiate continues with that scheme's negotiation on the same connection.
		/// </summary>
		private async Task TunnelReplyAsync(byte[] line, bool isFinal)
		{
			string text = StringHelper.GetString(line, 0, line.Length);
			if (nextPhase == 1)
			{
				int firstSpace = text.IndexOf(" ", StringComparison.Ordinal);
				int secondSpace = firstSpace < 0 ? -1 : text.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
				string statusCode = firstSpace < 0 ? "" : (secondSpace < 0 ? text.Substring(firstSpace + 1) : StringHelper.Substring(text, firstSpace + 1, secondSpace));
				if (statusCode.Length > 0 && statusCode[0] == '2')
				{
					nextPhase = 2;
					return;
				}
				if (statusCode.Trim() != "407" && statusCode.Trim() != "401")
				{
					await CloseAsync(false, false).ConfigureAwait(false);
					await ConnectRequestAsync(FirewallErrorCode, text, GetCancellationToken()).ConfigureAwait(false);
					throw new SshException(FirewallErrorCode, "Firewall error: " + text);
				}
				nextPhase = 3;
				return;
			}
			if (nextPhase == 2)
			{
				// The headers of the 2xx reply end with a blank line; then the tunnel is open.
				if (text.Length == 0)
				{
					Transport.SetLineMode(savedLineMode);
					Transport.SetLineTerminator(savedLineTerminator);
					await DisposeSessionAsync().ConfigureAwait(false);
				}
				return;
			}
			// 407: look for a scheme this connection can answer.
			if (text.Length > 0)
			{
				string name = HeaderParser.GetName(text);
				string value = HeaderParser.GetValue(text);
				if (StringHelper.EqualsIgnoreCase(name, "Proxy-Authenticate"))
				{
					string scheme = value.Trim();
					int space = scheme.IndexOf(' ');
					if (space > 0) scheme = scheme.Substring(0, space);
					if (StringHelper.EqualsIgnoreCase(scheme, "Digest") && !StringHelper.EqualsIgnoreCase(authScheme, "Digest"))
					{
						challengeBuffer.Assign(value);
					}
					else if ((StringHelper.EqualsIgnoreCase(scheme, "NTLM") || StringHelper.EqualsIgnoreCase(scheme, "Negotiate")) && challengeBuffer.Length() == 0)
					{
						challengeBuffer.Assign(scheme);
					}
				}
				return;
			}
			string offered = challengeBuffer.AsString();
			challengeBuffer.Clear();
			if (offered.ToLower(CultureInfo.InvariantCulture).StartsWith("digest", StringComparison.Ordinal))
			{
				authScheme = "Digest";
				digestAuth.ParseChallenge(offered);
				// The body of the 407 is not awaited; DigestAuthAsync sends the authorised CONNECT.
				nextPhase = 4;
				await DigestAuthAsync(LicenseChecker.EmptyBytes, true).ConfigureAwait(false);
				return;
			}
			if (offered.Length > 0)
			{
				authScheme = offered;
				string host = GetRemoteHost() + ":" + GetRemotePort().ToString();
				string token = BuildAuthToken(authScheme, proxySettings.User, proxySettings.Password, GetRemoteHost(), null);
				nextPhase = 1;
				await SendRequestAsync("CONNECT " + host + " " + httpVersion + "\r\n" +
					(!StringHelper.EqualsIgnoreCase(httpVersion, "HTTP/1.0") ? "Host: " + host + "\r\n" : "") +
					"Proxy-Authorization: " + authScheme + " " + token + "\r\nProxy-Connection: Keep-Alive\r\n" + GetExtraHeaders() + "\r\n").ConfigureAwait(false);
				return;
			}
			await CloseAsync(false, false).ConfigureAwait(false);
			await ConnectRequestAsync(FirewallErrorCode, "Proxy authentication required.", GetCancellationToken()).ConfigureAwait(false);
			throw new SshException(FirewallErrorCode, "Firewall error: proxy authentication required.");
		}

		/// <summary>
		/// SOCKS 5: the method choice (phase 1), the user/password answer (phase 2), the head of
		/// the CONNECT reply (phase 3, through the first address byte) and the rest of its
		/// address (phase 4, see AppendAddressPart).
		/// </summary>
		private async Task Socks5ReplyAsync(byte[] reply)
		{
			switch (nextPhase)
			{
				case 1:
					if (reply.Length < 2 || reply[0] != 5 || reply[1] == 0xFF)
					{
						throw new SshException(FirewallErrorCode, "Firewall error. The SOCKS5 server accepts none of the offered authentication methods.");
					}
					if (reply[1] == 2)
					{
						byte[] user = Encoding.UTF8.GetBytes(proxySettings.User ?? "");
						byte[] password = Encoding.UTF8.GetBytes(proxySettings.Password ?? "");
						Packet auth = new Packet();
						auth.WriteByte(1);
						auth.WriteByte((byte)user.Length);
						auth.WriteRaw(user);
						auth.WriteByte((byte)password.Length);
						auth.WriteRaw(password);
						nextPhase = 2;
						Transport.SetMaxLineLength(2);
						await SendAsync(auth.ToArray()).ConfigureAwait(false);
						return;
					}
					await SendSocks5ConnectAsync().ConfigureAwait(false);
					return;
				case 2:
					if (reply.Length < 2 || reply[1] != 0)
					{
						throw new SshException(FirewallErrorCode, "Firewall error. SOCKS5 authentication failed.");
					}
					await SendSocks5ConnectAsync().ConfigureAwait(false);
					return;
				case 3:
					if (reply[1] != 0)
					{
						string detail = reply[1] < socksErrorMessages.Length ? socksErrorMessages[reply[1]] : "<not known>";
						throw new SshException(FirewallErrorCode, "Firewall error. " + reply[1].ToString() + ": " + detail);
					}
					AppendAddressPart(reply[3], reply[4]);
					return;
				case 4:
					if (traceEnabled)
					{
						await LogEventAsync("SOCKS5 server bound " + pendingMessage + StringHelper.ToHex(reply) + ".", null).ConfigureAwait(false);
					}
					Transport.SetLineMode(savedLineMode);
					SendInitialPayload();
					await DisposeSessionAsync().ConfigureAwait(false);
					return;
			}
		}

		private async Task SendSocks5ConnectAsync()
		{
			string host = GetRemoteHost();
			Packet request = new Packet();
			request.WriteByte(5);
			request.WriteByte(1);
			request.WriteByte(0);
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
			{
				request.WriteByte(address.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)4 : (byte)1);
				request.WriteRaw(address.GetAddressBytes());
			}
			else
			{
				byte[] name = Encoding.ASCII.GetBytes(host);
				request.WriteByte(3);
				request.WriteByte((byte)name.Length);
				request.WriteRaw(name);
			}
			request.WriteUInt16(GetRemotePort());
			// The head of the reply: version, status, reserved, address type and one address byte.
			nextPhase = 3;
			Transport.SetMaxLineLength(5);
			await SendAsync(request.ToArray()).ConfigureAwait(false);
		}
		#endregion

		/// <summary>The SetStateMachine of the hand-written writer below.</summary>
		partial struct ChunkedWriteState
		{
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}

		/// <summary>
		/// Writes count bytes of buffer from offset in pieces of at most chunkSize bytes, checking
		/// before each piece that the connection is still up (the hand-written ChunkedWriteState).
		/// </summary>
		private Task WriteChunkedAsync(byte[] buffer, int offset, int count, int flags, int chunkSize)
		{
			ChunkedWriteState stateMachine_ = default;
			stateMachine_.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine_.Owner = this;
			stateMachine_.Buffer = buffer;
			stateMachine_.Offset = offset;
			stateMachine_.Remaining = count;
			stateMachine_.Flags = flags;
			stateMachine_.ChunkSize = chunkSize;
			stateMachine_.State = -1;
			stateMachine_.Builder.Start<ChunkedWriteState>(ref stateMachine_);
			return stateMachine_.Builder.Task;
		}

		/// <summary>A kept error of another task and the operation's wake-up.</summary>
		private sealed class PendingError
		{
			private SshException error;
			private TaskCompletionSource<bool> signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

			public void SetError(SshException value) { error = value; }
			public SshException Take() { SshException value = error; error = null; return value; }
			public void Clear() { error = null; }
			public void Signal() { Interlocked.Exchange(ref signal, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(true); }
			public Task WaitAsync() { return signal.Task; }
		}
	}

	/// <summary>The text of a proxy reply as it is read (a line, or body bytes).</summary>
	internal sealed class TextBuffer
	{
		private readonly ByteAccumulator bytes = new ByteAccumulator();

		public void Append(byte[] data) { bytes.Write(data, 0, data.Length); }
		public void Assign(string text) { bytes.Clear(); Append(Encoding.UTF8.GetBytes(text ?? "")); }
		public string AsString() { byte[] data = bytes.ToArray(); return StringHelper.GetString(data, 0, data.Length); }
		public int Length() { return bytes.GetLength(); }
		public void Clear() { bytes.Clear(); }
	}

	/// <summary>"Name: value" header lines.</summary>
	internal static class HeaderParser
	{
		public static string GetName(string line)
		{
			int colon = line.IndexOf(':');
			return colon < 0 ? line.Trim() : line.Substring(0, colon).Trim();
		}

		public static string GetValue(string line)
		{
			int colon = line.IndexOf(':');
			return colon < 0 ? "" : line.Substring(colon + 1).Trim();
		}
	}

	/// <summary>HTTP Digest access authentication (RFC 7616, MD5 and SHA-256, qop "auth").</summary>
	internal sealed class DigestAuthenticator
	{
		private string realm = "";
		private string nonce = "";
		private string opaque = "";
		private string algorithm = "MD5";
		private string qop = "";
		private string user = "";
		private string password = "";
		private string authorization = "";
		private int nonceCount;

		public void ParseChallenge(string header)
		{
			string value = header.Trim();
			if (value.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) value = value.Substring(6);
			foreach (string part in SplitParameters(value))
			{
				int eq = part.IndexOf('=');
				if (eq < 0) continue;
				string name = part.Substring(0, eq).Trim().ToLowerInvariant();
				string v = part.Substring(eq + 1).Trim().Trim('"');
				if (name == "realm") realm = v;
				else if (name == "nonce") { nonce = v; nonceCount = 0; }
				else if (name == "opaque") opaque = v;
				else if (name == "algorithm") algorithm = v;
				else if (name == "qop") qop = v;
			}
		}

		private static string[] SplitParameters(string value)
		{
			System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
			bool quoted = false;
			int start = 0;
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] == '"') quoted = !quoted;
				else if (value[i] == ',' && !quoted) { parts.Add(value.Substring(start, i - start)); start = i + 1; }
			}
			parts.Add(value.Substring(start));
			return parts.ToArray();
		}

		public void SetCredentials(string user, string password)
		{
			this.user = user ?? "";
			this.password = password ?? "";
		}

		public void Prepare(string method, string uri, byte[] body)
		{
			bool sha256 = algorithm.StartsWith("SHA-256", StringComparison.OrdinalIgnoreCase);
			string ha1 = Hash(user + ":" + realm + ":" + password, sha256);
			string ha2 = Hash(method + ":" + uri, sha256);
			string response;
			string cnonce = "";
			string nc = "";
			bool withQop = Array.Exists(qop.Split(','), q => q.Trim() == "auth");
			if (withQop)
			{
				nonceCount++;
				nc = nonceCount.ToString("x8");
				cnonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
				response = Hash(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":auth:" + ha2, sha256);
			}
			else
			{
				response = Hash(ha1 + ":" + nonce + ":" + ha2, sha256);
			}
			authorization = "Digest username=\"" + user + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri + "\", response=\"" + response + "\"" +
				(algorithm.Length > 0 ? ", algorithm=" + algorithm : "") +
				(opaque.Length > 0 ? ", opaque=\"" + opaque + "\"" : "") +
				(withQop ? ", qop=auth, nc=" + nc + ", cnonce=\"" + cnonce + "\"" : "");
		}

		public string GetAuthorization() { return authorization; }

		private static string Hash(string text, bool sha256)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			return Convert.ToHexString(sha256 ? SHA256.HashData(data) : MD5.HashData(data)).ToLowerInvariant();
		}
	}
}
