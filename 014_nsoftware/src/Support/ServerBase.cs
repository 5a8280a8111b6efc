using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AeadCiphers
{
	/// <summary>
	/// The listening side of the servers (and of the local-forwarding tunnel): the listening
	/// socket, accepting connections (through OnConnectionRequest/CheckClient and AcceptSocket),
	/// the server settings copied onto each accepted connection, and the relay of connection
	/// events to the host (IConnectionHost, the one subclass, keeps the connection table). The
	/// event pump runs on the thread that calls DoEvents.
	///
	/// Members with obfuscated names are the names the callers use; each states its meaning.
	/// Server settings with no behaviour of their own at this level are kept in the settings
	/// table and handed to accepted connections.
	/// </summary>
	internal class ServerBase : IDisposable
	{
		public const int ErrorNotListening = 100;
		public const int ErrorListen = 107;
		/// <summary>An error code used when the server has no certificate to offer.</summary>
		public const int ErrorNoCertificate = 270;
		/// <summary>The default receive buffer size of accepted connections.</summary>
		public const int DefaultReceiveBufferSize = 65536;
		/// <summary>The default send buffer size of accepted connections.</summary>
		public const int DefaultSendBufferSize = 65536;
		public const string DefaultServerEol = "\r\n";
		public const int DefaultWindowSize = 2097152;

		protected internal object Owner;
		protected internal object syncRoot;
		private Socket listener;
		private string localHost = "";
		private int localPort;
		private int backlog = 5;
		private int defaultTimeout = 60;
		private int defaultIdleTimeout;
		private int logLevel = 1;
		private string charset = "UTF-8";
		private string productName = "";
		private string buildNumber = "";
		private bool connectionState;
		private bool enabled;
		private bool active;
		private byte[] eol = EmptyBytes.Empty;
		private NativeFirewall firewall;
		private long lastTick;
		private int receiveWindowSize = DefaultWindowSize;
		private int sendWindowSize = DefaultWindowSize;
		protected internal EngineException pendingError;
		private readonly Dictionary<string, object> settings = new Dictionary<string, object>();

		/// <summary>Set while a listening restart must first drop the connections still open.</summary>
		protected internal bool _WPe;
		/// <summary>Accepted connections get their settings from this server.</summary>
		protected internal bool _5Pc;
		/// <summary>The server is listening.</summary>
		protected internal bool Listening { get { return listener != null; } }
		/// <summary>The TLS negotiation mode of the server (1 = implicit).</summary>
		protected internal int SslProvider;
		/// <summary>The TLS identity of the server.</summary>
		protected internal readonly TlsIdentity tlsIdentity = new TlsIdentity();

		public ServerBase(object owner, object syncRoot)
		{
			Owner = owner;
			this.syncRoot = syncRoot ?? new object();
		}

		#region synchronization
		public object SyncRoot { get { return syncRoot; } }
		public object Context { get { return syncRoot; } }
		public object GetSyncRoot() { return syncRoot; }
		public void SetSyncRoot(object value) { if (value != null) syncRoot = value; }

		/// <summary>The connection table of the host (IConnectionHost.Connections).</summary>
		protected internal Hashtable ConnectionTable
		{
			get { return this is IConnectionHost host ? host.Connections : new Hashtable(); }
		}

		/// <summary>The connection with the given id, or null.</summary>
		protected internal ConnectionBase FindConnection(string connectionId)
		{
			return connectionId == null ? null : (ConnectionBase)ConnectionTable[connectionId];
		}

		/// <summary>The connection table, for the Connections map of the component.</summary>
		public IDictionary GetConnectionMap() { return ConnectionTable; }
		#endregion

		#region settings
		public string GetLocalHost() { return localHost; }
		public void SetLocalHost(string value) { localHost = value ?? ""; }
		public string GetLocalAddress() { return listener != null && listener.LocalEndPoint is IPEndPoint ep ? ep.Address.ToString() : localHost; }

		public int GetLocalPort() { return listener != null && listener.LocalEndPoint is IPEndPoint ep ? ep.Port : localPort; }
		public void SetLocalPort(int value) { localPort = value; }

		public int GetConnectionBacklog() { return backlog; }
		public void SetConnectionBacklog(int value) { backlog = Math.Max(1, value); }

		public virtual int GetDefaultTimeout() { return defaultTimeout; }
		public virtual void SetDefaultTimeout(int value) { defaultTimeout = value; }

		public int GetDefaultIdleTimeout() { return defaultIdleTimeout; }
		public void SetDefaultIdleTimeout(int value) { defaultIdleTimeout = value; }

		public virtual int GetLogLevel() { return logLevel; }
		public virtual void SetLogLevel(int value) { logLevel = value; }
		public virtual string GetKerberosSpn() { return (string)GetSetting("KerberosSPN") ?? ""; }
		public virtual void SetKerberosSpn(string value) { SetSetting("KerberosSPN", value); }

		public string GetCharset() { return charset; }
		public void SetCharset(string value) { charset = string.IsNullOrEmpty(value) ? "UTF-8" : value; }

		public void SetProductName(string value) { productName = value ?? ""; }
		public void SetBuildNumber(string value) { buildNumber = value ?? ""; }

		public byte[] GetEol() { return eol; }
		public void SetEol(byte[] value) { eol = value ?? EmptyBytes.Empty; }

		public virtual NativeFirewall GetOptions() { return firewall; }
		public virtual void SetOptions(NativeFirewall value) { firewall = value; }

		public void SetReceiveWindowSize(int value) { receiveWindowSize = value; }
		public void SetSendWindowSize(int value) { sendWindowSize = value; }
		public int GetReceiveWindowSize() { return receiveWindowSize; }
		public int GetSendWindowSize() { return sendWindowSize; }

		/// <summary>Accepted connections are ready for data once the server is active.</summary>
		public bool IsTransportReady() { return active || listener != null; }
		/// <summary>Accepted connections start with TLS (implicit SSL).</summary>
		public bool IsSslEnabled() { return Setting("SSLEnabled", false); }

		/// <summary>The server's own name, used to label connection ids.</summary>
		public string GetServerNameSetting() { return (string)GetSetting("ServerName") ?? ""; }
		/// <summary>Whether user names are taken as UTF-8.</summary>
		public void SetUtf8Names(bool value) { SetSetting("UTF8Names", value); }

		protected internal object GetSetting(string key) { lock (settings) return settings.TryGetValue(key, out object v) ? v : null; }
		protected internal void SetSetting(string key, object value) { lock (settings) settings[key] = value; }
		private T Setting<T>(string key, T fallback) { object v = GetSetting(key); return v is T t ? t : fallback; }

		// Settings copied onto accepted connections (IConnectionHost.AcceptSocket).
		public void _MtF(int value) { SetSetting("RetryCount", value); }
		public void SetSslClientMode(bool value) { SetSetting("SSLClientMode", value); }
		public bool GetSslClientMode() { return Setting("SSLClientMode", false); }
		public void SetKeepAliveEnabled(bool value) { SetSetting("KeepAlive", value); }
		public bool GetKeepAliveEnabled() { return Setting("KeepAlive", false); }
		public void SetLinger(bool value) { SetSetting("Linger", value); }
		public bool GetLinger() { return Setting("Linger", true); }
		public void SetSslCipherStrength(int value) { SetSetting("SSLCipherStrength", value); }
		public int GetSslCipherStrength() { return Setting("SSLCipherStrength", 0); }
		public void SetSslEnabledProtocols(int value) { SetSetting("SSLEnabledProtocols", value); }
		public int GetSslEnabledProtocols() { return Setting("SSLEnabledProtocols", 0xC00); }
		public void SetSslSecurityFlags(int value) { SetSetting("SSLSecurityFlags", value); }
		public int GetSslSecurityFlags() { return Setting("SSLSecurityFlags", 0); }
		public void SetSslEnabledCipherSuites(string value) { SetSetting("SSLEnabledCipherSuites", value); }
		public string GetSslEnabledCipherSuites() { return Setting("SSLEnabledCipherSuites", "*"); }
		public void SetSslProvider(string value) { SetSetting("SSLProvider", value); }
		public string GetSslProvider() { return Setting<string>("SSLProvider", null); }
		public void SetUseTransportLayer(bool value) { SetSetting("UseTransportLayer", value); }
		public bool GetUseTransportLayer() { return Setting("UseTransportLayer", false); }
		public void SetSslStartMode(int value) { SetSetting("TransportMode", value); }
		public int GetSslStartMode() { return Setting("TransportMode", 0); }
		public void SetReceiveBufferSize(int value) { SetSetting("InBufferSize", value); }
		public int GetReceiveBufferSize() { return Setting("InBufferSize", DefaultReceiveBufferSize); }
		public void SetSendBufferSize(int value) { SetSetting("OutBufferSize", value); }
		public int GetSendBufferSize() { return Setting("OutBufferSize", DefaultSendBufferSize); }
		public string GetCulture() { return Setting("Culture", ""); }
		public string GetUICulture() { return Setting("UICulture", ""); }
		/// <summary>The transfer limit handed to accepted connections.</summary>
		public long GetTransferLimit() { return Setting("TransferLimit", 0L); }
		/// <summary>True when the server certificate has a usable private key.</summary>
		public bool HasCertificateKey() { return Setting("CertificateHasKey", false); }
		/// <summary>The server certificate store (null when none is set).</summary>
		public object GetCertificateStore() { return GetSetting("CertificateStore"); }
		/// <summary>The server-wide TLS defaults.</summary>
		public object GetTlsDefaults() { return GetSetting("TLSDefaults"); }
		public object _4dB() { return GetSetting("_4dB"); }
		public object _n6B() { return GetSetting("_n6B"); }
		public object _4dc() { return GetSetting("_4dc"); }
		public object _zMb() { return GetSetting("_zMb"); }
		public object _B3d() { return GetSetting("_B3d"); }
		public object _aoc() { return GetSetting("_aoc"); }
		public object _96C() { return GetSetting("_96C"); }
		public object _qTF() { return GetSetting("_qTF"); }
		public object _ZuE() { return GetSetting("_ZuE"); }
		public object _joB() { return GetSetting("_joB"); }
		public object _mac() { return GetSetting("_mac"); }
		public object _98E() { return GetSetting("_98E"); }
		public object _Pgb() { return GetSetting("_Pgb"); }
		public object _Efc() { return GetSetting("_Efc"); }
		public object _lEC() { return GetSetting("_lEC"); }
		public object _IbF() { return GetSetting("_IbF"); }
		public object _1Db() { return GetSetting("_1Db"); }
		public object _wEd() { return GetSetting("_wEd"); }
		public object _nHF() { return GetSetting("_nHF"); }
		public object _FXc() { return GetSetting("_FXc"); }

		/// <summary>Config entries of the server; the chain ends here with "" for unknown names.</summary>
		public string Config(string configuration) { return ConfigureSetting(new ConfigArgs(configuration)); }
		protected internal virtual string ConfigureSetting(ConfigArgs args) { return GetSetting(args); }
		protected internal virtual string GetSetting(ConfigArgs args) { return GetOption(args); }

		protected internal virtual string GetOption(ConfigArgs args)
		{
			if (args.Is("LogLevel"))
			{
				if (args.IsGet()) return GetLogLevel().ToString();
				SetLogLevel(args.GetInt());
			}
			else if (args.Is("Charset") || args.Is("CodePage"))
			{
				if (args.IsGet()) return charset;
				SetCharset(args.GetValue());
			}
			else if (args.Is("ServerName"))
			{
				if (args.IsGet()) return GetServerNameSetting();
				SetSetting("ServerName", args.GetValue());
			}
			return "";
		}
		#endregion

		#region listening
		public bool IsListening() { return listener != null; }
		public bool GetActive() { return active; }

		/// <summary>Starts (true) or stops (false) listening on LocalHost:LocalPort.</summary>
		public virtual void SetListening(bool listening)
		{
			if (listening == (listener != null)) return;
			if (!listening)
			{
				Socket l = listener;
				listener = null;
				l.Dispose();
				return;
			}
			IPAddress address = localHost.Length > 0 ? IPAddress.Parse(localHost) : IPAddress.IPv6Any;
			Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				if (address.Equals(IPAddress.IPv6Any)) s.DualMode = true;
				s.Bind(new IPEndPoint(address, localPort));
				s.Listen(backlog);
			}
			catch (SocketException ex)
			{
				s.Dispose();
				throw new EngineException(ex, ErrorListen, "Cannot listen on port " + localPort + ": " + ex.Message);
			}
			listener = s;
		}

		public virtual void SetActive(bool value)
		{
			ApplyActivation(value);
			SetListening(value);
			active = value;
		}

		public void StartListening() { SetActive(true); }
		public void StopListening() { SetListening(false); }

		/// <summary>Stops listening and closes every connection.</summary>
		public void Shutdown()
		{
			SetActive(false);
			foreach (object key in new ArrayList(ConnectionTable.Keys))
			{
				ConnectionBase c = FindConnection(key as string);
				if (c != null) c.Close(false, false);
			}
		}

		public virtual void ApplyActivation(bool activate) { }
		public virtual void SetEnabled(bool value) { enabled = value; }
		public virtual bool IsEnabled() { return enabled; }
		protected internal virtual bool CanAcceptConnection() { return listener != null; }

		/// <summary>Takes an accepted socket; returns false when it was refused.</summary>
		protected internal virtual bool AcceptSocket(Socket socket) { return false; }

		protected internal virtual void OnConnectionRequest(string address, int port, bool[] accept) { }
		protected internal virtual void HandleConnectionRequest(string address, int port, bool[] accept) { }

		/// <summary>
		/// Handles pending events: accepts waiting connections (asking OnConnectionRequest
		/// first), and once a second runs the timers (UpdateConnections, keep-alives, idle).
		/// </summary>
		public void DoEvents()
		{
			Socket l = listener;
			if (l != null)
			{
				while (l.Poll(0, SelectMode.SelectRead))
				{
					Socket accepted;
					try { accepted = l.Accept(); }
					catch (SocketException) { break; }
					string address = ThreadWaiter.GetRemoteAddress(accepted);
					int port = ThreadWaiter.GetRemotePort(accepted);
					bool[] accept = new bool[] { CanAcceptConnection() };
					OnConnectionRequest(address, port, accept);
					HandleConnectionRequest(address, port, accept);
					if (!accept[0] || !AcceptSocket(accepted)) accepted.Dispose();
				}
			}
			long now = ArrayHelperNow();
			if (now - lastTick >= 1000)
			{
				lastTick = now;
				UpdateConnections(1);
				SendKeepAliveToConnections(1);
				OnIdle(1);
			}
			Process();
			ThreadWaiter.Wait(syncRoot, 20);
		}

		private static long ArrayHelperNow() { return ScpIO.ArrayHelper.NowMillis(); }

		internal virtual void UpdateConnections(int interval) { }
		internal virtual void SendKeepAliveToConnections(int seconds) { }
		internal virtual void OnIdle(int seconds) { }
		public virtual void Process() { }
		#endregion

		#region connection state (local forwarding)
		public bool GetConnectionState() { return connectionState; }
		public virtual void SetConnectionState(bool value) { connectionState = value; }
		public virtual void Apply() { }
		public virtual bool IsConnected() { return connectionState; }
		public virtual void Restart() { connectionState = false; }
		public virtual void CloseConnection() { StopListening(); }
		public virtual void ResetServer() { Shutdown(); }
		public virtual void Reset() { ResetServer(); }

		/// <summary>Closes the connection with the given id.</summary>
		public void Disconnect(string connectionId)
		{
			ConnectionBase c = FindConnection(connectionId);
			if (c != null)
			{
				DisposeConnection(c);
				c.Close(false, false);
			}
		}

		protected internal virtual void DisposeConnection(object connection) { }

		/// <summary>Closes the connections queued for removal (all of them when closeAll).</summary>
		public void CheckConnections(bool closeAll, bool abort)
		{
			foreach (object key in new ArrayList(ConnectionTable.Keys))
			{
				ConnectionBase c = FindConnection(key as string);
				if (c != null && (closeAll || !c.IsConnected())) c.Close(false, abort);
			}
		}
		#endregion

		#region connection events (relayed to the host)
		private IConnectionHost Host { get { return this as IConnectionHost; } }

		/// <summary>
		/// A connection is established. The host counts it for its shutdown (OnConnectionClosed
		/// is its connect report, as the async RemoveClientAsync is).
		/// </summary>
		public void RelayConnected(string connectionId, int code, string description)
		{
			OnConnectedSetupKeys(connectionId, code, description);
			HandleConnected(connectionId, code, description);
			if (Host != null) Host.OnConnectionClosed(connectionId, code, description);
		}

		/// <summary>
		/// A connection is closed with a code. The host then takes it out of its table
		/// (OnConnectionError, as the async RemoveSocketAsync).
		/// </summary>
		public void RelayDisconnected(string connectionId, int code, string description)
		{
			OnDisconnected(connectionId, code, description);
			HandleDisconnected(connectionId, code, description);
			if (Host != null) Host.OnConnectionError(connectionId, code, description);
		}

		/// <summary>A connection reports an error; the host gets it as a line for that connection.</summary>
		public void RelayError(string connectionId, int code, string description)
		{
			OnError(connectionId, code, description);
			HandleError(connectionId, code, description);
			if (Host != null) Host.HandleLog(connectionId, code, description);
		}

		/// <summary>A connection is gone.</summary>
		public void RelayClosed(string connectionId)
		{
			RelayDisconnected(connectionId, 0, "Connection closed.");
			if (Host != null) Host.HandleRemoved(connectionId);
		}

		/// <summary>Data arrived on a connection.</summary>
		public void RelayDataIn(string connectionId, byte[] data, bool complete)
		{
			HandleDataIn(connectionId, data, complete);
			if (Host != null) Host.HandleData(connectionId, data, complete);
		}

		/// <summary>A connection's status changed.</summary>
		public void RelayProgress(string connectionId, int code, string description)
		{
			HandleLog(code, description, connectionId);
			if (Host != null) Host.HandleLog(connectionId, 2, description);
		}

		public void RelayMessage(string connectionId, string message)
		{
			if (Host != null) Host.ForwardMessage(connectionId, message);
		}

		public void RelayPacket(string connectionId, byte[] data, string first, string second, string third, bool[] flags)
		{
			if (Host != null) Host.ForwardData(connectionId, data, first, second, third, flags);
		}

		public void RelayAttributes(string connectionId, string first, string second, int[] numbers, string[] names, string[] values, string[] extras)
		{
			if (Host != null) Host.ForwardMultiple(connectionId, first, second, numbers, names, values, extras);
		}

		protected internal virtual void OnConnectedSetupKeys(string connectionId, int code, string description) { }
		protected internal virtual void OnDisconnected(string connectionId, int code, string description) { }
		protected internal virtual void OnError(string connectionId, int code, string description) { }
		public virtual void OnError(int code, string description) { OnError("", code, description); }

		protected internal virtual void HandleConnected(string connectionId, int code, string description) { }
		protected internal virtual void HandleDisconnected(string connectionId, int code, string description) { }
		protected internal virtual void HandleDataIn(string connectionId, byte[] data, bool complete) { }
		protected internal virtual void HandleError(string connectionId, int code, string description) { }
		public virtual void HandleLog(int level, string message, string connectionId) { }
		public virtual void LogMessage(int level, string message) { }

		/// <summary>Keeps an error thrown by an event handler.</summary>
		public void SetEventError(EngineException error) { pendingError = error; }

		/// <summary>Gives the events to a new owner.</summary>
		public virtual void AssignEvents(object owner) { Owner = owner; }
		#endregion

		public virtual void Dispose()
		{
			if (listener != null) StopListening();
		}
	}

	/// <summary>
	/// The defaults a host copies onto each accepted connection (IConnectionHost.ApplyDefaults).
	/// </summary>
	internal class ConnectionOptions
	{
		public int Timeout;
		public int IdleTimeout;
		public bool KeepAlive;
	}

	/// <summary>
	/// A cloneable engine object (channel, argument, attribute); the default Clone is a
	/// member-wise copy.
	/// </summary>
	internal abstract class ArgumentBase : ICloneable
	{
		public virtual object Clone() { return MemberwiseClone(); }
	}
}
