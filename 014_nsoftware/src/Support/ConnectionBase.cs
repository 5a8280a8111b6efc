using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// One TCP connection of the engine: the socket (opened to RemoteHost:RemotePort, directly or
	/// through a firewall/proxy, or handed over by a listener), timeouts, charset, line mode for
	/// the SSH version exchange, and an event pump. There is no background thread: the thread
	/// that waits (DoEvents, WaitForEvent) reads the socket and delivers the data through
	/// ReceiveBytes, so every callback runs on a thread that called into the engine.
	///
	/// Several of the names callers use do not say what the member does, and some say something
	/// else; each member states its meaning. In particular SetVersionCore/GetRemoteHost hold the
	/// remote host and SetMaxChannels/GetDefaultWindow the remote port (SshSession's
	/// SetRemoteVersion2/SetMaxChannelCountInternal pass the host and port through them), and the
	/// notifications are: OnCloseReceived = connected, OnDisconnectReceived = disconnected,
	/// OnConnectionLost = ready to send. The server settings copied onto an accepted connection are
	/// kept in this class's settings table.
	/// </summary>
	internal class ConnectionBase : IDisposable
	{
		#region error codes
		public const int ErrorAlreadyConnected = 104;
		public const int ErrorNoRemoteHost = 112;
		public const int ErrorBusy = 143;
		public const int ErrorWouldBlock = 135;
		public const int ErrorNotConnected = 107;
		public const int ErrorInterrupted = 114;
		public const int ErrorConnectFailed = 125;
		public const int ErrorConnectTimeout = 301;
		public const int ErrorSocket = 302;
		public const int ErrorFirewall = 118;
		public const int ErrorUnsupported = 700;
		public const int ErrorUnexpectedMessage = 1103;
		public const int ErrorKexMessage = 1038;
		public const int ErrorNoReconnect = 1037;
		public const int ErrorCannotOpenFile = 1102;
		public const int ErrorCannotCreateFile = 1102;
		public const int ErrorCannotReadFile = 1106;
		public const int ErrorCannotWriteFile = 1106;
		public const int FileReadErrorCode = 1106;
		public const int FileWriteErrorCode = 1106;
		public const int IoErrorCode = 1106;
		public const int WarningCode = 1100;
		public const int ErrorConnectionClosed = 1001;
		#endregion

		#region constants
		/// <summary>The end of line of protocol text and logs.</summary>
		public const string LineEnding = "\r\n";
		public const int MillisPerSecond = 1000;
		public const int ChannelBufferSize = 32768;
		/// <summary>Packets longer than this are refused before authentication.</summary>
		public const int MaxPreAuthPacketLength = 262144;
		/// <summary>Directory flag of the SFTP server's file attributes.</summary>
		public const int DirectoryFlag = 0x4000;
		/// <summary>The default receive buffer size (SetReceiveBufferSize).</summary>
		public const int DefaultReceiveBufferSize = 65536;
		/// <summary>Transfer streams given by the caller stay open (AttachOutput's ownsStream).</summary>
		public const bool OwnsTransferStreams = false;
		#endregion

		#region state
		protected internal object Owner;
		protected internal object syncRoot;
		protected internal Socket socket;
		private readonly bool accepted;
		private bool connected;
		private bool receiving;
		private bool lineMode;
		private bool singleLineMode;
		private byte[] lineTerminator = new byte[] { 10 };
		private bool blocking = true;
		private bool singleChannel;
		private bool keepAliveEnabled;
		private bool secure;
		private int bufferSize = 65536;
		private int receiveBufferSize = DefaultReceiveBufferSize;
		private int sendBufferSize = 65536;
		private byte[] receiveBufferTemplate = EmptyBytes.Empty;
		private readonly ByteQueue2 input = new ByteQueue2();
		private int bytesWritten;
		private long lastActivity;
		private long lastTick;
		private Thread pumpThread;
		private Thread ownerThread;
		private volatile bool interrupted;

		protected internal int timeout;
		private int idleTimeout;
		private long idleDeadline;
		private string remoteHost = "";
		private int remotePort;
		private int defaultPort;
		private string localHost = "";
		private int localPort;
		private string charset = "UTF-8";
		private string targetName = "";
		private NativeFirewall firewall;
		private int logLevel = 1;
		private string productCode = "";
		private string productName = "";
		private string productVersion = "";
		private string buildNumber = "";

		/// <summary>An error raised by an event handler, kept to be thrown at the end of the call.</summary>
		protected internal EngineException pendingError;
		protected internal EngineException CancelException;
		protected internal bool closeStreams;
		protected internal EngineException lastError;

		/// <summary>Server settings copied onto this connection when it is accepted.</summary>
		private readonly Dictionary<string, object> settings = new Dictionary<string, object>();
		/// <summary>The preferred DH group size of an accepted connection.</summary>
		public int PreferredDHGroupBits = 2048;
		/// <summary>The TLS identity of an accepted connection.</summary>
		protected internal readonly TlsIdentity tlsIdentity = new TlsIdentity();
		#endregion

		public ConnectionBase(object owner, object syncRoot) : this(owner, null, syncRoot) { }

		/// <summary>
		/// With a socket, the connection was accepted by a listener and is already open.
		/// </summary>
		public ConnectionBase(object owner, Socket socket, object syncRoot)
		{
			Owner = owner;
			this.syncRoot = syncRoot ?? new object();
			this.socket = socket;
			accepted = socket != null;
			connected = accepted;
			lastActivity = NowMillis();
		}

		private static long NowMillis() { return ArrayHelper.NowMillis(); }

		#region synchronization and ownership
		public object SyncRoot { get { return syncRoot; } }
		public object GetSyncRoot() { return syncRoot; }
		public void SetSyncRoot(object value) { if (value != null) syncRoot = value; }
		public object GetSyncObject() { return syncRoot; }
		public void SetSyncObject(object value) { SetSyncRoot(value); }

		public virtual void AttachEvents(object owner) { Owner = owner; }
		public virtual void DetachEvents() { Owner = null; }

		/// <summary>Marks the calling thread as the one running the current operation.</summary>
		public void BeginOperation()
		{
			lock (syncRoot)
			{
				ownerThread = Thread.CurrentThread;
				interrupted = false;
			}
		}

		public void EndOperation()
		{
			lock (syncRoot) ownerThread = null;
		}

		/// <summary>Wakes every thread waiting on the sync root.</summary>
		public void SignalStateChanged() { ThreadWaiter.PulseAll(syncRoot); }
		public void CompleteWait() { SignalStateChanged(); }
		public void BeginWait() { BeginOperation(); }
		public void EndWait() { EndOperation(); SignalStateChanged(); }

		public Thread GetOwnerThread() { return ownerThread; }

		/// <summary>Event-driven use: no timeout, the caller pumps events itself.</summary>
		public bool IsEventDriven { get { return GetTimeout() == 0; } }

		/// <summary>Asks the running operation to stop; its next wait throws "Interrupted".</summary>
		public virtual void Interrupt()
		{
			interrupted = true;
			InterruptSession();
			SignalStateChanged();
		}

		internal virtual void InterruptSession() { interrupted = true; }

		/// <summary>Cancels the running operation.</summary>
		public virtual void Cancel() { Interrupt(); }
		#endregion

		#region settings
		public virtual int GetTimeout() { return timeout; }
		public virtual void SetTimeout(int seconds) { timeout = Math.Max(0, seconds); }

		/// <summary>The remote host (set by SetRemoteVersion2/ConnectToEndpoint).</summary>
		public void SetVersionCore(string host) { remoteHost = host ?? ""; }
		public string GetRemoteHost() { return remoteHost; }
		/// <summary>The remote port (set by SetMaxChannelCountInternal/ConnectToEndpoint); 0 means the default port.</summary>
		public void SetMaxChannels(int port) { remotePort = port; }
		public int GetDefaultWindow() { return remotePort; }
		public void SetDefaultPort(int port) { defaultPort = port; }
		/// <summary>Connects to host:port (SshTunnelSession opens its forwarding and zombie-cleanup connections with it).</summary>
		public void ConnectToEndpoint(string host, int port) { SetVersionCore(host); SetMaxChannels(port); SetConnected(true); }

		public int GetRemotePort()
		{
			if (socket != null && socket.RemoteEndPoint is IPEndPoint ep) return ep.Port;
			return remotePort > 0 ? remotePort : defaultPort;
		}

		public string GetRemoteAddress()
		{
			if (socket != null && socket.RemoteEndPoint is IPEndPoint ep) return (ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address).ToString();
			return remoteHost;
		}

		public string GetRemoteHostIP() { return GetRemoteAddress(); }

		public string GetLocalHost() { return localHost; }
		public void SetLocalHost(string host) { localHost = host ?? ""; }

		/// <summary>The local address in use (or the configured local host before connecting).</summary>
		public string GetLocalAddress()
		{
			if (socket != null && socket.LocalEndPoint is IPEndPoint ep) return (ep.Address.IsIPv4MappedToIPv6 ? ep.Address.MapToIPv4() : ep.Address).ToString();
			return localHost;
		}

		public int GetLocalPort()
		{
			if (socket != null && socket.LocalEndPoint is IPEndPoint ep) return ep.Port;
			return localPort;
		}

		public void SetLocalPort(int port) { localPort = port; }

		public NativeFirewall GetFirewall() { return firewall; }
		public void SetFirewall(NativeFirewall value) { firewall = value; }
		public void SetProxy(NativeFirewall value) { firewall = value; }
		public NativeFirewall GetOptions() { return firewall; }
		public void SetOptions(NativeFirewall value) { firewall = value; }

		/// <summary>Takes the host's defaults for an accepted connection.</summary>
		public void ApplyDefaults(ConnectionOptions defaults)
		{
			if (defaults == null) return;
			SetTimeout(defaults.Timeout);
			SetIdleTimeout(defaults.IdleTimeout);
			SetKeepAliveEnabled(defaults.KeepAlive);
		}

		public string GetCharset() { return charset; }
		public void SetCharset(string value) { charset = string.IsNullOrEmpty(value) ? "UTF-8" : value; }
		public string GetEncoding() { return charset; }
		public void SetEncoding(string value) { SetCharset(value); }

		public virtual int GetLogLevel() { return logLevel; }
		public virtual void SetLogLevel(int value) { logLevel = value; }

		public void SetProductCode(string value) { productCode = value ?? ""; }
		public void SetProductName(string value) { productName = value ?? ""; }
		public void SetProductVersion(string value) { productVersion = value ?? ""; }
		public void SetBuildNumber(string value) { buildNumber = value ?? ""; }

		public void SetBlocking(bool value) { blocking = value; }
		public void SetBlockingMode(bool value) { blocking = value; }
		public void SetSingleChannel(bool value) { singleChannel = value; }
		public void SetKeepAliveEnabled(bool value)
		{
			keepAliveEnabled = value;
			if (socket != null) socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, value);
		}

		public void SetBufferSize(int value) { bufferSize = Math.Max(1024, value); }
		public void SetReceiveBufferSize(int value) { receiveBufferSize = value; if (socket != null) socket.ReceiveBufferSize = value; }
		public void SetSendBufferSize(int value) { sendBufferSize = value; if (socket != null) socket.SendBufferSize = value; }
		public void SetReceiveBuffer(byte[] template) { receiveBufferTemplate = template ?? EmptyBytes.Empty; }
		public void InitializeLimits(int maxLines, int minChunk) { SetSetting("LineLimit", maxLines); SetSetting("MinChunk", minChunk); }

		/// <summary>The idle timeout in seconds (0: none); the idle timer restarts on every read or write.</summary>
		public int GetIdleTimeout() { return idleTimeout; }
		public void SetIdleTimeout(int seconds) { idleTimeout = seconds; ResetIdleTimer(seconds); }
		public void SetIdleTime(int seconds) { ResetIdleTimer(seconds); }

		public void ResetIdleTimer(int seconds)
		{
			idleDeadline = seconds > 0 ? NowMillis() + seconds * 1000L : 0;
		}

		public void RestartIdleTimer() { ResetIdleTimer(idleTimeout); }

		/// <summary>Idle check from the server's timer: an idle connection past its deadline is closed.</summary>
		public void CheckIdleTimeout(int interval)
		{
			OnPumpTick(interval);
			if (idleDeadline > 0 && NowMillis() > idleDeadline)
			{
				RaiseError(ErrorConnectTimeout, "Idle timeout.");
				Close(false, false);
			}
		}

		public virtual string GetTargetName() { return targetName; }
		public virtual void SetTargetName(string value) { targetName = value ?? ""; }
		public virtual bool IsSecure() { return secure; }
		public virtual void SetSecure(bool value) { secure = value; }
		public bool _aUe() { return IsSecure(); }

		/// <summary>True when the connection may carry data now.</summary>
		public virtual bool IsTransportReady() { return IsConnected(); }

		public bool IsSingleLineMode() { return singleLineMode; }
		public void SetSingleLineMode(bool value) { singleLineMode = value; }
		public void SetLineMode(bool value) { lineMode = value; }
		public void SetLineTerminator(byte[] value) { lineTerminator = value ?? EmptyBytes.Empty; }

		/// <summary>Masking of secrets in logged packets is on unless the log level asks for raw data.</summary>
		public bool ShouldMaskPasswords() { return GetLogLevel() < 4; }

		/// <summary>True when this end opened the connection (it was not accepted by a listener).</summary>
		public bool IsClient() { return !accepted; }

		protected internal object GetSetting(string key) { lock (settings) return settings.TryGetValue(key, out object v) ? v : null; }
		protected internal void SetSetting(string key, object value) { lock (settings) settings[key] = value; }

		// Server-wide settings copied onto an accepted connection (see IConnectionHost.AcceptSocket).
		public void _MtF(int value) { SetSetting("RetryCount", value); }
		public void SetServerCertificate(byte[] value) { SetSetting("Certificate", value); }
		public void SetPersistent(bool value) { SetSetting("Persistent", value); }
		public void SetMaxLineLength(int value) { SetSetting("MaxLineLength", value); }
		/// <summary>The maximum line length handed to forwarded connections.</summary>
		public int GetMaxLineLength() { object v = GetSetting("MaxLineLength"); return v == null ? 65536 : (int)v; }
		public void SetLinger(bool value) { SetSetting("Linger", value); if (socket != null) socket.LingerState = new LingerOption(value, 0); }
		public void SetSslCipherStrength(int value) { SetSetting("SSLCipherStrength", value); }
		public void SetSslEnabledCipherSuites(string value) { SetSetting("SSLEnabledCipherSuites", value); }
		public void SetSslEnabledProtocols(int value) { SetSetting("SSLEnabledProtocols", value); }
		public void SetSslSecurityFlags(int value) { SetSetting("SSLSecurityFlags", value); }
		public void SetSslClientMode(bool value) { SetSetting("SSLClientMode", value); }
		public void SetEnabled(bool value) { SetSetting("Enabled", value); }
		public void SetUseTransportLayer(bool value) { SetSetting("UseTransportLayer", value); }
		public void SetSslStartMode(int value) { SetSetting("TransportMode", value); }
		public void SetCulture(string value) { SetSetting("Culture", value); }
		public void SetUICulture(string value) { SetSetting("UICulture", value); }
		public void SetServer(ServerBase host) { SetSetting("Host", host); }
		public void SetTransferLimit(long value) { SetSetting("TransferLimit", value); }
		public long GetTransferLimit() { object v = GetSetting("TransferLimit"); return v == null ? 0L : (long)v; }
		public void _Bne(object value) { SetSetting("_Bne", value); }
		public void _83d(object value) { SetSetting("_83d", value); }
		public void _KBd(object value) { SetSetting("_KBd", value); }
		public void _HcF(object value) { SetSetting("_HcF", value); }
		public void _b0b(object value) { SetSetting("_b0b", value); }
		public void _Nxb(object value) { SetSetting("_Nxb", value); }
		public void _hGd(object value) { SetSetting("_hGd", value); }
		public void _jlF(object value) { SetSetting("_jlF", value); }
		public void _LIF(object value) { SetSetting("_LIF", value); }
		public void _rGE(object value) { SetSetting("_rGE", value); }
		public void _JLB(object value) { SetSetting("_JLB", value); }
		public void _bZE(object value) { SetSetting("_bZE", value); }
		public void _Q9D(object value) { SetSetting("_Q9D", value); }
		public void SetCertificateStore(object value) { SetSetting("_iEb", value); }
		public void _AWF(object value) { SetSetting("_AWF", value); }
		public void _lad(object value) { SetSetting("_lad", value); }
		public void _o5D(object value) { SetSetting("_o5D", value); }
		public void _r8d(object value) { SetSetting("_r8d", value); }
		public void _vHA(object value) { SetSetting("_vHA", value); }
		public void _LHC(object value) { SetSetting("_LHC", value); }
		public void _rIA(object value) { SetSetting("_rIA", value); }
		public void _MYd(object value) { SetSetting("_MYd", value); }

		/// <summary>Process-wide TLS defaults (server certificate store and cipher suites).</summary>
		public static void SetServerDefaults(object defaults, string cipherSuites)
		{
			ServerDefaults = defaults;
			ServerCipherSuites = cipherSuites;
		}

		internal static object ServerDefaults;
		internal static string ServerCipherSuites;

		/// <summary>Named settings common to every connection; unknown names return "".</summary>
		protected internal virtual string GetOrSetConfig(ConfigArgs args)
		{
			if (args.Is("ConnectionTimeout") || args.Is("Timeout"))
			{
				if (args.IsGet()) return GetTimeout().ToString();
				SetTimeout(args.GetInt());
			}
			else if (args.Is("LocalHost"))
			{
				if (args.IsGet()) return GetLocalHost();
				SetLocalHost(args.GetValue());
			}
			else if (args.Is("LocalPort"))
			{
				if (args.IsGet()) return GetLocalPort().ToString();
				SetLocalPort(args.GetInt());
			}
			else if (args.Is("Charset") || args.Is("CodePage"))
			{
				if (args.IsGet()) return GetCharset();
				SetCharset(args.GetValue());
			}
			else if (args.Is("TCPKeepAlive") || args.Is("KeepAlive"))
			{
				if (args.IsGet()) return keepAliveEnabled.ToString();
				SetKeepAliveEnabled(args.GetBool());
			}
			else if (args.Is("InBufferSize"))
			{
				if (args.IsGet()) return receiveBufferSize.ToString();
				SetReceiveBufferSize(args.GetInt());
			}
			else if (args.Is("OutBufferSize"))
			{
				if (args.IsGet()) return sendBufferSize.ToString();
				SetSendBufferSize(args.GetInt());
			}
			else if (args.Is("LogLevel"))
			{
				if (args.IsGet()) return GetLogLevel().ToString();
				SetLogLevel(args.GetInt());
			}
			return "";
		}

		public string Config(string configuration) { return GetOrSetConfig(new ConfigArgs(configuration)); }
		#endregion

		#region connection
		public bool IsConnected() { return connected && socket != null; }
		public bool GetConnected() { return IsConnected(); }
		public bool IsAlive() { return IsConnected(); }

		/// <summary>True while a connect is under way.</summary>
		public bool IsConnecting() { return connecting; }
		private bool connecting;

		/// <summary>
		/// Connects (true) or disconnects (false) the socket. Subclasses layer their protocol on
		/// top and call this for the socket itself.
		/// </summary>
		public virtual void SetConnected(bool value)
		{
			if (value) StartConnection();
			else Close(false, false);
		}

		public virtual void StartSession() { SetConnected(true); }
		public void Connect() { SetConnected(true); }
		public void Disconnect() { SetConnected(false); }

		/// <summary>Opens the socket unless it is already open (the flags are kept for callers).</summary>
		public void OpenConnection(bool resolve, bool wait) { StartConnection(); }

		/// <summary>
		/// Opens the TCP connection to the remote host and port (or the default port), binding
		/// LocalHost/LocalPort when set and going through the firewall when one is set. Timeout
		/// bounds the connect; 0 waits as long as the system does.
		/// </summary>
		public void StartConnection()
		{
			if (IsConnected()) return;
			if (string.IsNullOrEmpty(remoteHost)) throw new EngineException(ErrorNoRemoteHost, "RemoteHost is not set.");
			int port = remotePort > 0 ? remotePort : defaultPort;
			NativeFirewall fw = firewall != null && firewall.FirewallType != 0 ? firewall : null;
			string connectHost = fw != null ? fw.Host : remoteHost;
			int connectPort = fw != null ? (fw.Port > 0 ? fw.Port : fw.DefaultPort()) : port;
			connecting = true;
			try
			{
				OnConnectionStatus("RemoteHostResolved", 0, "Connecting to " + connectHost + ":" + connectPort + ".", "");
				Socket s = OpenSocket(connectHost, connectPort);
				try
				{
					if (fw != null) fw.Negotiate(s, remoteHost, port, timeout);
				}
				catch
				{
					s.Dispose();
					throw;
				}
				s.ReceiveBufferSize = receiveBufferSize;
				s.SendBufferSize = sendBufferSize;
				if (keepAliveEnabled) s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
				s.NoDelay = true;
				lock (syncRoot)
				{
					socket = s;
					connected = true;
					input.Clear();
					lastActivity = NowMillis();
				}
			}
			finally
			{
				connecting = false;
			}
			OnConnectionStatus("Connected", 0, "Connected to " + GetRemoteAddress() + ":" + GetRemotePort() + ".", "");
			RaiseConnected(0, "OK");
			OnConnectionLost();
		}

		private Socket OpenSocket(string host, int port)
		{
			IPAddress[] addresses;
			try
			{
				addresses = IPAddress.TryParse(host, out IPAddress literal) ? new[] { literal } : Dns.GetHostAddresses(host);
			}
			catch (SocketException ex)
			{
				throw new EngineException(ex, ErrorConnectFailed, "Cannot resolve host \"" + host + "\": " + ex.Message);
			}
			if (addresses.Length == 0) throw new EngineException(ErrorConnectFailed, "Cannot resolve host \"" + host + "\".");
			Exception last = null;
			foreach (IPAddress address in addresses)
			{
				Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					if (localHost.Length > 0 || localPort > 0)
					{
						IPAddress local = localHost.Length > 0 ? IPAddress.Parse(localHost) : (address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any);
						s.Bind(new IPEndPoint(local, localPort));
					}
					if (timeout > 0)
					{
						using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
						{
							s.ConnectAsync(new IPEndPoint(address, port), cts.Token).AsTask().GetAwaiter().GetResult();
						}
					}
					else
					{
						s.Connect(new IPEndPoint(address, port));
					}
					return s;
				}
				catch (OperationCanceledException ex)
				{
					s.Dispose();
					last = new EngineException(ex, ErrorConnectTimeout, "Timeout while connecting to " + host + ":" + port + ".");
				}
				catch (SocketException ex)
				{
					s.Dispose();
					last = new EngineException(ex, ErrorConnectFailed, "Cannot connect to " + host + ":" + port + ": " + ex.Message);
				}
			}
			throw last is EngineException ee ? ee : new EngineException(last, ErrorConnectFailed, EngineException.MessageOf(last));
		}

		/// <summary>
		/// Closes the socket: a first argument of false closes, true starts serving an accepted
		/// connection on the calling thread until it closes (the listener's connection thread).
		/// </summary>
		public void Close(bool serve, bool abort)
		{
			if (serve)
			{
				ServeAccepted();
				return;
			}
			Socket s;
			lock (syncRoot)
			{
				s = socket;
				if (s == null && !connected) return;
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
			RaiseDisconnected(0, "Connection closed.");
			SignalStateChanged();
		}

		public void Abort() { Close(false, true); }

		/// <summary>Runs an accepted connection: announces it, then pumps events until it closes.</summary>
		private void ServeAccepted()
		{
			RaiseConnected(0, "OK");
			while (IsConnected())
			{
				try
				{
					lock (syncRoot) Pump(200);
				}
				catch (EngineException ex)
				{
					RaiseError(ex.GetCode(), ex.GetMessage());
					Close(false, true);
				}
			}
		}

		/// <summary>Closes without notifications and clears buffered input (before reconnecting).</summary>
		public void ResetConnection()
		{
			Socket s;
			lock (syncRoot)
			{
				s = socket;
				socket = null;
				connected = false;
				receiving = false;
				input.Clear();
			}
			if (s != null) s.Dispose();
		}

		/// <summary>Forgets per-session state; subclasses clear their own.</summary>
		public virtual void ResetSessionState()
		{
			pendingError = null;
			lastError = null;
			interrupted = false;
		}

		public virtual void ResetState() { ResetSessionState(); }

		/// <summary>Disconnects and restores the defaults.</summary>
		public virtual void Reset()
		{
			if (IsConnected()) Close(false, true);
			ResetSessionState();
		}

		public virtual void Dispose()
		{
			ResetConnection();
		}
		#endregion

		#region sending
		/// <summary>Writes all bytes, waiting as long as the socket needs; mode is kept for callers.</summary>
		public void WriteData(byte[] data, int offset, int length, int mode)
		{
			Socket s = socket;
			if (s == null || !connected) throw new EngineException(ErrorNotConnected, "Not connected.");
			int sent = 0;
			try
			{
				while (sent < length)
				{
					sent += s.Send(data, offset + sent, length - sent, SocketFlags.None);
				}
			}
			catch (SocketException ex)
			{
				bytesWritten = sent;
				throw new EngineException(ex, ErrorSocket, "Socket error while sending: " + ex.Message);
			}
			catch (ObjectDisposedException ex)
			{
				throw new EngineException(ex, ErrorNotConnected, "Not connected.");
			}
			bytesWritten = sent;
			lastActivity = NowMillis();
			ResetIdleTimer(idleTimeout);
		}

		public void WriteQueued(byte[] data, int mode) { WriteData(data, 0, data.Length, mode); }
		public void Write(byte[] data) { WriteData(data, 0, data.Length, 0); }
		public void Send(byte[] data, int mode) { WriteData(data, 0, data.Length, mode); }
		public void Write(byte[] data, int offset, int length) { WriteData(data, offset, length, 0); }
		public void WriteByte(int value) { Write(new byte[] { (byte)value }); }
		public void WriteEncodedText(string text) { Write(BufferHelper.GetBytes(text, charset)); }
		public int GetBytesWritten() { return bytesWritten; }

		/// <summary>Sends the rest of a stream.</summary>
		public void WriteStream(StreamAdapter stream)
		{
			byte[] buffer = new byte[bufferSize];
			int read;
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) WriteData(buffer, 0, read, 0);
		}

		public void FlushWrites() { }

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

		/// <summary>Sends data on the connection (sessions send it on their channel).</summary>
		public virtual void OnData(byte[] data) { Write(data); }

		/// <summary>Ends the input of the running operation; at this level it is interrupted.</summary>
		public virtual void HandleEof() { Interrupt(); }

		/// <summary>Writes a line of text followed by CR LF.</summary>
		public void WriteLine(string text)
		{
			Write(BufferHelper.GetBytes(text + LineEnding, charset));
		}

		/// <summary>An SSH-level disconnect; at this level the socket is closed.</summary>
		public virtual void SendDisconnect(int reason, string description, string category) { Close(false, false); }
		#endregion

		#region receiving and the event pump
		public void SetReceiving(bool value)
		{
			receiving = value;
			if (value) SignalStateChanged();
		}

		public bool IsReceiving() { return receiving; }

		/// <summary>
		/// Reads one line (without its CR LF) of at most <paramref name="maxLength"/> bytes,
		/// leaving the bytes after it buffered for the packet reader.
		/// </summary>
		public string ReadLine(int maxLength)
		{
			lock (syncRoot)
			{
				while (true)
				{
					byte[] buffered = input.ToArray();
					int eol = Array.IndexOf(buffered, (byte)10);
					if (eol >= 0 || buffered.Length >= maxLength)
					{
						int take = eol >= 0 ? eol + 1 : maxLength;
						input.Remove(0, take);
						int len = eol >= 0 ? eol : take;
						if (len > 0 && buffered[len - 1] == 13) len--;
						return BufferHelper.GetString(buffered, 0, len);
					}
					if (!IsConnected()) throw new EngineException(ErrorConnectionClosed, "Connection closed while reading a line.");
					Pump(100, false);
				}
			}
		}

		/// <summary>Waits for and handles the next events (data, close, timer ticks).</summary>
		public void DoEvents()
		{
			lock (syncRoot) Pump(50);
		}

		public void WaitForEvent() { DoEvents(); }
		public void WaitForSignal() { DoEvents(); }
		public void ProcessIncoming() { DoEvents(); }

		private void Pump(int waitMillis) { Pump(waitMillis, true); }

		/// <summary>
		/// One round of the event loop: buffered input is delivered when receiving is on,
		/// otherwise the socket is polled and read. When another thread is pumping, this one waits
		/// to be signalled instead. Timeouts and interrupts surface as errors here.
		/// </summary>
		private void Pump(int waitMillis, bool deliver)
		{
			if (interrupted && ownerThread == Thread.CurrentThread)
			{
				interrupted = false;
				throw new EngineException(ErrorInterrupted, "Interrupted.");
			}
			if (pumpThread != null && pumpThread != Thread.CurrentThread)
			{
				Monitor.Wait(syncRoot, waitMillis);
				return;
			}
			pumpThread = Thread.CurrentThread;
			try
			{
				long now = NowMillis();
				if (now - lastTick >= 1000)
				{
					lastTick = now;
					if (IsConnected()) OnKeepAliveTick(1);
					OnPumpTick(1);
				}
				if (deliver && receiving && !lineMode && input.GetLength() > 0)
				{
					byte[] pending = input.ToArray();
					input.Clear();
					Deliver(pending);
					return;
				}
				Socket s = socket;
				if (s == null || !connected)
				{
					Monitor.Wait(syncRoot, Math.Min(waitMillis, 20));
					return;
				}
				bool readable;
				try
				{
					readable = s.Poll(waitMillis * 1000, SelectMode.SelectRead);
				}
				catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
				{
					LostConnection(ErrorSocket, ex.Message);
					return;
				}
				if (!readable)
				{
					if (timeout > 0 && NowMillis() - lastActivity > timeout * 1000L)
					{
						lastActivity = NowMillis();
						throw new EngineException(ErrorConnectTimeout, "Timeout: no data received for " + timeout + " seconds.");
					}
					return;
				}
				byte[] buffer = new byte[bufferSize];
				int read;
				try
				{
					read = s.Receive(buffer);
				}
				catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
				{
					LostConnection(ErrorSocket, ex.Message);
					return;
				}
				if (read == 0)
				{
					LostConnection(0, "Connection closed by the remote host.");
					return;
				}
				lastActivity = NowMillis();
				ResetIdleTimer(idleTimeout);
				if (deliver && receiving && !lineMode && input.GetLength() == 0)
				{
					Deliver(BufferHelper.Copy(buffer, 0, read));
				}
				else
				{
					input.Write(buffer, 0, read);
				}
			}
			finally
			{
				pumpThread = null;
				Monitor.PulseAll(syncRoot);
			}
		}

		private void Deliver(byte[] data)
		{
			if (receiveBufferTemplate.Length > 0 && data.Length == 0) return;
			ReceiveBytes(data, false);
		}

		private void LostConnection(int code, string description)
		{
			Socket s = socket;
			socket = null;
			connected = false;
			receiving = false;
			if (s != null) s.Dispose();
			RaiseDisconnected(code, description);
		}

		/// <summary>Incoming data; the default hands it to ReceiveData.</summary>
		public virtual void ReceiveBytes(byte[] data, bool endOfLine) { ReceiveData(data, endOfLine); }
		/// <summary>Incoming data; the default hands it to OnDataReceived.</summary>
		public virtual void ReceiveData(byte[] data, bool endOfLine) { OnDataReceived(data, endOfLine); }
		/// <summary>Incoming data; the default drops it.</summary>
		public virtual void OnDataReceived(byte[] data, bool endOfLine) { }

		internal virtual void OnKeepAliveTick(int ticks) { }
		internal virtual void OnPumpTick(int ticks) { }
		#endregion

		#region notifications
		private void RaiseConnected(int code, string description)
		{
			OnCloseReceived(code, description);
			OnChannelOpened();
			ReportHandshake(code, description);
		}

		private void RaiseDisconnected(int code, string description)
		{
			OnDisconnectReceived(code, description);
			OnStatusChanged(code, description);
			ReportClosed();
			SignalStateChanged();
		}

		/// <summary>Raises the error notification through each of its hooks.</summary>
		protected internal void RaiseError(int code, string description)
		{
			OnError(code, description);
			OnErrorReceived(code, description);
			OnError2(code, description);
			ReportError(code, description);
		}

		public void FireError(int code, string description) { RaiseError(code, description); }

		/// <summary>The connection is established.</summary>
		public virtual void OnCloseReceived(int code, string description) { }
		/// <summary>The connection is closed.</summary>
		public virtual void OnDisconnectReceived(int code, string description) { }
		/// <summary>The connection can take more data.</summary>
		public virtual void OnConnectionLost() { }
		public virtual void OnChannelOpened() { }
		public virtual void OnStatusChanged(int code, string description) { }
		public virtual void OnConnectionStatus(string connectionEvent, int code, string description, string detail) { }
		public virtual void OnError(int code, string description) { }
		public virtual void OnErrorReceived(int code, string description) { }
		public virtual void OnError2(int code, string description) { }
		public virtual void OnLog(int level, string message, string logType) { ReportMessage(message); }
		public virtual void ReportError(int code, string description) { }
		public virtual void ReportClosed() { }
		public virtual void ReportHandshake(int code, string description) { }
		public virtual void ReportProgress(int code, string description) { }
		public virtual void ReportMessage(string message) { }
		/// <summary>A packet notification of a secure connection; nothing is sent at this level.</summary>
		public virtual void SendPacket(byte[] data, string first, string second, string third, bool[] accept) { }

		/// <summary>Writes a log line when the level is within LogLevel.</summary>
		public void WriteLog(int level, string message, string category)
		{
			if (level <= GetLogLevel()) OnLog(level, message, category);
		}

		/// <summary>Reports an error that does not end the current call.</summary>
		public virtual void ReportError(EngineException error) { RaiseError(error.GetCode(), error.GetMessage()); }
		public void HandleError(EngineException error) { ReportError(error); }
		public void ReportException(EngineException error) { ReportError(error); }

		/// <summary>Keeps an error thrown by an event handler.</summary>
		public void SetEventError(EngineException error) { pendingError = error; }
		public void RecordEventError(EngineException error) { pendingError = error; }
		public void SetLastError(EngineException error) { lastError = error; }
		#endregion

		#region helpers
		public static int CompareIgnoreCase(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }

		/// <summary>Closes every channel; subclasses with channels override.</summary>
		public virtual void CloseAll(bool force) { }
		public virtual void CloseSession() { Close(false, false); }
		public virtual void DisposeChannels() { }
		public void ResetChannels() { DisposeChannels(); }
		public void AbortTransfer() { Interrupt(); }
		#endregion
	}

	/// <summary>
	/// The identity of a secure connection (the "tlsIdentity" of TlsConnection): its label, and whether
	/// client authentication is asked for.
	/// </summary>
	internal class TlsIdentity
	{
		private IConnectionLabel label;
		private bool requestClientCertificate;

		public IConnectionLabel GetLabel() { return label ?? (label = new ConnectionLabel()); }
		public void SetRequestClientCertificate(bool value) { requestClientCertificate = value; }
		public bool RequestsClientCertificate() { return requestClientCertificate; }
	}

	/// <summary>The label of a secure connection (it holds the SSLEnabledCipherSuites value).</summary>
	internal interface IConnectionLabel
	{
		void SetIdentity(string identity);
		string GetIdentity();
	}

	internal class ConnectionLabel : IConnectionLabel
	{
		private string identity = "*";

		public void SetIdentity(string value) { identity = string.IsNullOrEmpty(value) ? "*" : value; }
		public string GetIdentity() { return identity; }
	}
}
