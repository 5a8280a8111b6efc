/*
 * Accepts incoming sockets on top of ListenerBase, screens each one by blocked and allowed address
 * lists plus an optional callback verdict, and wraps accepted ones in ClientConnection objects
 * kept in the shared connections map under a generated id. Each accepted connection receives a
 * copy of the server's settings and is then driven on its own background thread. Send and control
 * methods look up a connection by id and forward to it. Lifecycle reports and data go to the
 * callback interfaces given to the constructor. ShutdownAsync stops listening, closes every
 * connection and waits until the map is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Runtime.CompilerServices;

using CertificateModel;


#pragma warning disable CS1591
#pragma warning disable CS1573
#pragma warning disable CS0219

namespace FileTransfer
{
internal partial class SecureServer : ListenerBase{
	public const int ErrorCode105 = 105;
	public const int ErrorCode108 = 108;

	/// <summary>
	/// Set through SetIsActive and copied into each new connection when it is accepted.
	/// </summary>
	protected internal bool IsActive;
	/// <summary>
	/// Assigned only when the constructor's callback implements IFileOperations. While it is null,
	/// SetAsync, CreateClientAsync and SetupAsync return without doing anything.
	/// </summary>
	protected internal IFileOperations FileOperations;
	private bool keepAlive;
	private int idleTimeout;
	private int connectionTimeout;
	private int defaultIdleTimeout;
	/// <summary>
	/// Assigned only when the callback implements IRemoteFileOps. While it is null, every event
	/// forwarder returns early, and admission then rests on the address lists alone.
	/// </summary>
	private IRemoteFileOps remoteFileOps;
	/// <summary>
	/// HasFreeSlot compares connections.Count against this value. Writes through SetMaxConnections
	/// take stateLock, but HasFreeSlot reads it without the lock.
	/// </summary>
	protected internal int MaxConnections = 100000;
	protected internal SecurityOptions SessionCache = new SecurityOptions();
	/// <summary>
	/// Copied into each connection at accept time, so a change reaches only connections accepted
	/// afterwards.
	/// </summary>
	private int preferredDHGroupBits = 2048;
	/// <summary>
	/// Maps the string id built in AuthorizeConnectionAsync to its SshConnectionBase. ResetDefaults
	/// replaces the whole object, so code holding an earlier reference keeps seeing the old map.
	/// </summary>
	public ConcurrentDictionary<object,object> connections = new ConcurrentDictionary<object,object>();
	/// <summary>
	/// Gets an id each time a connection reports code 0 to RemoveClientAsync. RemoveSocketAsync
	/// takes out an arbitrary element, so only the count matters, and ShutdownAsync compares that
	/// count with connections.Count.
	/// </summary>
	public ConcurrentBag<object> pendingRemovals = new ConcurrentBag<object>();
	/// <summary>
	/// Handed to every new connection through SetLineTerminator.
	/// </summary>
	private byte[] certificate = LicenseChecker._gtC;
	private int maxLineLength = 2048;
	/// <summary>
	/// "*", null or blank admits every address. Otherwise the value is a comma-separated list of
	/// masks or host names.
	/// </summary>
	private string allowedClients = "*";
	/// <summary>
	/// Empty blocks nobody. It is read and written under stateLock.
	/// </summary>
	private string blockedClients = "";

	/// <summary>
	/// A callback may implement either interface, both, or neither. When it implements
	/// IFileOperations, the server is put into SSL server mode with start mode 3. An SshException
	/// from SetSslStartMode is swallowed, so construction still succeeds.
	/// </summary>
	public SecureServer(object callback, object cbParam) : base(callback, cbParam) {
		IRemoteFileOps cbl = callback as IRemoteFileOps;
		if (cbl != null) remoteFileOps = cbl;

		ResetDefaults();
	
		IFileOperations cbs = callback as IFileOperations;
		if (cbs != null) {
			FileOperations = cbs;
			SetSslClientMode(false);
			try {
				SetSslStartMode(3);
			}
			catch (SshException ) {}
		}
	}


	/// <summary>
	/// Only restores defaults. It does not activate listening, and it contains no await, so it
	/// completes synchronously.
	/// </summary>
	public override async Task StartAsync() {
		ResetDefaults();
	}

	/// <summary>
	/// Puts settings back to their defaults and swaps in new, empty connections and pendingRemovals
	/// collections. Entries in the old map are not closed here. idleTimeout is zeroed directly
	/// rather than through SetIdleTimeout, so the ThrottleHelper tick is left as it was.
	/// defaultIdleTimeout is not reset.
	/// </summary>
	private void ResetDefaults() {
		MaxConnections = 100000;
		isShuttingDown = false;
		IsActive = false;
		SessionCache = new SecurityOptions();
		SetUseTransportLayer(false);
		SetSslEnabledProtocols(3072);
		preferredDHGroupBits = 2048;
		connections = new ConcurrentDictionary<object,object>();
		pendingRemovals = new ConcurrentBag<object>();
		certificate = LicenseChecker._gtC;
		keepAlive = false;
		idleTimeout = 0;
		connectionTimeout = 0;
		maxLineLength = 2048;
		SetTimeout(0);
		// When the OS major version is below 6, the send and receive buffer sizes keep whatever
		// values they already had.
		if (RuntimeInfo.GetOsMajorVersion() >= 6) {
			SetSendBufferSize(65536);
			SetReceiveBufferSize(DefaultSocketBufferSize);
		}
		UseDefaultHost = false;
		UseLoopbackFallback = true;
	}

	public const int ErrorInvalidConnection = 126;

	private bool isShuttingDown = false;
	public override void Dispose(bool disposing) {
		// ShutdownAsync is started without being awaited, so base disposal can run while
		// connections are still closing.
		if (disposing && !_Hj) TaskHelper.Forget(ShutdownAsync());
		base.Dispose(disposing);
	}

	/// <summary>
	/// Like the other per-connection forwarders below, this throws SshException 126 through
	/// GetConnection when the id is not in the map.
	/// </summary>
	public virtual async Task SendAsync(object connectionId, string text) {
		await GetConnection(connectionId).WriteEncodedTextAsync(text).ConfigureAwait(false);
	}
	public async Task SendStreamAsync(object connectionId, LocalFileStream stream) {
		await GetConnection(connectionId).WriteStreamAsync(stream).ConfigureAwait(false);
	}

	public async Task SendDataAsync(object connectionId, byte[] data) {
		await GetConnection(connectionId).WriteBytesAsync(data).ConfigureAwait(false);
	}
	public async Task SendBytesToAsync(object connectionId, byte[] data) {
		await GetConnection(connectionId).WriteBytesAsync(data).ConfigureAwait(false);
	}
	/// <summary>
	/// Only the slice from offset through offset+count-1 is written.
	/// </summary>
	public async Task SendBytesRangeAsync(object connectionId, byte[] data, int offset, int count) {
		await GetConnection(connectionId).WriteBytesAsync(data, offset, count).ConfigureAwait(false);
	}

	/// <summary>
	/// The text is encoded with the server-level charset, not the connection's, and then written as
	/// raw bytes through SendBytesToAsync.
	/// </summary>
	public virtual async Task SetValueAsync(object connectionId, string text) {
		await SendBytesToAsync(connectionId, StringHelper.GetBytes(text, GetCharset())).ConfigureAwait(false);
	}

	public async Task ActivateAsync(object connectionId, LocalFileStream stream) {
		await GetConnection(connectionId).WriteStreamAsync(stream).ConfigureAwait(false);
	}
	public async Task WriteLineAsync(object connectionId, string line) {
		// A CRLF is appended before encoding, so line "QUIT" goes out as "QUIT\r\n". The encoding
		// comes from LineTextEncoder, not from GetCharset.
		await GetConnection(connectionId).WriteBytesAsync(LineTextEncoder.GetBytes(line+"\r\n")).ConfigureAwait(false);
	}

	public async Task ApplyAsync(object connectionId, LocalFileStream stream) {
		await GetConnection(connectionId).WriteStreamAsync(stream).ConfigureAwait(false);
	}

	public async Task SendByteAsync(object connectionId, int timeout) {
		// The int argument is passed through unchanged to WriteByteAsync.
		await GetConnection(connectionId).WriteByteAsync(timeout).ConfigureAwait(false);
	}

	public async Task FlushConnectionAsync(object connectionId) {
		await GetConnection(connectionId).FlushWritesAsync().ConfigureAwait(false);
	}

   	public async Task ShutdownSendAsync(object connectionId) {
		await GetConnection(connectionId).ShutdownSendAsync().ConfigureAwait(false);
	}

	public virtual async Task CloseAsync(object connectionId) {
		await GetConnection(connectionId).SetBlockingAsync(false).ConfigureAwait(false);
    }

   	public async Task DropClientAsync(string connectionId) {
		// Unlike most of its neighbours, this method takes the id as a string.
		await GetConnection(connectionId).AbortAsync().ConfigureAwait(false);
	}

	public async Task ResetAsync() {
		await ShutdownAsync().ConfigureAwait(false);
	}

	public async Task StopAsync2() {
		// Goes through this class's StartAsync(bool), so with true the certificate, protocol and
		// cipher suite checks run before the base activates.
		await StartAsync(true).ConfigureAwait(false);
	}

	public async Task UpdateAsync() {
		// With false, StartAsync skips every SSL check and goes straight to the base.
		await StartAsync(false).ConfigureAwait(false);
		
	}

	public virtual async Task ShutdownAsync() {
        // A second call made while a shutdown is in progress returns at once. It does not wait for
        // the first shutdown to finish.
        if (isShuttingDown) return;
        isShuttingDown = true;
		try {
			// Listening is turned off before connections are closed. An SshException here is
			// swallowed so the closing steps still run.
			await StartAsync(false).ConfigureAwait(false);
		} catch (SshException ) {
		}
        try {
            // This waits until every connection in the map has reported itself connected (code 0)
            // through RemoveClientAsync; one whose connect failed has already left the map.
            while (pendingRemovals.Count < connections.Count) {
            	// Each pass yields to WaitForDataAsync before the counts are compared again. The
            	// loop has no timeout of its own.
            	await WaitForDataAsync().ConfigureAwait(false);
            }
            // The reference is captured once. Enumerating Keys of a ConcurrentDictionary stays
            // valid even while entries are removed concurrently.
            ConcurrentDictionary<object,object> snapshot = connections;
            foreach (object key in snapshot.Keys) {
				object entry = null;
				connections.TryGetValue(key,out entry);
				// The entry may have left the map between enumeration and lookup. It is skipped in
				// that case.
				if (entry == null) continue;
				// Closing does not remove the entry here. The loop below waits until the map
				// reaches zero entries.
				await ((SshConnectionBase)entry).CloseAsync(false, false);
            }
			while (connections.Count > 0) {
	            await WaitForDataAsync().ConfigureAwait(false);
			}
        	// Cleared only after the map has drained, so the next shutdown starts counting from
        	// zero.
        	pendingRemovals.Clear();
        } finally {
		    // The finally block resets the flag even when waiting throws, so a later shutdown can
		    // still run.
		    isShuttingDown = false;
        }
	}

	public async Task RefreshIdleAsync(object connectionId) {
		SshConnectionBase connection = GetConnection(connectionId);
		// Reapplies the connection's own current timeout value to that connection.
		await connection.ApplyTimeoutAsync(connection.GetTimeout()).ConfigureAwait(false);
	}

	public async Task RestartIdleTimerAsync(object connectionId) {
		await GetConnection(connectionId).RestartIdleTimerAsync().ConfigureAwait(false);
	}


    public override void SetIsActive( bool value ) { IsActive = value; }
    public override bool GetIsActive(){ return this.IsActive; }

	/// <summary>
	/// Each branch sets the value when the request is not a query, or otherwise returns it as a
	/// string. Setters leave the result as "". Names not matched here go to the base class.
	/// </summary>
	protected internal override async Task<string> HandleRequestAsync(OptionReader request) {
		string result = "";
        if (request.Is("MaxConnections")) {
            if (!request.IsQuery()) {
        		this.SetMaxConnections(request.GetInt());
            }
            else {
            	result = this.GetMaxConnections().ToString();
            }
        }
        else if (request.Is("MaxLineLength") || request.Is("DefaultMaxLineLength")) {
            if (!request.IsQuery()) {
        		this.SetMaxLineLength(request.GetInt());
            }
            else {
            	result = this.MaxLineLength2().ToString();
            }
        }
        else if (request.Is("PreferredDHGroupBits")) {
            if (!request.IsQuery()) {
        		// Only the field is stored. Connections already accepted keep the value they were
        		// given.
        		this.preferredDHGroupBits = request.GetInt();
            }
            else {
            	result = this.preferredDHGroupBits.ToString();
            }
        }
        else if (request.Is("SSLProvider")) {
            if (!request.IsQuery()) {
        		this.SetSslProvider(request.GetValue());
            }
            else {
            	result = this.GetSslProvider() ?? "";
            }
        }
        else if (request.Is("SSLCipherStrength")) {
            if (!request.IsQuery()) {
        		this.SetSslCipherStrength(request.GetInt());
            }
            else {
            	result = this.GetSslCipherStrength().ToString();
            }
        }
        else if (request.Is("SSLEnabledProtocols")) {
            if (!request.IsQuery()) {
        		this.SetSslEnabledProtocols(request.GetInt());
            }
            else {
            	result = this.GetEnabledProtocols().ToString();
            }
        }

        else if (request.Is("SSLEnabledCipherSuites") || request.Is("DefaultSSLEnabledCipherSuites")) {
        	// With an index, the request applies to that one connection. The cast requires
        	// CreateConnection to return a ClientConnection. Without an index, the server value
        	// used for future connections is read or written.
        	if (!StringHelper.IsEmpty(request.GetIndex())) {
        		ClientConnection client = (ClientConnection)this.GetConnection(request.GetIndex());
	            if (!request.IsQuery()) {
	            	client.SetSslCipherSuites(request.GetValue());
	            }
	            else {
	            	result = client.GetSslCipherSuites();
	            }
        	}
            else {
	            if (!request.IsQuery()) {
	        		SetSslCipherSuites(request.GetValue());
	            }
	            else {
	            	result = GetSslCipherSuites();
	            }
			}
        }

        else if (request.Is("SSLSecurityFlags")) {
            if (!request.IsQuery()) {
        		this.SetSslSecurityFlags(request.GetInt());
            }
            else {
            	result = this.GetSslSecurityFlags().ToString();
            }
        }

        else if (request.Is("SSLClientMode")) {
            if (!request.IsQuery()) {
        		SetSslClientMode(request.GetBool());
            }
            else {
            	result = this.GetSslClientMode().ToString();
            }
        }

        else if (request.Is("KeepAlive")) {
            if (!request.IsQuery()) {
        		this.SetKeepAliveEnabled(request.GetBool());
            }
            else {
            	result = this.GetKeepAliveEnabled().ToString();
            }
        }

        else if (request.Is("Linger")) {
            if (!request.IsQuery()) {
        		this.SetLinger(request.GetBool());
            }
            else {
            	result = this.GetLinger().ToString();
            }
        }

        else if (request.Is("DefaultConnectionTimeout")) {
            if (!request.IsQuery()) {
        		this.SetConnectionTimeout(request.GetInt());
            }
            else {
            	result = this.GetConnectionTimeout().ToString();
            }
        }

        else if (request.Is("AllowedClients")) {
            if (!request.IsQuery()) {
        		this.SetAllowedClients(request.GetValue());
            }
            else {
            	result = this.GetAllowedClients();
            }
        }
        else if (request.Is("BlockedClients")) {
            if (!request.IsQuery()) {
        		this.SetBlockedClients(request.GetValue());
            }
            else {
            	result = this.GetBlockedClients();
            }
        }
        else if (request.Is("DefaultIdleTimeout")) {
            if (!request.IsQuery()) {
        		this.SetDefaultIdleTimeout(request.GetInt());
            }
            else {
            	result = this.GetDefaultIdleTimeout().ToString();
            }
        }
        else if (request.Is("IdleTimeout")) {
        	// Without an index, this branch does nothing and returns "". The request is not passed
        	// on to the base class.
        	if (!StringHelper.IsEmpty(request.GetIndex())) {
	        	SshConnectionBase connection = this.GetConnection(request.GetIndex());
	            if (!request.IsQuery()) {
	        		connection.SetIdleTimeout(request.GetInt());
	            }
	            else {
	            	result = connection.GetIdleTimeout().ToString();
	            }
        	}
        }
        else if ((request.Is("SSLNegotiatedVersion") || request.Is("SSLNegotiatedCipherEncAlg") || request.Is("SSLNegotiatedCipher") || request.Is("SSLNegotiatedCipherSuite") || request.Is("SSLNegotiatedKeySize") || request.Is("SSLNegotiatedKeyExchange") || request.Is("SSLNegotiatedKeyExchangeSize")) && request.IsQuery()) {
        	if (!StringHelper.IsEmpty(request.GetIndex())) {
	        	SshConnectionBase connection = this.GetConnection(request.GetIndex());
            	result = await connection.ConfigAsync(request.GetName()).ConfigureAwait(false);
        	}
    	}
    	else {
            result = await base.HandleRequestAsync(request).ConfigureAwait(false);
    	}
    	return result;
	}


	public byte[] GetCertificate() { return certificate; }
	public void SetCertificate(byte[] value) { certificate = value; }
	public bool GetKeepAlive() { return keepAlive; }
	public void SetKeepAlive(bool value) { keepAlive = value; }

	public string GetAllowedClients() { return allowedClients; }
	public void SetAllowedClients(string value) { allowedClients = value; }
	/// <summary>
	/// Only the blocked list is guarded by stateLock. The allowed list is read and written without
	/// it.
	/// </summary>
	public string GetBlockedClients() { lock(stateLock) { return blockedClients; }}
	public void SetBlockedClients(string value) { lock(stateLock){ blockedClients = value; }}

	public int GetIdleTimeout() { return idleTimeout; }
	/// <summary>
	/// The ThrottleHelper tick is enabled only while the value is positive, for example 30 turns it
	/// on and 0 turns it off. New connections receive this value through SetTimeout, while their
	/// own SetIdleTimeout gets DefaultIdleTimeout.
	/// </summary>
	public virtual void SetIdleTimeout( int value ) { idleTimeout = value; ThrottleHelper.SetTickEnabled( value > 0 ); }
	public int GetConnectionTimeout() { return connectionTimeout; }
	public void SetConnectionTimeout( int value ) { connectionTimeout = value; }
	public virtual int GetDefaultIdleTimeout() { return defaultIdleTimeout; }
	public virtual void SetDefaultIdleTimeout( int value ) { defaultIdleTimeout = value; }
	public int MaxLineLength2() { return maxLineLength; }
	public void SetMaxLineLength( int value ) { maxLineLength = value; }

	public void SetMaxConnections(int value) { lock(stateLock){ MaxConnections = value; }}
	public int GetMaxConnections() { lock(stateLock){ return MaxConnections; }}

	/// <summary>
	/// For example, with MaxConnections 100 and 100 entries, this returns false. Entries count
	/// until they are removed from the map, not when their sockets close.
	/// </summary>
	protected internal override bool HasFreeSlot() { return connections.Count < MaxConnections; }

	public ConcurrentDictionary<object,object> GetConnections() { return connections; }

	/// <summary>
	/// Activation checks happen only when activating and IsSslEnabled() holds. A certificate is required,
	/// and TLS 1.3 can be refused when the 12288 mask bits are both set in the enabled protocols
	/// and _wmE() fails.
	/// </summary>
	public override async Task StartAsync(bool activate) {
		if (activate && IsSslEnabled()) {
			if (GetSslCertificate() == null) {
				throw new SshException(282, "A valid certificate is required before the server can be activated.");
			}
			if (SslProvider == 1 && (GetEnabledProtocols() & 12288) == 12288 && !_wmE()) {
				throw new SshException(202, "TLS1.3 is not supported on the current version of Windows.");
			}
			// Any exception thrown here stops activation before base.StartAsync runs.
			SshConnectionBase.ValidateCipherSuites(_Yhe(), GetSslCipherSuites());
		}
		await base.StartAsync(activate).ConfigureAwait(false);
	}

	// helper functions
	protected internal SshConnectionBase GetConnection(object connectionId)	{
		object entry = null;
		lock(stateLock) {
			entry = CollectionHelper.Get<object,object>(connections, connectionId);
		}
		if (entry==null) throw new SshException(ErrorInvalidConnection, "Invalid connectionID.");
		return (SshConnectionBase)entry;
	}
	public bool IsHostName( string host ) {
		// A pattern counts as a host name only if it has no colon and contains at least one ASCII
		// letter or hyphen. "server-1" passes, while "10.0.0.*" and "::1" do not.
		if (host.Contains(":")) return false;

		for (int i=0; i<host.Length; i++) {
			if ((host[i] >= 97 && host[i] <= 122) || (host[i] >= 65 && host[i] <= 90) || host[i]==45) return true;
		}
		return false;
	}

	public bool IsClientAllowed(string address) {
		// Access is admitted when the list is null, exactly "*", or blank.
		if (allowedClients == null || allowedClients.Equals("*") || allowedClients.Trim().Equals("")) return true;
		string[] patterns = StringHelper.Split(allowedClients,",");
		for (int i = 0; i < patterns.Length; i++) {
			string pattern = patterns[i].Trim();
			// Masks are compared case-insensitively. Host names are resolved on every call, and
			// each resolved address is compared as text with the caller's address.
			if (MaskMatcher.MatchesIgnoreCase(address,pattern)) return true;
			if (IsHostName(pattern)) {
				IPAddress[] resolved = CollectionHelper.GetHostAddresses(pattern);
				for (int j=0; j < resolved.Length; j++) {
					if (resolved[j].ToString().Equals(address)) return true;
				}
			}
		}
		return false;
	}
	public bool IsClientBlocked(string address) {
		string blocked = GetBlockedClients();
		// An empty list blocks no one. The matching rules are the same as in IsClientAllowed.
		if (StringHelper.IsEmpty(blocked)) return false;
		string[] patterns = StringHelper.Split(blocked,",");
		for (int i = 0; i < patterns.Length; i++) {
			string pattern = patterns[i].Trim();
			if (MaskMatcher.MatchesIgnoreCase(address,pattern)) return true;
			if (IsHostName(pattern)) {
				IPAddress[] resolved = CollectionHelper.GetHostAddresses(pattern);
				for (int j=0; j < resolved.Length; j++) {
					if (resolved[j].ToString().Equals(address)) return true;
				}
			}
		}
		return false;
	}


	protected internal override async Task<bool> AuthorizeConnectionAsync(Socket socket) {
		ConnectionState state = new ConnectionState(this);
		bool[] accept = new bool[1];
		// The blocked list is checked before the allowed list. The callback below receives the
		// array and may set accept[0] either way.
		accept[0] = !IsClientBlocked(CollectionHelper.GetRemoteAddress(socket)) && IsClientAllowed(CollectionHelper.GetRemoteAddress(socket));
		await CheckConnectionAsync(CollectionHelper.GetRemoteAddress(socket),CollectionHelper.GetRemotePort(socket),accept).ConfigureAwait(false);
		if (accept[0]) {
			// The id is the socket's hash code followed by the text of Clock.Now(), so its
			// uniqueness depends on both parts together.
			string connectionId = socket.GetHashCode().ToString();
			connectionId = connectionId + Clock.Now().ToString();
			// Settings are copied once at this point. Later server-level changes do not reach this
			// connection.
			state.Connection = CreateConnection(socket, connectionId);
			state.Connection.SetLineMode(false);
			state.Connection.SetTimeout(GetIdleTimeout());
			state.Connection._2pe(GetConnectionTimeout());
			state.Connection.SetLineTerminator(GetCertificate());
			await state.Connection.SetPersistentAsync(GetKeepAlive()).ConfigureAwait(false);
			state.Connection.SetMaxLineLength(MaxLineLength2());
			state.Connection.SetLinger(GetLinger());
			state.Connection._lhE(_RvF());
			state.Connection._AqA(_qoF());
			state.Connection.SetKeepAliveEnabled(GetKeepAliveEnabled());
			state.Connection.SetReceiveBufferSize(GetReceiveBufferSize());
			state.Connection.SetSendBufferSize(GetSendBufferSize());
			state.Connection._waA(_gND());
			state.Connection.SetTransferLimit(GetTransferLimit());
			state.Connection._rG(_n4C());
			state.Connection.SetCharset(GetCharset());
			state.Connection.SetCulture(GetCulture());
			state.Connection.SetUICulture(GetUICulture());
			state.Connection._NJE(_Jhb());
			state.Connection._EUC(_XSd());
			state.Connection._dWd(_ml);
			state.Connection._2jf(_bMF());
			state.Connection.SetSslCipherStrength(GetSslCipherStrength());
			state.Connection.SetSslCipherSuites(GetSslCipherSuites());
			state.Connection.SetSslEnabledProtocols(GetEnabledProtocols());
			state.Connection._Djc(_RIF());
			state.Connection._fP(_0sE());
			state.Connection._LIf(_S8A());
			state.Connection._vOC(_eV());
			state.Connection.SetSslSecurityFlags(GetSslSecurityFlags());
			state.Connection._UrD(_x5C());
			state.Connection.SetSslStartMode(GetSslStartMode());
			state.Connection._2jf(_bMF());
			// Always forced to server mode, whatever SSLClientMode says at server level.
			state.Connection.SetSslClientMode(false);
			state.Connection.SetSslCertificate(GetSslCertificate());
			state.Connection._ezD(_PM());
			state.Connection._QLe(_22());
			state.Connection.SetIsActive(GetIsActive());
			state.Connection.SetServer(this);
			state.Connection.SetUseTransportLayer(GetUseTransportLayer());
			state.Connection.PreferredDHGroupBits = preferredDHGroupBits;
			// The connection's idle timeout comes from DefaultIdleTimeout, not from
			// GetIdleTimeout.
			state.Connection.SetIdleTimeout(GetDefaultIdleTimeout());
			state.Connection._PMF(_pQb());
			state.Connection._4pF(_Dmc());
			state.Connection._l5d(_tad());
			state.Connection._jXd(_Rif());
			state.Connection._4jE(_dJD());
			state.Connection._2Kf(_si());

			// The entry is added before the thread starts, so callbacks raised while the
			// connection runs can find its id.
			CollectionHelper.Put(connections,connectionId,state.Connection);
			
			// Every accepted connection gets its own dedicated thread, started through
			// ThreadPoolRunner.
			Thread worker = new Thread(new ThreadStart(state.Run));
			ThreadPoolRunner.StartThread(worker);
		}
		return accept[0];
		
	}

	protected internal virtual SshConnectionBase CreateConnection(Socket socket, string connectionId) {
		// Every connection shares the server's stateLock and SessionCache. The casts in
		// HandleRequestAsync depend on this returning a ClientConnection.
		ClientConnection client = new ClientConnection(this, socket, stateLock, connectionId);
		client.SetSecurityOptions(SessionCache);
		return (SshConnectionBase)client;
	}
	protected internal virtual async Task ConnectAsync(object connection) {
		ClientConnection client = (ClientConnection)connection;

        try {
                // A culture name that CultureInfo rejects is ignored, and the thread keeps its
                // current culture.
                if (!StringHelper.IsEmpty(GetUICulture())) {
				System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(GetUICulture());
                }
                if (!StringHelper.IsEmpty(GetCulture())) {
					System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(GetCulture());
                }
        }
        catch {}



        client.ResetState();


        // After ResetState, the connection's CloseAsync(true, false) is awaited and any exception
        // it throws is discarded.
        try {
			await client.CloseAsync(true, false).ConfigureAwait(false);
        }
        catch {}
	}

	protected internal virtual async Task CheckConnectionAsync(string address, int port, bool[] accept) {
		if (remoteFileOps == null) return;
		// The callback receives the accept array and decides by writing to accept[0].
		await remoteFileOps.ReadFileAsync(address, port, accept, GetCancellationToken()).ConfigureAwait(false);
	}

	/// <summary>
	/// The connection's connect report: a code of 0 means it is connected, so the id is counted for
	/// the shutdown. Any other code removes the entry straight away, after the callback has run.
	/// </summary>
	public async Task RemoveClientAsync(object connectionId, int code, string description) {
		// Reports for ids that are no longer in the map are ignored.
		if (!connections.ContainsKey(connectionId)) return;
		if (code == 0) {
			lock(stateLock) {
				// The id is recorded before the callback runs, so ShutdownAsync counts it even
				// while the callback is still in progress.
				pendingRemovals.Add(connectionId);
			}
		}
		await SendAsyncLine((string)connectionId, code, description).ConfigureAwait(false);
		if (code != 0 && connections.ContainsKey(connectionId)) {
			object removed;
			connections.TryRemove(connectionId, out removed);
		}
	}

	protected internal virtual async Task SendAsyncLine(string connectionId, int code, string description) {
		if (remoteFileOps == null) return;
		// Connect reports are forwarded to OpenFileAsync.
		await remoteFileOps.OpenFileAsync(connectionId, code, description, GetCancellationToken()).ConfigureAwait(false);
	}

	public async Task SendBytesToClientAsync(object connectionId, byte[] data, bool flag) {
		await SendBytesAsync((string)connectionId, data, flag).ConfigureAwait(false);
	}

	protected internal virtual async Task SendBytesAsync(string connectionId, byte[] data, bool flag) {
		if (remoteFileOps == null) return;
		// Data is forwarded to WriteFileAsync together with the flag.
		await remoteFileOps.WriteFileAsync(connectionId, data, flag, GetCancellationToken()).ConfigureAwait(false);
	}

	public async Task RemoveSocketAsync(object connectionId, int code, string description) {
		if (!connections.ContainsKey(connectionId)) return;
		// The callback runs while the entry is still in the map, so GetConnection keeps working
		// inside it.
		await ExecuteCommandAsync((string)connectionId, code, description).ConfigureAwait(false);
		lock(stateLock) {
			object removed;
			connections.TryRemove(connectionId, out removed);
			object taken;
			// Takes out one element no matter which id it holds. On an empty bag, TryTake returns
			// false and nothing changes.
			pendingRemovals.TryTake(out taken);
		}
	}

	protected internal virtual async Task ExecuteCommandAsync(string connectionId, int code, string description) {
		if (remoteFileOps == null) return;
		// Disconnect reports are forwarded to CloseFileAsync.
		await remoteFileOps.CloseFileAsync(connectionId, code, description, GetCancellationToken()).ConfigureAwait(false);
	}

	public async Task ClientLoopAsync(object connectionId) {
		await ClientAsync((string)connectionId).ConfigureAwait(false);
	}

	public virtual async Task ClientAsync(string connectionId) {
		if (remoteFileOps == null) return;
		// The per-connection notification is forwarded to UnlockFileAsync.
		await remoteFileOps.UnlockFileAsync(connectionId, GetCancellationToken()).ConfigureAwait(false);
	}

	public async Task SendLineToClientAsync(object connectionId, int code, string text) {
		await SendLineAsync((string)connectionId, code, text).ConfigureAwait(false);
	}

	protected internal virtual async Task SendLineAsync(string connectionId, int code, string text) {
		if (remoteFileOps == null) return;
		// The id is prefixed to the text, so id "77" with "timeout" becomes "77: timeout".
		await remoteFileOps.LockFileAsync(connectionId, code, connectionId + ": " + text, GetCancellationToken()).ConfigureAwait(false);
	}

	public override async Task SendLine(int code, string text, System.Threading.CancellationToken cancellationToken) {
		// Server-level messages use id "0". The token argument is not used; GetCancellationToken
		// supplies the one that is.
		await SendLineAsync("0", code, text).ConfigureAwait(false);
	}

	public override void SendError(int code, string text) {
		// The send is started without being awaited, so exceptions from the callback are not seen
		// here.
		TaskHelper.Forget(SendLineAsync("0", code, text));
	}

	public virtual async Task SetAsync(object connectionId, string text) {
		if (FileOperations == null) return;
		// This and the two methods below forward to FileOperations with the id cast to string, and
		// they do nothing while it is null.
		await FileOperations.RemoveFileEntry((string)connectionId, text, GetCancellationToken()).ConfigureAwait(false);
	}
	public virtual async Task CreateClientAsync(object connectionId, byte[] data, string path, string user, string mode, bool[] accept) {
		if (FileOperations == null) return;
		await FileOperations.UploadFileData((string)connectionId, data, path, user, mode, accept, GetCancellationToken()).ConfigureAwait(false);
	}
	public virtual async Task SetupAsync(object connectionId, string name, string value, int[] flags, string[] names, string[] values, string[] extra) {
		if (FileOperations == null) return;
		await FileOperations.SetFileAttributesAsync((string)connectionId, name, value, flags, names, values, extra, GetCancellationToken()).ConfigureAwait(false);
	}

	internal override async Task ProcessAsync(int value) {
		await base.ProcessAsync(value).ConfigureAwait(false);
		// The reference is captured once, so replacing the map in ResetDefaults does not affect
		// this pass.
		ConcurrentDictionary<object,object> snapshot = connections;
		IEnumerator keys = CollectionHelper.Keys(snapshot);
		while (keys.MoveNext()) {
			SshConnectionBase connection = (SshConnectionBase)CollectionHelper.Get<object,object>(snapshot, keys.Current);
			// Connections with an idle timeout of zero or less are skipped.
			if (connection == null || connection.GetIdleTimeout() <= 0) continue;
			// Checks run one after another, so a slow check delays the ones after it.
			await connection.CheckIdleTimeoutAsync(value).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Carries the server and connection into the parameterless ThreadStart delegate.
	/// </summary>
	private sealed class ConnectionState {
		public ConnectionState(SecureServer server) { this.Server=server; }

		public SecureServer Server;
		public SshConnectionBase Connection = null;


		/// <summary>
		/// async void: the thread ends at the first incomplete await, and the remainder runs
		/// wherever the continuation is scheduled. Any exception is swallowed.
		/// </summary>
		internal async void Run() {
			// Marked as a background thread so it does not keep the process alive.
			Thread.CurrentThread.IsBackground = true;
			try {
				await Server.ConnectAsync(Connection);
			} catch {}
		}
	}

}




}
