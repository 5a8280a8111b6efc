using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// One TCP connection of the async engine: the twin of the sync half's ConnectionBase, with
	/// its socket work done by awaiting. The socket is opened to RemoteHost:RemotePort (or handed
	/// over by a listener), and there is no background reader: whoever awaits the event pump
	/// (WaitForDataAsync) reads the socket and delivers what arrived, either to the line reader
	/// (ReadLineAsync, for the SSH version exchange) or, once delivery is on, to DeliverAsync.
	///
	/// The engine's classes name the notifications of this class in more than one way (the
	/// transport, the SSH session and the client engines each had their own names for the same
	/// hook). Each notification has one entry here that the connection calls, and its other names
	/// are virtual steps of a chain: the default of the outermost name calls the next one, so an
	/// override of any of them is reached and its base call continues down the chain. The
	/// chains are listed in the notifications region.
	/// </summary>
	internal abstract partial class BaseConnection : IDisposable
	{
		#region error codes
		public const int ErrorAlreadyConnected = 104;
		public const int ErrorNotConnected = 107;
		public const int ErrorNoRemoteHost = 112;
		public const int ErrorInterrupted = 114;
		public const int ErrorFirewall = 118;
		public const int ErrorConnectFailed = 125;
		public const int ErrorWouldBlock = 135;
		public const int ErrorBusy = 143;
		public const int ErrorConnectTimeout = 301;
		public const int ErrorSocket = 302;
		public const int ErrorUnsupported = 700;
		#endregion

		/// <summary>The end of line of protocol text and logs.</summary>
		public const string LineEnding = "\r\n";

		#region state
		/// <summary>The component this connection raises its events on.</summary>
		protected internal object Owner;
		/// <summary>The object the connection's state is locked on (the component's lock when it gives one).</summary>
		protected internal object stateLock;
		protected internal Socket socket;
		private readonly bool accepted;
		private bool connected;
		private bool connecting;
		private bool receiving;
		private bool lineMode;
		private bool singleLineMode;
		private byte[] lineTerminator = new byte[] { 10 };
		private int maxLineLength;
		private byte[] receiveTemplate = LicenseChecker.EmptyBytes;
		private bool closing;
		private bool blocking = true;
		private bool noDelay;
		private bool linger;
		private bool keepAliveEnabled;
		private bool exclusiveAddressUse;
		private int receiveBufferSize = DefaultReceiveBufferSize;
		/// <summary>The default size of the socket's receive buffer.</summary>
		public const int DefaultReceiveBufferSize = 65536;
		private bool singleChannel;
		private string productName = "";
		private string buildNumber = "";
		private object ownerContext;
		/// <summary>Whether the engine closes the component's streams when a transfer ends.</summary>
		protected internal bool closeStreams;
		private int sendBufferSize = 65536;
		private readonly ByteAccumulator input = new ByteAccumulator();
		/// <summary>The pump's socket read buffer, reused while pumpLock is held (its bytes are copied into input).</summary>
		private byte[] readBuffer;
		private readonly SemaphoreSlim pumpLock = new SemaphoreSlim(1, 1);
		private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		private CancellationTokenSource cancellation = new CancellationTokenSource();
		private CancellationToken callerToken = CancellationToken.None;
		private CancellationTokenSource linked;
		private long lastActivity;
		private long lastTick;
		private int bytesWritten;

		private int timeout;
		private int idleTimeout;
		private long idleDeadline;
		private string remoteHost = "";
		private int remotePort;
		private int defaultPort;
		private string localHost = "";
		private int localPort;
		private string charset = "UTF-8";
		private string targetName = "";
		private FirewallSettings firewall;
		private int logLevel = 1;
		private string kerberosSpn = "";
		private bool active;
		private int state;
		#endregion

		public BaseConnection(object owner, object context) : this(owner, null, context) { }

		/// <summary>
		/// With a socket, the connection was accepted by a listener and is already open.
		/// </summary>
		public BaseConnection(object owner, Socket socket, object context)
		{
			Owner = owner;
			stateLock = context ?? new object();
			this.socket = socket;
			accepted = socket != null;
			connected = accepted;
			lastActivity = Clock.Now();
		}

		#region ownership, cancellation and waiting
		public object GetSyncRoot() { return stateLock; }

		/// <summary>
		/// The token of the running operation: the caller's token (set by the component for each
		/// call), cancelled as well by Interrupt.
		/// </summary>
		public CancellationToken GetCancellationToken()
		{
			CancellationTokenSource current = linked;
			return current != null ? current.Token : cancellation.Token;
		}

		/// <summary>The component's token for the call it is making (CancellationToken.None after it).</summary>
		public void SetCancellationToken(CancellationToken token)
		{
			callerToken = token;
			Relink();
		}

		private void Relink()
		{
			CancellationTokenSource old = linked;
			linked = callerToken.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(callerToken, cancellation.Token) : null;
			if (old != null) old.Dispose();
		}

		public void SetCancellation(CancellationToken token) { SetCancellationToken(token); }
		public void setCurrentToken(CancellationToken token) { SetCancellationToken(token); }

		/// <summary>The component's DoEvents.</summary>
		public Task DoEventsAsync() { return WaitForDataAsync(); }

		/// <summary>The component's Interrupt: the running operation stops (InterruptSession, then its wait throws).</summary>
		public async Task InterruptAsync()
		{
			await WaitForIdleAsync().ConfigureAwait(false);
			Interrupt();
		}

		/// <summary>The component's Interrupt as the SFTP client names it.</summary>
		public virtual Task ShutdownAsync2() { return InterruptAsync(); }

		/// <summary>Cancel: stops the running operation.</summary>
		public virtual Task CancelAsync() { return InterruptAsync(); }

		/// <summary>
		/// InterruptSession: the session's part of an interrupt. The engines override it under
		/// either name; the default is the connection's interrupt hook.
		/// </summary>
		internal virtual Task WaitForIdleAsync() { return ProcessQueueAsync(); }
		internal virtual Task ProcessQueueAsync() { return ReceiveLoopAsync(); }

		/// <summary>OnData: bytes the component sends on the connection (a shell session sends them to its channel).</summary>
		public virtual Task WriteAllAsync(byte[] data) { return WriteBytesAsync(data); }

		/// <summary>DisposeChannels: one processing pass over the session's channels (the multiplexing client's DoEvents); none here.</summary>
		public virtual Task WaitForReady() { return Task.CompletedTask; }

		/// <summary>The component's Reset: disconnects and forgets the session (a client session's Logoff).</summary>
		public virtual async Task ResetAsync()
		{
			if (IsConnected()) await CloseAsync(false, true).ConfigureAwait(false);
			await ConnectAsync().ConfigureAwait(false);
		}

		/// <summary>BeginOperation: a new operation starts; an interrupt of the previous one no longer applies.</summary>
		public void BeginOperation()
		{
			ownerContext = AeadCiphers.ThreadWaiter.GetCurrentContext();
			if (cancellation.IsCancellationRequested)
			{
				cancellation = new CancellationTokenSource();
				Relink();
			}
		}

		/// <summary>EndOperation: no operation runs any more.</summary>
		public void EndOperation() { ownerContext = null; }

		/// <summary>The context of the running operation (the sync twin's owner thread), null when none runs.</summary>
		public object GetOwnerContext() { return ownerContext; }

		/// <summary>SignalStateChanged: code waiting for the state to change looks again.</summary>
		public void SignalStateChanged() { AeadCiphers.ThreadWaiter.NotifyAll(stateLock); }

		/// <summary>Asks the running operation to stop; its waits throw "Interrupted" until the next operation begins (BeginOperation).</summary>
		public virtual void Interrupt()
		{
			cancellation.Cancel();
		}

		/// <summary>Event-driven use: no timeout, the caller pumps events itself.</summary>
		public bool IsEventDriven { get { return GetTimeout() == 0; } }
		#endregion

		#region settings
		public virtual int GetTimeout() { return timeout; }
		public virtual void SetTimeout(int seconds) { timeout = Math.Max(0, seconds); }

		public virtual string GetRemoteHost() { return remoteHost; }
		public virtual void SetRemoteHost(string host) { remoteHost = host ?? ""; }
		public void SetRemotePort(int port) { remotePort = port; }
		public void SetDefaultPort(int port) { defaultPort = port; }

		public int GetRemotePort()
		{
			if (socket != null && socket.RemoteEndPoint is IPEndPoint ep) return ep.Port;
			return remotePort > 0 ? remotePort : defaultPort;
		}

		public string GetRemoteAddress()
		{
			if (socket != null && socket.RemoteEndPoint is IPEndPoint ep) return Unmap(ep.Address).ToString();
			return remoteHost;
		}

		private static IPAddress Unmap(IPAddress address) { return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address; }

		public virtual string GetLocalHost()
		{
			if (socket != null && socket.LocalEndPoint is IPEndPoint ep) return Unmap(ep.Address).ToString();
			return localHost;
		}

		public virtual void SetLocalHost(string host) { localHost = host ?? ""; }

		public virtual int GetLocalPort()
		{
			if (socket != null && socket.LocalEndPoint is IPEndPoint ep) return ep.Port;
			return localPort;
		}

		public virtual void SetLocalPort(int port) { localPort = port; }

		public virtual bool GetExclusiveAddressUse() { return exclusiveAddressUse; }
		public virtual void SetExclusiveAddressUse(bool value) { exclusiveAddressUse = value; }

		public FirewallSettings GetFirewall() { return firewall; }
		public void SetFirewall(FirewallSettings value) { firewall = value; }

		public string GetCharset() { return charset; }
		public void SetCharset(string value) { charset = string.IsNullOrEmpty(value) ? "UTF-8" : value; }
		public string GetEncoding() { return charset; }

		public virtual string GetTargetName() { return targetName; }
		public virtual void SetTargetName(string value) { targetName = value ?? ""; }

		public void SetBlocking(bool value) { blocking = value; }
		/// <summary>The component's name and build, for BuildInfo.</summary>
		public void SetProductName(string value) { productName = value ?? ""; }
		public string GetProductName() { return productName; }
		public void SetBuildNumber(string value) { buildNumber = value ?? ""; }
		public string GetBuildNumber() { return buildNumber; }
		/// <summary>The object the connection's state is locked on (the component's gate).</summary>
		public void SetSyncRoot(object value) { if (value != null) stateLock = value; }
		/// <summary>An error of an event handler: reported on the connection's Error event.</summary>
		public void ReportError(SshException error) { ReportException(error); }
		public void SetSingleChannel(bool value) { singleChannel = value; }
		/// <summary>The size of the socket's receive buffer.</summary>
		public void SetReceiveBufferSize(int value)
		{
			receiveBufferSize = value;
			if (socket != null) socket.ReceiveBufferSize = value;
		}
		/// <summary>The timeout in seconds (0: event-driven).</summary>
		public int Timeout { get { return GetTimeout(); } }
		public void SetBlockingMode(bool value) { blocking = value; }
		public bool IsBlocking() { return blocking; }

		public void SetNoDelay(bool value)
		{
			noDelay = value;
			if (socket != null) socket.NoDelay = value;
		}

		public void SetLinger(bool value)
		{
			linger = value;
			if (socket != null) socket.LingerState = new LingerOption(value, 0);
		}

		public void SetKeepAliveEnabled(bool value)
		{
			keepAliveEnabled = value;
			if (socket != null) socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value);
		}

		/// <summary>The size of the socket's receive and send buffers.</summary>
		public void SetSocketBufferSize(int value)
		{
			receiveBufferSize = value;
			sendBufferSize = value;
			if (socket != null)
			{
				socket.ReceiveBufferSize = value;
				socket.SendBufferSize = value;
			}
		}

		/// <summary>The idle timeout in seconds (0: none); the idle timer restarts on every read or write.</summary>
		public int GetIdleTimeout() { return idleTimeout; }
		public void SetIdleTimeout(int seconds) { idleTimeout = seconds; ResetIdleTimer(); }
		private void ResetIdleTimer() { idleDeadline = idleTimeout > 0 ? Clock.Now() + idleTimeout * 1000L : 0; }
		/// <summary>Restarts the idle timer with the given seconds (0: no idle deadline).</summary>
		public void ResetIdleTimer(int seconds) { idleDeadline = seconds > 0 ? Clock.Now() + seconds * 1000L : 0; }

		public bool IsSingleLineMode() { return singleLineMode; }
		public void SetSingleLineMode(bool value) { singleLineMode = value; }
		public bool IsLineMode() { return lineMode; }
		public void SetLineMode(bool value) { lineMode = value; }
		public byte[] GetLineTerminator() { return lineTerminator; }
		public void SetLineTerminator(byte[] value) { lineTerminator = value ?? LicenseChecker.EmptyBytes; }
		/// <summary>In line mode: the longest piece delivered at once; with no terminator, the exact size of each piece (0: no limit).</summary>
		public int GetMaxLineLength() { return maxLineLength; }
		public void SetMaxLineLength(int value) { maxLineLength = Math.Max(0, value); }

		/// <summary>True when this end opened the connection (it was not accepted by a listener).</summary>
		public bool IsClient() { return !accepted; }

		/// <summary>Named settings common to every connection; unknown names return "".</summary>
		protected internal virtual Task<string> GetOrSetConfigAsync(OptionReader args)
		{
			string result = "";
			if (args.Is("ConnectionTimeout") || args.Is("Timeout"))
			{
				if (args.IsGet()) result = GetTimeout().ToString();
				else SetTimeout(args.GetInt());
			}
			else if (args.Is("LocalHost"))
			{
				if (args.IsGet()) result = GetLocalHost();
				else SetLocalHost(args.GetValue());
			}
			else if (args.Is("LocalPort"))
			{
				if (args.IsGet()) result = GetLocalPort().ToString();
				else SetLocalPort(args.GetInt());
			}
			else if (args.Is("Charset") || args.Is("CodePage"))
			{
				if (args.IsGet()) result = GetCharset();
				else SetCharset(args.GetValue());
			}
			else if (args.Is("TCPKeepAlive") || args.Is("KeepAlive"))
			{
				if (args.IsGet()) result = keepAliveEnabled.ToString();
				else SetKeepAliveEnabled(args.GetBool());
			}
			else if (args.Is("TcpNoDelay"))
			{
				if (args.IsGet()) result = noDelay.ToString();
				else SetNoDelay(args.GetBool());
			}
			else if (args.Is("Linger"))
			{
				if (args.IsGet()) result = linger.ToString();
				else SetLinger(args.GetBool());
			}
			else if (args.Is("InBufferSize"))
			{
				if (args.IsGet()) result = receiveBufferSize.ToString();
				else { receiveBufferSize = args.GetInt(); if (socket != null) socket.ReceiveBufferSize = receiveBufferSize; }
			}
			else if (args.Is("OutBufferSize"))
			{
				if (args.IsGet()) result = sendBufferSize.ToString();
				else { sendBufferSize = args.GetInt(); if (socket != null) socket.SendBufferSize = sendBufferSize; }
			}
			else if (args.Is("LogLevel"))
			{
				if (args.IsGet()) result = GetLogLevel().ToString();
				else SetLogLevel(args.GetInt());
			}
			return Task.FromResult(result);
		}

		/// <summary>The component's Config call: a "name" reads a setting, "name=value" sets it.</summary>
		public Task<string> ConfigAsync(string configuration)
		{
			return ReadHostIdentityAsync(new OptionReader(configuration));
		}
		#endregion

		#region connection
		protected internal virtual bool IsConnected() { return connected && socket != null; }
		public bool IsConnecting() { return connecting; }

		/// <summary>
		/// Opens the TCP connection to the remote host and port (or the default port), binding
		/// LocalHost/LocalPort when set. Timeout bounds the connect; 0 waits as long as the
		/// system does. A firewall, when one is set, is connected to instead and asked for the
		/// remote host by the connection's notification (SshConnectionBase).
		/// </summary>
		public async Task OpenConnectionAsync()
		{
			if (IsConnected()) return;
			if (string.IsNullOrEmpty(remoteHost)) throw new SshException(ErrorNoRemoteHost, "RemoteHost is not set.");
			int port = remotePort > 0 ? remotePort : defaultPort;
			FirewallSettings fw = firewall != null && firewall.FirewallType != 0 ? firewall : null;
			string connectHost = fw != null ? fw.Host : remoteHost;
			int connectPort = fw != null ? (fw.Port > 0 ? fw.Port : fw.DefaultPort()) : port;
			connecting = true;
			try
			{
				await OnConnectionStatusAsync("RemoteHostResolved", 0, "Connecting to " + connectHost + ":" + connectPort + ".", "").ConfigureAwait(false);
				Socket s = await OpenSocketAsync(connectHost, connectPort).ConfigureAwait(false);
				s.ReceiveBufferSize = receiveBufferSize;
				s.SendBufferSize = sendBufferSize;
				if (keepAliveEnabled) s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
				if (linger) s.LingerState = new LingerOption(true, 0);
				s.NoDelay = noDelay;
				lock (stateLock)
				{
					socket = s;
					connected = true;
					input.Clear();
					lastActivity = Clock.Now();
				}
			}
			finally
			{
				connecting = false;
			}
			await OnConnectionStatusAsync("Connected", 0, "Connected to " + GetRemoteAddress() + ":" + GetRemotePort() + ".", "").ConfigureAwait(false);
			await ReadNextRecordAsync().ConfigureAwait(false);
		}

		private async Task<Socket> OpenSocketAsync(string host, int port)
		{
			IPAddress[] addresses;
			try
			{
				addresses = IPAddress.TryParse(host, out IPAddress literal) ? new[] { literal } : await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
			}
			catch (SocketException ex)
			{
				throw new SshException(ErrorConnectFailed, "Cannot resolve host \"" + host + "\": " + ex.Message);
			}
			SshException last = new SshException(ErrorConnectFailed, "Cannot resolve host \"" + host + "\".");
			foreach (IPAddress address in addresses)
			{
				Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					if (!string.IsNullOrEmpty(localHost) || localPort > 0)
					{
						IPAddress local = string.IsNullOrEmpty(localHost) ? (address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any) : IPAddress.Parse(localHost);
						s.Bind(new IPEndPoint(local, localPort));
					}
					using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(GetCancellationToken()))
					{
						if (timeout > 0) limit.CancelAfter(timeout * 1000);
						await s.ConnectAsync(new IPEndPoint(address, port), limit.Token).ConfigureAwait(false);
					}
					return s;
				}
				catch (OperationCanceledException)
				{
					s.Dispose();
					last = new SshException(ErrorConnectTimeout, "Timeout while connecting to " + host + ":" + port + ".");
				}
				catch (SocketException ex)
				{
					s.Dispose();
					last = new SshException(ErrorConnectFailed, "Cannot connect to " + host + ":" + port + ": " + ex.Message);
				}
			}
			throw last;
		}

		/// <summary>
		/// Closes the socket: a first argument of true starts serving an accepted connection
		/// instead (the listener's connection task), which pumps events until it closes; abort
		/// closes without a graceful shutdown.
		/// </summary>
		public async Task CloseAsync(bool serve, bool abort)
		{
			if (serve)
			{
				await ServeAcceptedAsync().ConfigureAwait(false);
				return;
			}
			Socket s;
			lock (stateLock)
			{
				s = socket;
				if (s == null && !connected) return;
				closing = true;
				socket = null;
				connected = false;
				receiving = false;
			}
			if (s != null)
			{
				try
				{
					if (!abort) s.Shutdown(SocketShutdown.Both);
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
				s.Dispose();
			}
			try
			{
				await RaiseDisconnectedAsync(0, "Connection closed.").ConfigureAwait(false);
			}
			finally
			{
				closing = false;
			}
		}

		/// <summary>True while the connection is being closed (errors of the closing are not reported).</summary>
		public bool IsConnectionClosing() { return closing; }

		/// <summary>Runs an accepted connection: announces it, then pumps events until it closes.</summary>
		private async Task ServeAcceptedAsync()
		{
			await RaiseConnectedAsync(0, "OK").ConfigureAwait(false);
			while (IsConnected())
			{
				try
				{
					await WaitForDataAsync().ConfigureAwait(false);
				}
				catch (SshException ex)
				{
					await ConnectRequestAsync(ex.GetCode(), ex.Message, GetCancellationToken()).ConfigureAwait(false);
					await CloseAsync(false, true).ConfigureAwait(false);
				}
			}
		}

		/// <summary>SetConnected: connects (true) or disconnects (false) the socket. Sessions layer their protocol on it.</summary>
		public virtual async Task SetBlockingAsync(bool connect)
		{
			if (connect) await OpenConnectionAsync().ConfigureAwait(false);
			else await CloseAsync(false, false).ConfigureAwait(false);
		}

		/// <summary>The receive buffer the connection starts a read with (empty: the default).</summary>
		public void SetReceiveBuffer(byte[] template) { receiveTemplate = template ?? LicenseChecker.EmptyBytes; }
		public byte[] GetReceiveBuffer() { return receiveTemplate; }

		/// <summary>Closes without notifications and clears buffered input (before reconnecting).</summary>
		public void ResetConnection()
		{
			Socket s;
			lock (stateLock)
			{
				s = socket;
				socket = null;
				connected = false;
				receiving = false;
				input.Clear();
			}
			if (s != null) s.Dispose();
		}

		public void Dispose()
		{
			Dispose(true);
		}

		public virtual void Dispose(bool disposing)
		{
			ResetConnection();
			MarkDisposed();
		}
		#endregion

		#region sending
		/// <summary>Writes all bytes; the socket takes them as fast as the peer reads.</summary>
		public async Task WriteBytesAsync(byte[] data, int offset, int length)
		{
			Socket s = socket;
			if (s == null || !connected) throw new SshException(ErrorNotConnected, "Not connected.");
			await sendLock.WaitAsync().ConfigureAwait(false);
			int sent = 0;
			try
			{
				while (sent < length)
				{
					sent += await s.SendAsync(new ArraySegment<byte>(data, offset + sent, length - sent), SocketFlags.None).ConfigureAwait(false);
				}
			}
			catch (SocketException ex)
			{
				bytesWritten = sent;
				throw new SshException(ErrorSocket, "Socket error while sending: " + ex.Message);
			}
			catch (ObjectDisposedException)
			{
				throw new SshException(ErrorNotConnected, "Not connected.");
			}
			finally
			{
				sendLock.Release();
			}
			bytesWritten = sent;
			lastActivity = Clock.Now();
			ResetIdleTimer();
		}

		public Task WriteBytesAsync(byte[] data) { return WriteBytesAsync(data, 0, data.Length); }
		/// <summary>Writes a piece of a buffer (the flags of the writers above are kept for callers).</summary>
		public Task WriteBytesAsync(byte[] data, int offset, int length, int flags) { return WriteBytesAsync(data, offset, length); }
		public int GetBytesWritten() { return bytesWritten; }

		/// <summary>Writes a line of text followed by CR LF.</summary>
		public Task WriteLineAsync(string text)
		{
			return WriteBytesAsync(TextConverter.StringToBytes(text + LineEnding, charset));
		}

		/// <summary>Ends sending: the write side of the socket is shut down.</summary>
		public void ShutdownSend()
		{
			Socket s = socket;
			if (s != null)
			{
				try { s.Shutdown(SocketShutdown.Send); }
				catch (SocketException) { }
			}
		}
		#endregion

		#region receiving and the event pump
		/// <summary>Turns delivery of received data to DeliverAsync on or off.</summary>
		public void SetReceiving(bool value) { receiving = value; }
		public bool IsReceiving() { return receiving; }

		/// <summary>
		/// Reads one line (without its CR LF) of at most <paramref name="maxLength"/> bytes,
		/// leaving the bytes after it buffered for the packet reader.
		/// </summary>
		public async Task<string> ReadLineAsync(int maxLength)
		{
			while (true)
			{
				byte[] buffered;
				lock (input) buffered = input.ToArray();
				int eol = Array.IndexOf(buffered, (byte)10);
				if (eol >= 0 || buffered.Length >= maxLength)
				{
					int take = eol >= 0 ? eol + 1 : maxLength;
					lock (input) input.Remove(0, take);
					int len = eol >= 0 ? eol : take;
					if (len > 0 && buffered[len - 1] == 13) len--;
					return StringHelper.GetString(buffered, 0, len);
				}
				if (!IsConnected()) throw new SshException(1001, "Connection closed while reading a line.");
				await PumpAsync(100, false).ConfigureAwait(false);
			}
		}

		/// <summary>Waits for and handles the next events (data, close, timer ticks).</summary>
		public Task WaitForDataAsync() { return PumpAsync(50, true); }

		/// <summary>
		/// One round of the event loop: what is buffered is delivered when delivery is on (all of
		/// it in raw mode; in line mode one line, or the bytes asked for by SetMaxLineLength),
		/// otherwise the socket is read into the buffer. When another caller is pumping, this one
		/// waits for it instead. Timeouts and interrupts surface as errors here.
		/// </summary>
		private async Task PumpAsync(int waitMillis, bool deliver)
		{
			CancellationToken token = GetCancellationToken();
			if (token.IsCancellationRequested) throw new SshException(ErrorInterrupted, "Interrupted.");
			if (!await pumpLock.WaitAsync(waitMillis).ConfigureAwait(false)) return;
			byte[] pending = null;
			bool whole = false;
			try
			{
				long now = Clock.Now();
				if (now - lastTick >= 1000)
				{
					lastTick = now;
					if (IsConnected()) await ReadAsync(1).ConfigureAwait(false);
					await WaitForDataAsync(1).ConfigureAwait(false);
					if (idleDeadline > 0 && now > idleDeadline)
					{
						await ConnectRequestAsync(ErrorConnectTimeout, "Idle timeout.", token).ConfigureAwait(false);
						await CloseAsync(false, false).ConfigureAwait(false);
						return;
					}
				}
				if (deliver && receiving && TakeDeliverable(out pending, out whole)) return;
				Socket s = socket;
				if (s == null || !connected)
				{
					await Task.Delay(Math.Min(waitMillis, 20)).ConfigureAwait(false);
					return;
				}
				byte[] buffer = readBuffer;
				if (buffer == null || buffer.Length != receiveBufferSize) readBuffer = buffer = new byte[receiveBufferSize];
				int read;
				using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(token))
				{
					wait.CancelAfter(waitMillis);
					try
					{
						read = await s.ReceiveAsync(new ArraySegment<byte>(buffer), SocketFlags.None, wait.Token).ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						if (token.IsCancellationRequested) throw new SshException(ErrorInterrupted, "Interrupted.");
						if (timeout > 0 && Clock.Now() - lastActivity > timeout * 1000L)
						{
							lastActivity = Clock.Now();
							throw new SshException(ErrorConnectTimeout, "Timeout: no data received for " + timeout + " seconds.");
						}
						return;
					}
					catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
					{
						await LostConnectionAsync(ErrorSocket, ex.Message).ConfigureAwait(false);
						return;
					}
				}
				if (read == 0)
				{
					await LostConnectionAsync(0, "Connection closed by the remote host.").ConfigureAwait(false);
					return;
				}
				lastActivity = Clock.Now();
				ResetIdleTimer();
				lock (input) input.Write(buffer, 0, read);
				if (deliver && receiving) TakeDeliverable(out pending, out whole);
			}
			finally
			{
				pumpLock.Release();
			}
			if (pending != null) await DeliverAsync(pending, whole).ConfigureAwait(false);
		}

		/// <summary>
		/// The next piece of buffered input to deliver: in raw mode all of it; in line mode a line
		/// without its terminator (whole), a piece of MaxLineLength bytes of a longer line, or,
		/// with no terminator, exactly MaxLineLength bytes (whole).
		/// </summary>
		private bool TakeDeliverable(out byte[] data, out bool whole)
		{
			data = null;
			whole = false;
			lock (input)
			{
				int length = input.GetLength();
				if (length == 0) return false;
				byte[] buffered = input.ToArray();
				if (!lineMode)
				{
					input.Clear();
					data = buffered;
					return true;
				}
				if (lineTerminator.Length == 0)
				{
					int want = maxLineLength > 0 ? maxLineLength : length;
					if (length < want) return false;
					data = new byte[want];
					Array.Copy(buffered, data, want);
					input.Remove(0, want);
					whole = true;
					return true;
				}
				int end = ByteAccumulator.IndexOf(buffered, lineTerminator);
				if (end < 0)
				{
					if (maxLineLength <= 0 || length < maxLineLength) return false;
					data = new byte[maxLineLength];
					Array.Copy(buffered, data, maxLineLength);
					input.Remove(0, maxLineLength);
					return true;
				}
				data = new byte[end];
				Array.Copy(buffered, data, end);
				input.Remove(0, end + lineTerminator.Length);
				whole = true;
				return true;
			}
		}

		public Task SetReceivingAsync(bool receiving) { SetReceiving(receiving); return Task.CompletedTask; }
		/// <summary>The sync twin's IsConnected, the name a forwarding channel uses.</summary>
		public bool IsClosed() { return IsConnected(); }
		/// <summary>The state number of a forwarding channel (its twin's _MtF).</summary>
		public void SetState(int value) { state = value; }
		public int GetState() { return state; }

		/// <summary>The number of received bytes not yet read or delivered.</summary>
		public int GetBufferedInputLength() { lock (input) return input.GetLength(); }

		private async Task LostConnectionAsync(int code, string description)
		{
			Socket s = socket;
			socket = null;
			connected = false;
			receiving = false;
			if (s != null) s.Dispose();
			await RaiseDisconnectedAsync(code, description).ConfigureAwait(false);
		}
		#endregion

		#region notifications
		// Chains (outermost name first; each default calls the next):
		//   data received:   DeliverAsync -> ReceiveDataAsync
		//   connected:       SendDisconnectAsync(int, string) -> ReportWarningAsync -> OnConnectedAsync
		//   disconnected:    OnErrorAsync(int, string) -> ReportErrorAsync -> OnDisconnectedAsync
		//   error:           OnErrorWithTokenAsync -> SendLine -> ConnectAsync(int, string, token) -> ConnectRequestAsync (and OnError for the sync callers)
		//   status:          ConnectAsync(string, int, string, string, token) -> OnConnectionStatusAsync
		//   configuration:   ReadHostIdentityAsync -> RequestPromptAsync -> HandleRequestAsync -> GetOrSetConfigAsync
		//   log level:       GetLogLevel -> GetProtocolMinor (and the setters)
		//   timeout:         SetOperationTimeout -> SetTimeoutSeconds -> SetTimeout (GetTimeoutSeconds -> GetTimeout)
		//   target name:     GetKerberosSpn -> GetServerIdentification -> GetTargetName (and the setters)
		//   interrupt:       ShutdownAsync2 / CancelAsync -> InterruptAsync; InterruptSession: WaitForIdleAsync -> ProcessQueueAsync -> ReceiveLoopAsync

		private async Task RaiseConnectedAsync(int code, string description)
		{
			await SendDisconnectAsync(code, description).ConfigureAwait(false);
			await StartAsync().ConfigureAwait(false);
			await CloseAsync().ConfigureAwait(false);
		}

		private async Task RaiseDisconnectedAsync(int code, string description)
		{
			await OnErrorAsync(code, description).ConfigureAwait(false);
		}

		/// <summary>The connection is up (after any firewall and handshake): announces it.</summary>
		protected internal Task AnnounceConnectedAsync(int code, string description) { return RaiseConnectedAsync(code, description); }

		/// <summary>Incoming data (the connection's DataIn); SshConnectionBase hands it on.</summary>
		public virtual Task DeliverAsync(byte[] data, bool isFinal) { return Task.CompletedTask; }

		/// <summary>The socket is connected; the default announces the connection.</summary>
		public virtual Task ReadNextRecordAsync() { return RaiseConnectedAsync(0, "OK"); }

		/// <summary>The connection can carry data now (after the connected notifications).</summary>
		public virtual Task StartAsync() { return Task.CompletedTask; }

		public virtual Task SendDisconnectAsync(int code, string description) { return ReportWarningAsync(code, description); }
		public virtual Task ReportWarningAsync(int code, string description) { return OnConnectedAsync(code, description); }
		public virtual Task OnConnectedAsync(int code, string description) { return Task.CompletedTask; }

		public virtual Task OnErrorAsync(int code, string description) { return ReportErrorAsync(code, description); }
		public virtual Task ReportErrorAsync(int code, string description) { return SendRequestAsync(code, description); }
		public virtual Task SendRequestAsync(int code, string description) { return OnDisconnectedAsync(code, description); }
		public virtual Task OnDisconnectedAsync(int code, string description) { return Task.CompletedTask; }

		public virtual Task OnErrorWithTokenAsync(int code, string description, CancellationToken cancellationToken) { return SendLine(code, description, cancellationToken); }
		public virtual Task SendLine(int code, string description, CancellationToken cancellationToken) { return ConnectAsync(code, description, cancellationToken); }
		public virtual Task ConnectAsync(int code, string description, CancellationToken cancellationToken) { return ConnectRequestAsync(code, description, cancellationToken); }
		/// <summary>An error that does not end the current call (the connection's Error event).</summary>
		public virtual Task ConnectRequestAsync(int code, string description, CancellationToken cancellationToken) { return Task.CompletedTask; }
		/// <summary>The synchronous form of the error notification.</summary>
		public virtual void OnError(int code, string description) { SendError(code, description); }
		public virtual void SendError(int code, string description) { LogProtocolMessage(code, description); }

		public virtual Task ConnectAsync(string connectionEvent, int code, string description, string detail, CancellationToken cancellationToken) { return OnConnectionStatusAsync(connectionEvent, code, description, detail); }
		public virtual Task OnConnectionStatusAsync(string connectionEvent, int code, string description, string detail) { return Task.CompletedTask; }

		/// <summary>The synchronous error notification (not awaited).</summary>
		public virtual void LogProtocolMessage(int code, string description) { TaskHelper.Forget(ConnectRequestAsync(code, description, GetCancellationToken())); }

		/// <summary>Reports an error that does not end the current call.</summary>
		public virtual void ReportException(Exception e)
		{
			if (e == null) return;
			OnError(SshException.ErrorCodeOf(e), SshException.ErrorMessageOf(e));
		}

		/// <summary>The connection can take data now (after the connected notifications).</summary>
		public virtual Task CloseAsync() { return Task.CompletedTask; }
		/// <summary>Whether the connection (or the server) is active.</summary>
		public virtual bool GetIsActive() { return active; }
		public virtual void SetIsActive(bool value) { active = value; }
		/// <summary>A connection's timer tick from its server: the idle check.</summary>
		public virtual async Task CheckIdleTimeoutAsync(int ticks)
		{
			await WaitForDataAsync(ticks).ConfigureAwait(false);
			if (idleDeadline > 0 && Clock.Now() > idleDeadline)
			{
				await ConnectRequestAsync(ErrorConnectTimeout, "Idle timeout.", GetCancellationToken()).ConfigureAwait(false);
				await CloseAsync(false, false).ConfigureAwait(false);
			}
		}

		/// <summary>The server's timer tick (its connections' idle checks).</summary>
		internal virtual Task ProcessAsync(int ticks) { return Task.CompletedTask; }
		/// <summary>A server's own start and stop of the connection it forwards (none here).</summary>
		public virtual Task ReconnectAsync() { return Task.CompletedTask; }
		public virtual Task StopAsync3() { return Task.CompletedTask; }
		public virtual Task ConnectAsync() { return Task.CompletedTask; }
		internal virtual Task ReceiveLoopAsync() { return Task.CompletedTask; }

		/// <summary>The timer tick while connected (keep-alives); the argument is the seconds elapsed.</summary>
		internal virtual Task ReadAsync(int ticks) { return Task.CompletedTask; }
		/// <summary>The timer tick of every pump round.</summary>
		internal virtual Task WaitForDataAsync(int ticks) { return Task.CompletedTask; }

		protected internal virtual Task<string> ReadHostIdentityAsync(OptionReader args) { return RequestPromptAsync(args); }
		protected internal virtual Task<string> RequestPromptAsync(OptionReader args) { return HandleRequestAsync(args); }
		protected internal virtual Task<string> HandleRequestAsync(OptionReader args) { return GetOrSetConfigAsync(args); }

		public virtual int GetLogLevel() { return GetProtocolMinor(); }
		public virtual void SetLogLevel(int value) { SetProtocolMinor(value); }
		public virtual int GetProtocolMinor() { return logLevel; }
		public virtual void SetProtocolMinor(int value) { logLevel = value; }

		public virtual void SetOperationTimeout(int seconds) { SetTimeoutSeconds(seconds); }
		public virtual void SetTimeoutSeconds(int seconds) { SetTimeout(seconds); }
		public virtual int GetTimeoutSeconds() { return GetTimeout(); }

		public virtual string GetKerberosSpn() { return kerberosSpn; }
		public virtual void SetKerberosSpn(string value) { kerberosSpn = value ?? ""; }
		public virtual string GetServerIdentification() { return GetTargetName(); }
		public virtual void SetServerIdentification(string value) { SetTargetName(value); }
		#endregion
	}
}
