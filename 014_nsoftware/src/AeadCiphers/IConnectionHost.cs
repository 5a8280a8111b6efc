/*
 * Manages the server side of many client connections. It accepts sockets, filters them by the
 * allowed and blocked client lists, builds a connection for each one (a TlsConnection by default)
 * with the server's settings copied in, and stores it in the Connections table under a generated
 * string ID. Callers then send data, change settings or close a connection by that ID through
 * GetConnection, which throws error 126 for an unknown ID. Connection callbacks are forwarded to
 * the owner when it implements IRemoteFileEvents, and the Forward methods go to it when it
 * implements IFileTransferEvents. CloseAllConnections depends on the Connections table and the
 * PendingRemovals list staying in step, because callbacks add and remove IDs under syncRoot while
 * it waits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	///   Data structure used for server-side connection management.
	/// </summary>

	internal class IConnectionHost : ServerBase
	{
		/// <summary>
		/// Guards CloseAllConnections against running twice at once. It is set under syncRoot and
		/// cleared in a finally block, so an exception during shutdown does not leave it stuck at
		/// true.
		/// </summary>
		private bool closing = false;
		protected internal bool Enabled;
		protected internal IFileTransferEvents RemoteHost;
		protected internal int MaxConnections = 100000;
		protected internal ConnectionOptions ConnectionDefaults = new ConnectionOptions();
		public const int InvalidConnectionError = 126;
		public const int ReservedCodeA = 105;
		public const int ReservedCodeB = 108;
		private bool persistent = false;
		private int retryCount = 0;
		private int connectionTimeout = 0;
		private int idleTimeout = 0;
		private int preferredDHGroupBits = 2048;
		/// <summary>
		/// Maps each string connection ID created in AcceptSocket to its ConnectionBase. Entries
		/// are added in AcceptSocket and removed by the close and error callbacks.
		/// </summary>
		public Hashtable Connections = new Hashtable();
		/// <summary>
		/// Holds the IDs that reported code 0 through OnConnectionClosed. CloseAllConnections
		/// compares its count with the table's count, and OnConnectionError takes IDs out again.
		/// </summary>
		public ObjectList PendingRemovals = new ObjectList();
		private IRemoteFileEvents fileEvents;
		private byte[] certificate = EmptyBytes.Empty;
		private int maxLineLength = 2048;
		private string allowedClients = "*";
		private string blockedClients = "";

		public IConnectionHost(object owner, object state) : base(owner, state)
		{
			// The owner is checked separately against the two event interfaces. Either reference
			// stays null when the owner lacks that interface, and every Notify and Forward method
			// then does nothing.
			if(owner is IRemoteFileEvents)
			{
				fileEvents = (IRemoteFileEvents) owner;
			}
			// Initialize runs before the IFileTransferEvents branch, so the SSL client and start
			// modes set there are not overwritten by the defaults.
			Initialize();
			if(owner is IFileTransferEvents)
			{
				RemoteHost = (IFileTransferEvents) owner;
				SetSslClientMode(false);
				try
				{
					// An EngineException from setting the start mode is swallowed, so construction
					// still succeeds with whatever mode was in place before.
					SetSslStartMode(3);
				}
				catch(EngineException)
				{
				}
			}
		}

		public override void Reset()
		{
			Initialize();
		}

		/// <summary>
		/// Reset calls this, so it must restore every per-server default. It gives the server a
		/// new, empty Connections table and PendingRemovals list. It does not touch idleTimeout,
		/// allowedClients or blockedClients, so Reset leaves those values as they were.
		/// </summary>
		private void Initialize()
		{
			MaxConnections = 100000;
			closing = false;
			Enabled = false;
			ConnectionDefaults = new ConnectionOptions();
			// initialize transport params
			SetUseTransportLayer(false);
			SetSslEnabledProtocols(0xC00);
			preferredDHGroupBits = 2048;
			// initialize the client list
			Connections = new Hashtable();
			PendingRemovals = new ObjectList();
			certificate = EmptyBytes.Empty;
			persistent = false;
			retryCount = 0;
			connectionTimeout = 0;
			maxLineLength = 2048;
			_MtF(0);
			// The send and receive buffer sizes are set only when the OS major version is 6 or
			// higher. Otherwise the base class values stay in place.
			if(ProtocolConstants.GetOsMajorVersion() >= 6)
			{
				SetSendBufferSize(65536);
				SetReceiveBufferSize(DefaultReceiveBufferSize);
			}
			_WPe = false;
			_5Pc = true;
		}

		public override void SetListening(bool listening)
		{
			// The existing connections are closed only on a transition from not listening to
			// listening. Calling this again while the server already listens leaves them open.
			if(listening && !Listening)
			{
				CloseAllConnections();
			}
			base.SetListening(listening);
		}

		/// <summary>
		/// Each Send method resolves the ID through GetConnection and writes on that connection
		/// only. An unknown ID throws EngineException 126 before any bytes are written.
		/// </summary>
		public virtual void SendString(object connectionId, string text)
		{
			GetConnection(connectionId).WriteEncodedText(text);
		}

		public void SendMessage(object connectionId, StreamAdapter stream)
		{
			GetConnection(connectionId).WriteStream(stream);
		}

		public void SendBytes(object connectionId, byte[] data)
		{
			GetConnection(connectionId).Write(data);
		}

		public void SendBuffer(object connectionId, byte[] data)
		{
			GetConnection(connectionId).Write(data);
		}
		
		public void SendSegment(object connectionId, byte[] data, int offset, int length)
		{
			GetConnection(connectionId).Write(data, offset, length);
		}

		public virtual void SendEncoded(object connectionId, string text)
		{
			// The text is encoded with the server's charset and not the connection's own. The two
			// start equal, because AcceptSocket copies GetCharset into each connection, but they
			// can drift apart if either one is changed later.
			SendBuffer(connectionId, BufferHelper.GetBytes(text, GetCharset()));
		}

		public void SendResponse(object connectionId, StreamAdapter stream)
		{
			GetConnection(connectionId).WriteStream(stream);
		}

		public void SendLine(object connectionId, string line)
		{
			// DefaultServerEol is appended before encoding, so the line terminator goes out in the
			// same write as the text.
			GetConnection(connectionId).Write(TextEncoder.GetBytes(line + DefaultServerEol));
		}

		public void SendReply(object connectionId, StreamAdapter stream)
		{
			GetConnection(connectionId).WriteStream(stream);
		}

		public void SendByte(object connectionId, int value)
		{
			GetConnection(connectionId).WriteByte(value);
		}

		public void FlushConnection(object connectionId)
		{
			GetConnection(connectionId).FlushWrites();
		}

		public void ShutdownSend(object connectionId)
		{
			GetConnection(connectionId).ShutdownSend();
		}

		/// <summary>
		/// DisconnectClient and DropClient end a connection differently. The first calls
		/// SetConnected(false) and the second calls Abort.
		/// </summary>
		public virtual void DisconnectClient(object connectionId)
		{
			GetConnection(connectionId).SetConnected(false);
		}

		public void DropClient(string connectionId)
		{
			GetConnection(connectionId).Abort();
		}

		public void StopServer()
		{
			CloseAllConnections();
		}

		public void Activate()
		{
			ApplyActivation(true);
		}

		public void Deactivate()
		{
			ApplyActivation(false);
		}

		/// <summary>
		///   Deactivates the server and closes all of its connections.
		/// </summary>
		public virtual void CloseAllConnections()
		{
			lock(syncRoot)
			{
				// A second caller returns at once while a shutdown is already in progress; it does
				// not wait for that shutdown to finish.
				if(closing)
				{
					return;
				}
				closing = true;
				try
				{
					ApplyActivation(false);
				}
				catch(EngineException)
				{
				}
			}
			try
			{
				// This waits until every connection in the table has either reported itself
				// connected (code 0) or been removed.
				while(PendingRemovals.Count < ThreadWaiter.Count(Connections))
				{
					DoEvents();
				}
				// The loop enumerates a clone of the table, because callbacks on other threads
				// remove entries while connections are closing. Each lookup still takes syncRoot
				// so that it reads the live table.
				IEnumerator keys = ThreadWaiter.Keys((Hashtable) Connections.Clone());
				while(keys.MoveNext())
				{
					object key = keys.Current;
					object connection = null;
					lock(syncRoot)
					{
						connection = ThreadWaiter.Get(Connections, key);
					}
					if(connection != null && connection is ConnectionBase)
					{
						((ConnectionBase) connection).Close(false, false);
					}
				}
				// This blocks until the disconnect reports have emptied the table.
				while(ThreadWaiter.Count(Connections) > 0)
				{
					DoEvents();
				}
				PendingRemovals.Clear();
			}
			finally
			{
				closing = false;
			}
		}

		public void RefreshIdle(object connectionId)
		{
			ConnectionBase connection = GetConnection(connectionId);
			// Passes the connection's current timeout back to SetTimeout, which re-applies the
			// same value.
			connection.SetTimeout(connection.GetTimeout());
		}

		public void RestartIdleTimer(object connectionId)
		{
			GetConnection(connectionId).RestartIdleTimer();
		}

		public override void SetEnabled(bool enabled)
		{
			Enabled = enabled;
		}

		public override bool IsEnabled()
		{
			return Enabled;
		}

		/// <summary>
		/// This method handles both queries and assignments. A query returns the value as a string,
		/// for example a MaxConnections of 100000 gives "100000". An assignment applies the value
		/// and falls through to the final return "". Names not listed here go to base.GetSetting.
		/// </summary>
		protected internal override string GetSetting(ConfigArgs args)
		{
			if(args.Is("MaxConnections"))
			{
				if(args.IsQuery())
				{
					return GetMaxConnections() + "";
				}
				SetMaxConnections(args.GetInt());
			}
			else if(args.Is("MaxLineLength") || args.Is("DefaultMaxLineLength"))
			{
				if(args.IsQuery())
				{
					return GetMaxLineLength() + "";
				}
				SetMaxLineLength(args.GetInt());
			}
			else if(args.Is("PreferredDHGroupBits"))
			{
				if(args.IsQuery())
				{
					return preferredDHGroupBits + "";
				}
				preferredDHGroupBits = args.GetInt();
			}
			else if(args.Is("SSLProvider"))
			{
				if(args.IsQuery())
				{
					return GetSslProvider() ?? "";
				}
				SetSslProvider(args.GetValue());
			}
			else if(args.Is("SSLCipherStrength"))
			{
				if(args.IsQuery())
				{
					return GetSslCipherStrength() + "";
				}
				SetSslCipherStrength(args.GetInt());
			}
			else if(args.Is("SSLEnabledProtocols"))
			{
				if(args.IsQuery())
				{
					return GetSslEnabledProtocols() + "";
				}
				SetSslEnabledProtocols(args.GetInt());
			}
			else if(args.Is("SSLEnabledCipherSuites") || args.Is("DefaultSSLEnabledCipherSuites"))
			{
				// When an index is present, the setting applies to that one connection. The cast
				// to TlsConnection throws if CreateConnection returned another ConnectionBase
				// type. Without an index, the server-wide list is used.
				if(!BufferHelper.IsEmpty(args.GetIndex()))
				{
					TlsConnection connection = (TlsConnection) GetConnection(args.GetIndex());
					if(args.IsQuery())
					{
						return connection.GetSslEnabledCipherSuites();
					}
					connection.SetSslEnabledCipherSuites(args.GetValue());
				}
				else
				{
					if(args.IsQuery())
					{
						return GetSslEnabledCipherSuites();
					}
					SetSslEnabledCipherSuites(args.GetValue());
				}
			}
			else if(args.Is("SSLSecurityFlags"))
			{
				if(args.IsQuery())
				{
					return GetSslSecurityFlags() + "";
				}
				SetSslSecurityFlags(args.GetInt());
			}
			else if(args.Is("SSLClientMode"))
			{
				if(args.IsQuery())
				{
					return GetSslClientMode() + "";
				}
				SetSslClientMode(args.GetBool());
			}
			else if(args.Is("KeepAlive"))
			{
				if(args.IsQuery())
				{
					return GetKeepAliveEnabled() + "";
				}
				SetKeepAliveEnabled(args.GetBool());
			}
			else if(args.Is("Linger"))
			{
				if(args.IsQuery())
				{
					return GetLinger() + "";
				}
				SetLinger(args.GetBool());
			}
			else if(args.Is("DefaultConnectionTimeout"))
			{
				if(args.IsQuery())
				{
					return GetConnectionTimeout() + "";
				}
				SetConnectionTimeout(args.GetInt());
			}
			else if(args.Is("AllowedClients"))
			{
				if(args.IsQuery())
				{
					return GetAllowedClients();
				}
				SetAllowedClients(args.GetValue());
			}
			else if(args.Is("BlockedClients"))
			{
				if(args.IsQuery())
				{
					return GetBlockedClients();
				}
				SetBlockedClients(args.GetValue());
			}
			else if(args.Is("DefaultIdleTimeout"))
			{
				if(args.IsQuery())
				{
					return GetIdleTimeout() + "";
				}
				SetIdleTimeout(args.GetInt());
			}
			else if(args.Is("IdleTimeout"))
			{
				// IdleTimeout applies only to a single indexed connection. With an empty index,
				// both queries and assignments return "" and change nothing; the server-wide value
				// is DefaultIdleTimeout.
				if(!BufferHelper.IsEmpty(args.GetIndex()))
				{
					ConnectionBase connection = GetConnection(args.GetIndex());
					if(args.IsQuery())
					{
						return connection.GetIdleTimeout() + "";
					}
					connection.SetIdleTimeout(args.GetInt());
				}
			}
			else if
			(
				args.Is("SSLNegotiatedVersion") ||
				args.Is("SSLNegotiatedCipherEncAlg") ||
				args.Is("SSLNegotiatedCipher") ||
				args.Is("SSLNegotiatedCipherSuite") ||
				args.Is("SSLNegotiatedKeySize") ||
				args.Is("SSLNegotiatedKeyExchange") ||
				args.Is("SSLNegotiatedKeyExchangeSize")
			)
			{
				// A negotiated-SSL query needs a connection index and is answered by that
				// connection's Config. A query without an index returns "", and assignments go to
				// the base class.
				if(args.IsQuery())
				{
					if(!BufferHelper.IsEmpty(args.GetIndex()))
					{
						return GetConnection(args.GetIndex()).Config(args.GetName());
					}
				}
				else
				{
					return base.GetSetting(args);
				}
			}
			else
			{
				return base.GetSetting(args);
			}
			return "";
		}

		public byte[] GetCertificate()
		{
			return certificate;
		}

		public void SetCertificate(byte[] value)
		{
			certificate = value;
		}

		public bool IsPersistent()
		{
			return persistent;
		}

		public void SetPersistent(bool value)
		{
			persistent = value;
		}

		/// <summary>
		///   List of clients that may connect to this server.
		/// </summary>
		public string GetAllowedClients()
		{
			return allowedClients;
		}

		public void SetAllowedClients(string value)
		{
			allowedClients = value;
		}

		/// <summary>
		///   The list of clients that are blocked from connecting.
		/// </summary>
		public string GetBlockedClients()
		{
			lock(syncRoot)
			{
				return blockedClients;
			}
		}

		public void SetBlockedClients(string value)
		{
			lock(syncRoot)
			{
				blockedClients = value;
			}
		}

		public int GetRetryCount()
		{
			return retryCount;
		}

		public virtual void SetRetryCount(int value)
		{
			retryCount = value;
			// Any retry count above 0 also makes the TLS identity request a client certificate,
			// and a value of 0 or less turns that request off.
			tlsIdentity.SetRequestClientCertificate((value > 0));
		}

		/// <summary>
		///   The timeout value to use for new connections.
		/// </summary>
		public int GetConnectionTimeout()
		{
			return connectionTimeout;
		}

		public void SetConnectionTimeout(int value)
		{
			connectionTimeout = value;
		}

		/// <summary>
		///   The idle timeout value to use for new connections.
		/// </summary>
		public virtual int GetIdleTimeout()
		{
			return idleTimeout;
		}

		public virtual void SetIdleTimeout(int value)
		{
			idleTimeout = value;
		}

		/// <summary>
		///   The maximum line length to use for new connections.
		/// </summary>
		public int GetMaxLineLength()
		{
			return maxLineLength;
		}

		public void SetMaxLineLength(int value)
		{
			maxLineLength = value;
		}

		/// <summary>
		///   Checks to see if another connection is allowed.
		/// </summary>
		protected internal override bool CanAcceptConnection()
		{
			// The current table size is compared with the limit. For example, with a limit of
			// 100000 and 99999 entries the method returns true, and with 100000 entries it returns
			// false.
			return Connections.Count < MaxConnections;
		}

		/// <summary>
		///   Activates or deactivates the server.
		/// </summary>
		public override void ApplyActivation(bool activate)
		{
			// The checks and the shared defaults apply only when activating with SSL on.
			// Deactivating goes straight to the base class.
			if(activate && IsSslEnabled())
			{
				if(GetCertificateStore() == null)
				{
					string message = "A valid certificate is required before the server can be activated.";
					throw new EngineException(ErrorNoCertificate, message);
				}
				// The method throws code 202 only when all three conditions hold: SslProvider is
				// 1, both bits of 0x3000 are set in the enabled protocols, and HasCertificateKey
				// is false.
				if((SslProvider == 1) && ((GetSslEnabledProtocols() & 0x3000) == 0x3000) && !HasCertificateKey())
				{
					throw new EngineException(202, "TLS1.3 is not supported on the current version of Windows.");
				}
				// SetServerDefaults is called on the ConnectionBase type itself, so the TLS
				// defaults and cipher suites are pushed before the base class starts activation.
				ConnectionBase.SetServerDefaults(GetTlsDefaults(), GetSslEnabledCipherSuites());
			}
			base.ApplyActivation(activate);
		}

		/// <summary>
		///   Checks to see if a connection attempt is allowed and, if so, accepts it.
		/// </summary>
		protected internal override bool AcceptSocket(Socket socket)
		{
			bool[] accept = new bool[]{Connections.Count < MaxConnections};
			// accept[0] is replaced by the blocked and allowed checks on the remote address. A
			// client passes only if it is absent from the blocked list and present in the allowed
			// list.
			accept[0] = !IsClientBlocked(ThreadWaiter.GetRemoteAddress(socket)) && IsClientAllowed(ThreadWaiter.GetRemoteAddress(socket));
			// The decision is passed as a one-element array, so the handler behind CheckClient can
			// change accept[0]. Its value after this call decides whether the socket is taken.
			CheckClient(ThreadWaiter.GetRemoteAddress(socket), ThreadWaiter.GetRemotePort(socket), accept);
			if(accept[0])
			{
				// The ID joins the socket's hash code and ArrayHelper.NextId() as strings. For
				// example, a hash of 4021 and a NextId of 9 give "40219". Every callback casts the
				// ID back to string.
				string connectionId = ((object) socket).GetHashCode().ToString() + ScpIO.ArrayHelper.NextId();
				ConnectionBase connection = CreateConnection(socket, connectionId);
				connection.SetLineMode(false);
				connection._MtF(GetRetryCount());
				connection.SetTimeout(GetConnectionTimeout());
				connection.SetServerCertificate(GetCertificate());
				connection.SetPersistent(IsPersistent());
				connection.SetMaxLineLength(GetMaxLineLength());
				connection.SetLinger(GetLinger());
				connection._Bne(_4dB());
				connection._83d(_n6B());
				connection.SetKeepAliveEnabled(GetKeepAliveEnabled());
				connection.SetReceiveBufferSize(GetReceiveBufferSize());
				connection.SetSendBufferSize(GetSendBufferSize());
				connection._KBd(_4dc());
				connection.SetTransferLimit(GetTransferLimit());
				connection._HcF(_zMb());
				connection.SetCharset(GetCharset());
				connection.SetCulture(GetCulture());
				connection.SetUICulture(GetUICulture());
				connection._b0b(_B3d());
				connection._Nxb(_aoc());
				connection._hGd(DefaultSendBufferSize);
				connection._jlF(_96C());
				connection.SetSslCipherStrength(GetSslCipherStrength());
				connection.SetSslEnabledCipherSuites(GetSslEnabledCipherSuites());
				connection.SetSslEnabledProtocols(GetSslEnabledProtocols());
				connection._LIF(_qTF());
				connection._rGE(_ZuE());
				connection._JLB(_joB());
				connection._bZE(_mac());
				connection.SetSslSecurityFlags(GetSslSecurityFlags());
				connection._Q9D(_98E());
				connection.SetSslStartMode(GetSslStartMode());
				connection._jlF(_96C());
				connection.SetSslClientMode(false);
				connection.SetCertificateStore(GetCertificateStore());
				connection._AWF(_Pgb());
				connection._lad(_Efc());
				connection.SetEnabled(IsEnabled());
				connection.SetServer(this);
				connection.SetUseTransportLayer(GetUseTransportLayer());
				connection.PreferredDHGroupBits = preferredDHGroupBits;
				connection.SetIdleTimeout(GetIdleTimeout());
				connection._o5D(_lEC());
				connection._r8d(_IbF());
				connection._vHA(_1Db());
				connection._LHC(_wEd());
				connection._rIA(_nHF());
				connection._MYd(_FXc());
				// The connection is added to the table only after every setting has been copied,
				// so a lookup by its ID never finds a half-configured connection.
				ThreadWaiter.Put(Connections, connectionId, connection);
				// Each accepted socket gets its own background thread. Because the thread is
				// marked as background, it does not keep the process alive.
				new Thread(delegate()
				{
					Thread.CurrentThread.IsBackground = true;
					ApplyCulture(connection);
				}).Start();
			}
			return accept[0];
		}

		/// <summary>
		/// Failures to build a CultureInfo from the configured names are ignored, and the thread
		/// keeps its current culture. Close(true, false) is then called while holding the
		/// connection's own sync root.
		/// </summary>
		protected internal virtual void ApplyCulture(object connection)
		{
			try
			{
				if (!BufferHelper.IsEmpty(GetUICulture())) {
					Thread.CurrentThread.CurrentUICulture = new CultureInfo(GetUICulture());
				}

				if (!BufferHelper.IsEmpty(GetCulture())) {
					Thread.CurrentThread.CurrentCulture = new CultureInfo(GetCulture());
				}
			}
			catch (Exception) {
			}
			ConnectionBase tlsConnection = (ConnectionBase) connection;
			lock(tlsConnection.GetSyncRoot())
			{
				tlsConnection.Close(true, false);
			}
		}

		/// <summary>
		///   Generates a new connection object.
		/// </summary>
		protected internal virtual ConnectionBase CreateConnection(Socket socket, string connectionId)
		{
			// The connection shares the server's syncRoot, so locks taken by the connection and by
			// the server exclude each other. ConnectionDefaults is applied before AcceptSocket
			// copies the per-server values in.
			TlsConnection connection = new TlsConnection(this, socket, syncRoot, connectionId);
			connection.ApplyDefaults(ConnectionDefaults);
			return connection;
		}

		public void SetMaxConnections(int value)
		{
			lock(syncRoot)
			{
				MaxConnections = value;
			}
		}

		public int GetMaxConnections()
		{
			lock(syncRoot)
			{
				return MaxConnections;
			}
		}

		/// <summary>
		///   The table of connections.
		/// </summary>
		public Hashtable GetConnections()
		{
			return Connections;
		}

		/// <summary>
		///   Looks up a connection by its ID.
		/// </summary>
		protected internal ConnectionBase GetConnection(object connectionId)
		{
			object connection = null;
			lock(syncRoot)
			{
				// The table is read under syncRoot and the cast happens outside the lock. A
				// missing ID becomes EngineException 126 and not a null reference.
				connection = ThreadWaiter.Get(Connections, connectionId);
			}
			if(connection == null)
			{
				throw new EngineException(InvalidConnectionError, "Invalid connectionID.");
			}
			return (ConnectionBase) connection;
		}

		public bool IsHostName(string address)
		{
			if(address.Contains(":"))
			{
				return false;
			}
			for(int i = 0; i < address.Length; i++)
			{
				if((address[i] >= 'a' && address[i] <= 'z') || (address[i] >= 'A' && address[i] <= 'Z') || address[i] == '-')
				{
					return true;
				}
			}
			return false;
		}

		public bool IsClientAllowed(string address)
		{
			// A null list, "*", or a list of only whitespace allows every client.
			if(allowedClients == null || allowedClients.Equals("*") || allowedClients.Trim().Equals(""))
			{
				return true;
			}
			// The list is split on commas and each entry is trimmed. An entry is tried first as a
			// case-insensitive mask against the address. If it looks like a host name, it is then
			// resolved, and one resolved address must equal the client address exactly. The first
			// match ends the search.
			foreach(string entry in BufferHelper.Split(allowedClients, ","))
			{
				string pattern = entry.Trim();
				if(FileMaskMatcher.MatchesIgnoreCase(address, pattern))
				{
					return true;
				}
				if(IsHostName(pattern))
				{
					foreach(string resolved in ThreadWaiter.ResolveHostAddresses(pattern))
					{
						if(resolved.Equals(address))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		public bool IsClientBlocked(string address)
		{
			string blocked = GetBlockedClients();
			// An empty blocked list blocks nobody. Otherwise entries are matched in the same two
			// ways as in IsClientAllowed.
			if(BufferHelper.IsEmpty(blocked))
			{
				return false;
			}
			foreach(string entry in BufferHelper.Split(blocked, ","))
			{
				string pattern = entry.Trim();
				if(FileMaskMatcher.MatchesIgnoreCase(address, pattern))
				{
					return true;
				}
				if(IsHostName(pattern))
				{
					foreach(string resolved in ThreadWaiter.ResolveHostAddresses(pattern))
					{
						if(resolved.Equals(address))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		protected internal virtual void CheckClient(string address, int port, bool[] accept)
		{
			if(fileEvents != null)
			{
				fileEvents.NotifyFileList(address, port, accept);
			}
		}

		public void OnConnectionClosed(object connectionId, int code, string description)
		{
			if(Connections.ContainsKey(connectionId))
			{
				// A connect report with code 0 counts the ID for CloseAllConnections; the entry
				// stays in the table. Any other code (the connect failed) removes the entry after
				// listeners are told.
				if(code == 0)
				{
					lock(syncRoot)
					{
						PendingRemovals.Add(connectionId);
					}
				}
				// Listeners are told before a failed connection is removed, so a handler can still
				// find it through GetConnection.
				NotifyClosed((string) connectionId, code, description);
				if(code != 0 && Connections.ContainsKey(connectionId))
				{
					Connections.Remove(connectionId);
				}
			}
		}

		protected internal virtual void NotifyClosed(string connectionId, int code, string description)
		{
			if(fileEvents != null)
			{
				fileEvents.NotifyFileOpen(connectionId, code, description);
			}
		}

		public void HandleData(object connectionId, byte[] data, bool complete)
		{
			NotifyData((string) connectionId, data, complete);
		}

		protected internal virtual void NotifyData(string connectionId, byte[] data, bool complete)
		{
			if(fileEvents != null)
			{
				fileEvents.NotifyFileData(connectionId, data, complete);
			}
		}

		public void OnConnectionError(object connectionId, int code, string description)
		{
			if(Connections.ContainsKey(connectionId))
			{
				// The error is reported before the entry is removed, so a handler can still look
				// the connection up by its ID.
				NotifyError((string) connectionId, code, description);
				lock(syncRoot)
				{
					// A disconnected connection is taken out of both lists, so the counts compared
					// in CloseAllConnections stay consistent.
					if(PendingRemovals.Contains(connectionId))
					{
						PendingRemovals.RemoveItem(connectionId);
					}
					Connections.Remove(connectionId);
				}
			}
		}

		protected internal virtual void NotifyError(string connectionId, int code, string description)
		{
			if(fileEvents != null)
			{
				fileEvents.NotifyFileStatus(connectionId, code, description);
			}
		}

		public void HandleRemoved(object connectionId)
		{
			NotifyRemoved((string) connectionId);
		}

		public virtual void NotifyRemoved(string connectionId)
		{
			if(fileEvents != null)
			{
				fileEvents.NotifyFileClosed(connectionId);
			}
		}

		public void HandleLog(object connectionId, int level, string message)
		{
			NotifyLog((string) connectionId, level, message);
		}

		protected internal virtual void NotifyLog(string connectionId, int level, string message)
		{
			if(fileEvents != null)
			{
				// The connection ID is put in front of every log line, so a server message from
				// LogMessage appears as "0: message".
				fileEvents.NotifyFileError(connectionId, level, connectionId + ": " + message);
			}
		}

		public override void LogMessage(int level, string message)
		{
			NotifyLog("0", level, message);
		}

		/// <summary>
		///   Event method.
		/// </summary>
		public virtual void ForwardMessage(object connectionId, string text)
		{
			// The Forward methods pass their arguments to RemoteHost unchanged and do nothing when
			// the owner does not implement IFileTransferEvents.
			if(RemoteHost != null)
			{
				RemoteHost.NotifyRename((string) connectionId, text);
			}
		}

		/// <summary>
		///   Event method.
		/// </summary>
		public virtual void ForwardData(object connectionId, byte[] data, string first, string second, string third, bool[] flags)
		{
			if(RemoteHost != null)
			{
				RemoteHost.NotifyTransferChunk((string) connectionId, data, first, second, third, flags);
			}
		}

		/// <summary>
		///   Event method.
		/// </summary>
		public virtual void ForwardMultiple(object connectionId, string first, string second, int[] numbers, string[] names, string[] values, string[] extras)
		{
			if(RemoteHost != null)
			{
				RemoteHost.NotifyAttributes((string) connectionId, first, second, numbers, names, values, extras);
			}
		}

		internal override void UpdateConnections(int interval)
		{
			// The base class update runs first. Idle checks then walk a clone of the table, so
			// connections removed during the checks do not break the enumeration.
			base.UpdateConnections(interval);
			Hashtable snapshot = (Hashtable) Connections.Clone();
			IEnumerator keys = ThreadWaiter.Keys(snapshot);
			while(keys.MoveNext())
			{
				object key = keys.Current;
				ConnectionBase connection = (ConnectionBase) ThreadWaiter.Get(snapshot, key);
				// Only connections with an idle timeout above 0 are checked, and each is given the
				// elapsed interval to measure against.
				if(connection != null && connection.GetIdleTimeout() > 0)
				{
					connection.CheckIdleTimeout(interval);
				}
			}

		}
	}
}
