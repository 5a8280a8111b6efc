/*
 * Bridges local connections accepted by the base server to channels opened through a ServiceProxy
 * SSH client. SendAsyncLine handles a new connection: when its port argument is 0, it connects the
 * client if needed, opens a channel and records the connection id and channel label in two maps.
 * It then opens a TCP channel, opens a stream-local channel, or parks a PendingForward when no
 * target is set. Bytes from a connection pass through SendBytesAsync to its channel, and channel
 * bytes return through ForwardChannelDataAsync. Teardown in ExecuteCommandAsync, CloseForwardAsync
 * and HandleDisconnectAsync removes one map entry and polls WaitForDataAsync until the other entry
 * is gone. Events reach the EventSink only when one was supplied.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// Forwarded connections are keyed by the connection id passed in from the base server, and
	/// channels by the label the SSH channel object reports.
	/// </summary>
	internal class SshSession : SecureServer
	{
		#region Constants

		/// <summary>
		/// Codes passed to SendLine when a channel close fails, when opening a forward fails, and
		/// when writing channel data to a local connection fails.
		/// </summary>
		public const int ChannelCloseErrorCode = 1200;
		public const int ChannelForwardErrorCode = 1201;
		public const int ChannelDataErrorCode = 1202;

		#endregion

	/// <summary>
	/// Written and read through SetStatus and GetStatus. Together with _remoteHost and _socketPath
	/// it decides, through IsIdle and HasSocketPath, which kind of channel a new connection gets.
	/// </summary>
	private int _remotePort;
	/// <summary>
	/// Set through either ShutdownChannelOnEOF option. ReleaseChannelAsync removes a channel only
	/// while this is true.
	/// </summary>
	private bool _shutdownOnEof;
	/// <summary>
	/// True while ExecuteCommandAsync waits for a channel to finish closing; ShutdownAsync polls
	/// until it is false.
	/// </summary>
	private bool _closingChannel;

	private ServiceProxy _client;
	private EventSink _eventSink;

	private String _remoteHost = "";
	private String _socketPath = "";

	/// <summary>
	/// Maps connection id to channel label. Only ExecuteCommandAsync removes entries, and the close
	/// loops in CloseForwardAsync and HandleDisconnectAsync wait until their connection's entry is
	/// gone.
	/// </summary>
	private System.Collections.Hashtable _channelsByConnection = new System.Collections.Hashtable();
	/// <summary>
	/// Maps channel label to connection id, the reverse of _channelsByConnection.
	/// ForwardChannelDataAsync, CloseForwardAsync and ReleaseChannelAsync look up channels here.
	/// </summary>
	private System.Collections.Hashtable _connectionsByChannel = new System.Collections.Hashtable();
	/// <summary>
	/// Maps connection id to PendingForward; entries are added only when IsIdle is true at connect
	/// time.
	/// </summary>
	private System.Collections.Hashtable _pendingForwards = new System.Collections.Hashtable();

	public SshSession(Object e, Object o) : base (e, o)
	{
		// When the first argument is not an EventSink, every event call in this class is skipped.
		if (e is EventSink)
		{
			_eventSink = (EventSink)e;
		}
		Init();
	}

	/// <summary>
	/// Clears the forwarding targets and all three maps and builds a new ServiceProxy. StartAsync()
	/// runs it again, so anything tracked before a start is discarded.
	/// </summary>
	private void Init()
	{
		_remoteHost = "";
		_remotePort = 0;
		_socketPath = "";
		_channelsByConnection = new System.Collections.Hashtable();
		_connectionsByChannel = new System.Collections.Hashtable();
		_pendingForwards = new System.Collections.Hashtable();

		// The synchronized wrappers make each single Hashtable call take the table's lock. A
		// sequence such as ContainsKey followed by Get is still two separate calls.
		_channelsByConnection = System.Collections.Hashtable.Synchronized(_channelsByConnection);
		_connectionsByChannel = System.Collections.Hashtable.Synchronized(_connectionsByChannel);
		_pendingForwards = System.Collections.Hashtable.Synchronized(_pendingForwards);

		_shutdownOnEof = false;
		_closingChannel = false;
		// Every new proxy receives this session and the base's stateLock and gets SetAuthState(1)
		// before any connect.
		_client = new ServiceProxy(this, stateLock);
		_client.SetAuthState(1);

		// SendBytesAsync writes the value returned by GetLineTerminator after a connection's last
		// chunk.
		SetLineTerminator(LicenseChecker._gtC);
	}

	internal override async Task ProcessAsync(int backlog)
	{
		// The base step runs first, then the client processes packets with the same backlog value.
		// An SshException from the client step is caught here and not passed to the caller.
		await base.ProcessAsync(backlog).ConfigureAwait(false);
		if (_client != null)
		{
			try
			{
				await _client.ProcessPacketAsync(backlog).ConfigureAwait(false);
			}
			catch (SshException)
			{
			}
		}
	}

	public override async Task ShutdownAsync()
	{
		// Waits for any channel close in progress in ExecuteCommandAsync before the base server,
		// and then the client, are shut down.
		while (_closingChannel)
		{
			await WaitForDataAsync();
		}
		await base.ShutdownAsync().ConfigureAwait(false);
		await _client.CloseAsync(false, false).ConfigureAwait(false);
	}

	/// <summary>
	/// Host and port are stored on the client, not in this class; StartAsync and ReconnectAsync
	/// read them back from there.
	/// </summary>
	public void SetHostName(System.String text)
	{
		_client.SetHost(text);
	}

	public System.String GetHostName()
	{
		return _client.GetHost();
	}
	public void SetPort(int value)
	{
		_client.SetPort(value);
	}
	public int GetPort()
	{
		return _client.GetPort();
	}

	/// <summary>
	/// Target host for TCP channels. Leaving it empty, with port 0 and no socket path, makes IsIdle
	/// true.
	/// </summary>
	public void SetRemoteHost(System.String givenValue)
	{
		_remoteHost = givenValue;
	}
	public System.String GetRemoteHost()
	{
		return _remoteHost;
	}

	public void SetStatus(int value)
	{
		_remotePort = value;
	}
	public int GetStatus()
	{
		return _remotePort;
	}

	public void SetSettings(CertificateHandle value)
	{
		_client.SetCertificate(value);
	}
	public CertificateHandle GetSettings()
	{
		return _client.GetCertificate();
	}

	public void SetTimeout(int value)
	{
		_client.SetGssapiMode(value);
	}
	public int GetTimeout()
	{
		return _client.GetGssapiMode();
	}

	public void SetCredentials(CertificateHandle value)
	{
		_client.SetClientCertificate(value);
	}
	public CertificateHandle GetCredentials()
	{
		return _client.GetClientCertificate();
	}

	/// <summary>
	/// This accessor and those below pass straight through to the client member called in each
	/// body, and that member's name differs from the accessor's. Read the body to see which client
	/// setting changes.
	/// </summary>
	public void SetUserName(System.String value)
	{
		_client.SetCompressionAlgorithms(value);
	}
	public System.String GetUserName()
	{
		return _client.GetCompressionAlgorithms();
	}

	public void SetPassword(System.String value)
	{
		_client.SetEncryptionAlgorithms(value);
	}
	public System.String GetPassword()
	{
		return _client.GetEncryptionAlgorithms();
	}

	public void SetPrivateKey(System.String value)
	{
		_client.SetKeyExchangeAlgorithms(value);
	}
	public System.String GetPrivateKey()
	{
		return _client.GetKeyExchangeAlgorithms();
	}

	public void SetPassphrase(System.String value)
	{
		_client.SetMacAlgorithms(value);
	}
	public System.String GetPassphrase()
	{
		return _client.GetMacAlgorithms();
	}

	public void SetKeyPath(System.String value)
	{
		_client.SetPublicKeyAlgorithms(value);
	}
	public System.String GetKeyPath()
	{
		return _client.GetPublicKeyAlgorithms();
	}

	public void SetAuthMethod(System.String value)
	{
		_client.SetUsername(value);
	}
	public System.String GetAuthMethod()
	{
		return _client.GetUsername();
	}

	public void SetProxy(System.String value)
	{
		_client.SetPassword(value);
	}
	public System.String GetProxy()
	{
		return _client.GetPassword();
	}

	/// <summary>
	/// True when no target is configured. In this state each new connection gets a PendingForward,
	/// which takes its destination from the data the connection sends.
	/// </summary>
	public bool IsIdle()
	{
		return this._remoteHost.Length == 0 && 
			this._remotePort == 0 && 
			this._socketPath.Length == 0;
	}

	public bool HasSocketPath()
	{
		return this._socketPath.Length > 0;
	}

	public override FirewallSettings GetChannelState()
	{
		return _client.GetFirewall();
	}
	public override void SetChannelState(FirewallSettings value)
	{
		_client.SetFirewall(value);
	}

	public override async Task StartAsync(bool active)
	{
		// Does nothing when the listening state already matches. Enabling connects the client
		// first if it is not connected, and disabling calls SetBlockingAsync(false); the base
		// start or stop runs last in both cases.
		if (IsListening() == active)
			return;
		if (active)
		{
			if (!_client.IsConnected())
			{
				await _client.ConnectPortAsync(this.GetHostName(), this.GetPort()).ConfigureAwait(false);
			}
		}
		else
		{
			await _client.SetBlockingAsync(false).ConfigureAwait(false);
		}
		await base.StartAsync(active).ConfigureAwait(false);
	}

	public override async Task StopAsync3()
	{
		await _client.DoEventsAsync().ConfigureAwait(false);
	}

	public override async Task ReconnectAsync()
	{
		// Reapplies the client's current host and port to the client, then awaits its receive
		// loop.
		_client.SetHost(this.GetHostName());
		_client.SetPort(this.GetPort());
		await _client.ReceiveLoopAsync().ConfigureAwait(false);
	}

	protected internal override bool IsConnected()
	{
		return _client.IsConnected();
	}

	public override async Task StartAsync()
	{
		await base.StartAsync().ConfigureAwait(false);
		// Runs after the base start and replaces the client and all maps.
		Init();
	}

	protected internal override async Task<string> HandleRequestAsync(OptionReader e)
	{
		// Each option in this list is handed to the client and its reply is returned; none of them
		// is stored in this class.
		if (e.Is("AuthModeList") || e.Is("DisableKeyboardInteractive")
			|| e.Is("AcceptAnyServerCert") || e.Is("SSHAcceptAnyServerHostKey")
			|| e.Is("SSHAcceptServerHostKeyFingerPrint") || e.Is("KerberosRealm")
			|| e.Is("KerberosDelegation") || e.Is("KerberosSPN") ||
			e.Is("KeyRenegotiationThreshold") || e.Is("SSHKeyExchangeAlgorithms") ||
			e.Is("LogSSHPackets") || e.Is("ClientSSHVersionString")  ||
			e.Is("SignedSSHCert") || e.Is("SSHAcceptServerCAKey")
			|| e.Is("SSHMacAlgorithms") || e.Is("SSHKeepAliveCountMax")
			|| e.Is("SSHKeepAliveInterval") ||
			e.Is("SSHKeyRenegotiate") || e.Is("MaxPacketSize") ||
			e.Is("MaxWindowSize") || e.Is("PreferredDHGroupBits") || e.Is("LogDebug")
			|| e.Is("ConnectionTimeout")|| e.Is("SSHPubKeyAuthSigAlgorithms")
			|| e.Is("SSHPublicKeyAlgorithms") || e.Is("AutoReconnect")
			|| e.Is("MaxRetryCount") || e.Is("Interrupt") || e.Is("RetryInterval"))
		{
			return await this._client.ReadHostIdentityAsync(e).ConfigureAwait(false);
		}
		else if (e.Is("ShutdownChannelOutputOnEOF") || e.Is("ShutdownChannelOnEOF"))
		{
			// Both option names share one flag. A query returns the bool text, "True" or "False";
			// a set reads the value with GetBool and returns an empty string.
			if (e.IsQuery())
			{
				return (this._shutdownOnEof).ToString() ?? "";
			}
			this._shutdownOnEof = e.GetBool();
		}
		else if (e.Is("SSHForwardSocketPath"))
		{
			if (e.IsQuery())
			{
				return this._socketPath;
			}
			// A non-empty path makes new connections use a stream-local channel instead of TCP.
			this._socketPath = e.GetValue();
		}
		else
		{
			if (e.Is("LogLevel"))
			{
				// LogLevel goes to the client as well as to the base, but only the base's reply is
				// returned.
				await this._client.ReadHostIdentityAsync(e).ConfigureAwait(false);
			}
			return await base.HandleRequestAsync(e).ConfigureAwait(false);
		}
		return "";
	}

	/// <summary>
	/// This method and the four after it await a single client call and return its result
	/// unchanged.
	/// </summary>
	public async Task<byte[]> DecodeAsync(byte[] data, String channelId)
	{
		return await _client.GetSshParamBytesAsync(data, channelId).ConfigureAwait(false);
	}

	public async Task<string> EncodeAsync(byte[] encryptedPacket, string debug)
	{
		return await _client.GetSshParamAsync(encryptedPacket, debug).ConfigureAwait(false);
	}

	public async Task<byte[]> EncryptAsync(byte[] encryptedPacket, string debug, string additionalData)
	{
		return await _client.SetSshParamAsync(encryptedPacket, debug, additionalData).ConfigureAwait(false);
	}

	public async Task<string> ComputeDigestAsync(byte[] encryptedPacket)
	{
		return await _client.EncodePacketAsync(encryptedPacket).ConfigureAwait(false);
	}

	public async Task<byte[]> LoadFileAsync(string path)
	{
		return await _client.DecodePacketAsync(path).ConfigureAwait(false);
	}

	protected internal override async Task SendAsyncLine(string host, int port, string label)
	{
		if (_eventSink != null)
		{
			// Connected fires on every call, but forwarding below happens only when port is 0.
			await _eventSink.FireConnected(host, port, label, GetCancellationToken()).ConfigureAwait(false);
		}
		if (port != 0)
		{
			return;
		}
		// Looked up before connecting so that a failed connect can close it.
		SshConnectionBase connection = GetConnection(host);
		try
		{
			// On SshException the error event gets the exception's code, SetBlockingAsync(false)
			// is called on the client, and the local connection is closed.
			if (!_client.IsConnected())
			{
				await _client.SetBlockingAsync(true).ConfigureAwait(false);
			}
		}
		catch (SshException connectError)
		{
			await this.SendLineAsync("", connectError.GetCode(), "Error connecting to SSH server: " + SshException.GetMessage(connectError)).ConfigureAwait(false);
			await _client.SetBlockingAsync(false).ConfigureAwait(false);
			await connection.CloseAsync(false, false).ConfigureAwait(false);
			return;
		}
		try
		{
			// Because the check is repeated inside the second try, a failure here is reported
			// under ChannelForwardErrorCode.
			if (!_client.IsConnected())
			{
				await _client.SetBlockingAsync(true).ConfigureAwait(false);
			}
			SshChannel2 channel;
			if (this.HasSocketPath())
			{
				// A socket path selects _G7E to obtain the channel; otherwise _4lb is used.
				channel = await _client._G7E().ConfigureAwait(false);
			}
			else
			{
				channel = await _client._4lb().ConfigureAwait(false);
			}
			// Both directions are recorded before any channel open is attempted.
			CollectionHelper.Put(this._channelsByConnection, host, channel.GetLabel());
			CollectionHelper.Put(this._connectionsByChannel, channel.GetLabel(), host);
			// With no target set, a PendingForward is parked under the connection id. With a
			// socket path, a stream-local channel opens with an empty host and port 0. Otherwise a
			// TCP channel opens to _remoteHost:_remotePort, giving the local peer's address and
			// port as the origin. For example, host db, port 5432 and no socket path give
			// OpenTcpChannelAsync(channel, "db", 5432, peerAddress, peerPort).
			if (this.IsIdle())
			{
				CollectionHelper.Put(this._pendingForwards, host, new PendingForward(connection, channel));
			}
			else if (this.HasSocketPath())
			{
				await _client.OpenStreamLocalChannelAsync(channel, this._socketPath, "", 0).ConfigureAwait(false);
			}
			else
			{
				await _client.OpenTcpChannelAsync(channel, this._remoteHost, this._remotePort, connection.GetRemoteAddress(), connection.GetRemotePort()).ConfigureAwait(false);
			}
		}
		catch (Exception exception)
		{
			// Any failure in this block is reported with code 1201, and the local connection is
			// closed.
			await SendLine(ChannelForwardErrorCode, "Error forwarding connection: " + SshException.GetMessage(exception), GetCancellationToken()).ConfigureAwait(false);
			await connection.CloseAsync(false, false).ConfigureAwait(false);
		}
	}

	protected internal override async Task CheckConnectionAsync(string host, int port, bool[] options)
	{
		if (_eventSink != null)
		{
			await _eventSink.FireConnectionRequest(host, port, options, GetCancellationToken()).ConfigureAwait(false);
		}
	}

	protected internal override async Task SendBytesAsync(string channelId, byte[] data, bool isLast)
	{
		// In idle mode, a PendingForward with non-zero state consumes the bytes. Once it holds a
		// destination host and a port above 0, the TCP channel is opened; the method returns in
		// both cases, so no DataIn event fires for these bytes.
		if (this.IsIdle())
		{
			PendingForward pending = (PendingForward)CollectionHelper.Get(this._pendingForwards, channelId);
			if (pending != null && pending.GetState() != 0)
			{
				await pending.ProcessInputAsync(data).ConfigureAwait(false);
				if (pending.GetDestinationHost().Length > 0 && pending.GetDestinationPort() > 0)
				{
					try
					{
						await _client.OpenTcpChannelAsync(pending.GetChannel(), pending.GetDestinationHost(), pending.GetDestinationPort(), pending.GetOriginHost(), pending.GetOriginPort()).ConfigureAwait(false);
					}
					catch (Exception exception)
					{
						await SendLine(ChannelForwardErrorCode, "Error forwarding connection: " + SshException.GetMessage(exception), GetCancellationToken()).ConfigureAwait(false);
						await pending.GetConnection().CloseAsync(false, false).ConfigureAwait(false);
					}
				}
				return;
			}
		}
		// DataIn fires, then the bytes go to the mapped channel only if the client still has that
		// channel and it is neither close-sent nor disposed. Otherwise the bytes are not sent
		// anywhere.
		if (_eventSink != null)
		{
			await _eventSink.FireDataIn(channelId, data, isLast, GetCancellationToken()).ConfigureAwait(false);
		}
		if (this._channelsByConnection.ContainsKey(channelId))
		{
			String label = (String)CollectionHelper.Get(this._channelsByConnection, channelId);
			if (_client.GetChannelById(label) != null && !_client.GetChannelById(label).IsCloseSent() && !_client.GetChannelById(label).IsDisposed())
			{
				try
				{
					await _client.SendChannelDataAsync(label, data).ConfigureAwait(false);
					// After the last chunk, a second write of GetLineTerminator() follows so the remote side
					// sees the end of the stream.
					if (isLast)
					{
						await _client.SendChannelDataAsync(label, GetLineTerminator()).ConfigureAwait(false);
					}
				}
				catch (Exception exception)
				{
					// Write failures are wrapped and reported against the channel label, and
					// nothing is closed.
					SshException error = new SshException(exception);
					await this.SendLineAsync(label, error.GetCode(), "Error forwarding plaintext connection data: " + error.GetMessage()).ConfigureAwait(false);
				}
			}
		}
	}

	protected internal override async Task ExecuteCommandAsync(String channelId, int status, String description)
	{
		// The forward entry is removed first and the close is sent. The method then waits until
		// the reverse entry for the channel is gone, which only CloseForwardAsync or
		// HandleDisconnectAsync remove.
		if (_channelsByConnection.ContainsKey(channelId))
		{
			String authenticationDescriptorId = (String)CollectionHelper.Get(this._channelsByConnection, channelId);
			this._channelsByConnection.Remove(channelId);
			try
			{
				await _client.CloseChannelAsync(authenticationDescriptorId).ConfigureAwait(false);
				this._closingChannel = true;
				while (this._connectionsByChannel.ContainsKey(authenticationDescriptorId))
				{
					await this.WaitForDataAsync().ConfigureAwait(false);
				}
			}
			catch (Exception exception)
			{
				await SendLine(ChannelCloseErrorCode, "Error closing channel: " + SshException.GetMessage(exception), GetCancellationToken()).ConfigureAwait(false);
			}
			// Cleared after both success and failure, so the ShutdownAsync loop can end.
			this._closingChannel = false;
			authenticationDescriptorId = null;
		}
		// A pending forward for the connection is dropped whether or not a channel was mapped.
		if (this._pendingForwards.ContainsKey(channelId))
		{
			this._pendingForwards.Remove(channelId);
		}
		// Disconnected fires last, after any wait for the channel.
		if (_eventSink != null) await _eventSink.FireDisconnected(channelId,status,description,GetCancellationToken()).ConfigureAwait(false);
	}

	protected internal override async Task SendLineAsync (String source,int code,String message)
	{
		if (_eventSink != null) await _eventSink.FireError(source,code,message,GetCancellationToken()).ConfigureAwait(false);
	}

	public async Task NotifyStatusAsync(string status)
	{
		if (_eventSink != null)
		{
			await _eventSink.FireSSHStatus(status, GetCancellationToken()).ConfigureAwait(false);
		}
	}

	public override async Task LogAsync(int level, string category, string message, CancellationToken token)
	{
		if (_eventSink != null)
		{
			await _eventSink.FireLog(level, category, message, token).ConfigureAwait(false);
		}
	}

	public override void LogMessage(int level, String log, String logType)
	{
		if (_eventSink != null)
		{
			// The log task is started without being awaited, unlike in LogAsync.
			CertificateModel.TaskHelper.Forget(this._eventSink.FireLog(level, log, logType, this.GetCancellationToken()));
		}
	}

	public async Task HandleDisconnectAsync(int code,String message)
	{
		// Passes the id "-1" through ExecuteCommandAsync, which raises Disconnected with the given
		// code and message.
		await ExecuteCommandAsync("-1",code,message).ConfigureAwait(false);
		await LogAsync(1, "Connection to SSH server closed. All clients will be disconnected.", "Info", GetCancellationToken()).ConfigureAwait(false);
		// For each mapped channel, the reverse entry is removed and its connection closed. The
		// loop then waits until that connection's forward entry is gone before moving on.
		System.Collections.IEnumerator channelIds = CollectionHelper.Keys(_connectionsByChannel);
		while (channelIds.MoveNext())
		{
			String channelId = (String)channelIds.Current;
			String connectionId = (String)CollectionHelper.Get(_connectionsByChannel,channelId);
			_connectionsByChannel.Remove(channelId);
			await GetConnection(connectionId).CloseAsync(false, true).ConfigureAwait(false);

			while (_channelsByConnection.ContainsKey(connectionId))
			{
				await this.WaitForDataAsync().ConfigureAwait(false);
			}
		}
	}

	public virtual async Task ServerAuthenticateAsync(byte[] hostKey,String host,String keyType,String fingerprint,String algorithm, String detail,bool[] flags)
	{
		if (_eventSink != null)
		{
			await _eventSink.FireSSHServerAuthentication(hostKey, host, keyType, fingerprint, algorithm, detail, flags, GetCancellationToken()).ConfigureAwait(false);
		}
	}

	public async Task KeyboardInteractiveAsync(String name,String instruction,String prompt,String[] responses,bool echo)
	{
		if (_eventSink != null)
		{
			await _eventSink.FireSSHKeyboardInteractive(name, instruction, prompt, responses, echo, GetCancellationToken()).ConfigureAwait(false);
		}
	}

	public async Task CustomAuthAsync(String[] methods)
	{
		if (_eventSink != null)
		{
			await _eventSink.FireSSHCustomAuth(methods, GetCancellationToken()).ConfigureAwait(false);
		}
	}

	public async Task ForwardChannelDataAsync(string channelId, byte[] data)
	{
		// Data for an unknown label is ignored. Known data raises DataIn under the connection id
		// with isLast false and is then queued on that connection with 1. A write failure is
		// reported with 1202 and closes the connection.
		if (_connectionsByChannel.ContainsKey(channelId))
		{
			String connectionId = (String)CollectionHelper.Get(_connectionsByChannel, channelId);
			if (_eventSink != null)
			{
				await _eventSink.FireDataIn(connectionId, data, false, GetCancellationToken()).ConfigureAwait(false);
			}
			SshConnectionBase connection = GetConnection(connectionId);
			try
			{
				await connection.WriteQueuedAsync(data, 1).ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				await SendLine(ChannelDataErrorCode, "Error forwarding SSH channel data: " + SshException.GetMessage(exception), GetCancellationToken()).ConfigureAwait(false);
				await connection.CloseAsync(false, false).ConfigureAwait(false);
			}
		}
	}

	public async Task CloseForwardAsync(string channelId)
	{
		if (_connectionsByChannel.ContainsKey(channelId))
		{
			String connectionId = (String)CollectionHelper.Get(_connectionsByChannel, channelId);
			// Removing the reverse entry first ends any ExecuteCommandAsync wait on this channel.
			// The local connection then closes, and the method waits until its forward entry is
			// gone.
			_connectionsByChannel.Remove(channelId);
			await GetConnection(connectionId).CloseAsync(false, true).ConfigureAwait(false);
			while (_channelsByConnection.ContainsKey(connectionId))
			{
				await this.WaitForDataAsync().ConfigureAwait(false);
			}
		}
	}

	public async Task ReleaseChannelAsync(string channelId)
	{
		// Acts only for mapped channels and only while the ShutdownChannelOnEOF flag is set;
		// otherwise nothing is done.
		if (_connectionsByChannel.ContainsKey(channelId) && _shutdownOnEof)
		{
			await _client.RemoveChannelAsync(_client.GetChannelById(channelId)).ConfigureAwait(false);
		}
	}

	public async Task ReconnectAttemptAsync(string host, int port, int attempt, int delay, int ceiling, int window, int growth, int budget, bool[] options)
	{
		// All the attempt values and the flags array go to the sink unchanged.
		if (_eventSink != null)
		{
			await _eventSink.FireReconnectAttempt(host, port, attempt, delay, ceiling, window, growth, budget, options, GetCancellationToken()).ConfigureAwait(false);
		}
	}
}
}
