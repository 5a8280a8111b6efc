using System;
using System.Collections;
using System.Net.Sockets;
namespace AeadCiphers {
	/// <summary>
	/// SSH client session for remote (reverse) port forwarding. It asks the SSH server to listen on a port,
	/// relays every forwarded channel to the configured local host and port, and re-establishes the
	/// tunnels automatically after a disconnect.
	/// </summary>
	internal class SshTunnelSession : SshClientSession {
		public const int RetryExceededErrorCode = 1057;
		public const int DefaultChannelBufferSize = 262144;
		public const int DefaultConnectionTimeout = 60;
		public const int DefaultKeepAlive = 30;
		private const int ReconnectStateNone = 0;
		private const int ReconnectStateDone = 1;
		private const int ReconnectStateSkipped = 2;
		private const int ReconnectStateExceeded = 3;
		private const int StatusOff = 0;
		private const int StatusOn = 1;
		private const int StatusForced = 2;
		private const int NoFlags = 0;

		private ITunnelComponent component;
		/// <summary> The port on the remote host that is being forwarded to the local host. </summary>
		private int forwardedPort;
		/// <summary> The local port that forwarded connections are relayed to. </summary>
		private int forwardingPort;
		/// <summary> The local address that forwarding connections are bound to; empty for the default. </summary>
		private string forwardingLocalHost;
		// Indicates whether the SSH reverse forwarding tunnels still have to be re-established.
		protected internal bool reestablishPending;
		private int zombieTrigger;
		// Guards against re-entrant processing of the forwarding channels.
		private bool pumping;

		/// <summary> Gets the port on which the remote host is listening (and forwarding). </summary>
		public int GetForwardedPort() {
			return forwardedPort;
		}
		public void SetForwardingHost(string host) {
			forwardingHost = host;
		}
		/// <summary> Gets the host that all received connections will be forwarded to. </summary>
		public string GetForwardingHost() {
			return forwardingHost;
		}
		public void SetForwardingPort(int port) {
			forwardingPort = port;
		}
		/// <summary> Gets the local port where incoming connections on the remote host are forwarded to. </summary>
		public int GetForwardingPort() {
			return forwardingPort;
		}
		private ScpIO.ObjectList forwardingChannels = new ScpIO.ObjectList();
		// The local host that received connections will be forwarded to.
		private string forwardingHost = "";
		// The local hosts for remote forwarding, by forwarded port.
		protected internal System.Collections.Hashtable localHostsByPort = new System.Collections.Hashtable();
		// The local ports for remote forwarding, by forwarded port.
		protected internal System.Collections.Hashtable localPortsByPort = new System.Collections.Hashtable();
		// The remote hosts for remote forwarding, by forwarded port.
		protected internal System.Collections.Hashtable remoteHostsByPort = new System.Collections.Hashtable();
		protected internal System.Collections.Hashtable backupLocalHostsByPort = new System.Collections.Hashtable();
		protected internal System.Collections.Hashtable backupLocalPortsByPort = new System.Collections.Hashtable();
		protected internal System.Collections.Hashtable backupRemoteHostsByPort = new System.Collections.Hashtable();
		protected internal System.Collections.Hashtable tunnelStates = new System.Collections.Hashtable();
		protected internal System.Collections.Hashtable retryCounts = new System.Collections.Hashtable();
		private int channelBufferSize = 262144;
		private int connectionTimeout = 60;

		public SshTunnelSession(object owner, object syncRoot) : base(owner, syncRoot) {
			if (owner is ITunnelComponent) {
				component = (ITunnelComponent)owner;
			}
			Initialize();
		}
		private void Initialize() {
			forwardedPort = 0;
			forwardingChannels = new ScpIO.ObjectList();
			forwardingHost = "";
			forwardingPort = 0;
			channelBufferSize = 262144;
			connectionTimeout = DefaultConnectionTimeout;
			pumping = false;
			localHostsByPort = new System.Collections.Hashtable();
			localPortsByPort = new System.Collections.Hashtable();
			remoteHostsByPort = new System.Collections.Hashtable();
			zombieTrigger = 0;
			SetAutoReconnect(StatusOn);
			SetKeepAliveInterval(DefaultKeepAlive);
			forwardingLocalHost = "";
		}
		public override void AttachEvents(object owner) {
			if (owner is ITunnelComponent) {
				component = (ITunnelComponent)owner;
			}
			base.AttachEvents(owner);
		}
		public override void ResetSessionState() {
			base.ResetSessionState();
			Initialize();
		}
		protected internal override string GetOrSetConfig(ConfigArgs args) {
			if (args.Is("ForwardedPort") && args.IsQuery()) {
				return forwardedPort.ToString() ?? "";
			}
			if (args.Is("ForwardingHost")) {
				if (args.IsQuery()) {
					return GetForwardingHost();
				}
				SetForwardingHost(args.GetValue());
			} else if (args.Is("ForwardingPort")) {
				if (args.IsQuery()) {
					return GetForwardingPort().ToString() ?? "";
				}
				SetForwardingPort(args.GetInt());
			} else if (args.Is("ForwardingConnectionTimeout")) {
				if (args.IsQuery()) {
					return connectionTimeout.ToString() ?? "";
				}
				connectionTimeout = args.GetInt();
			} else if (args.Is("ForwardingConnectionBufferSize")) {
				if (args.IsQuery()) {
					return GetChannelBufferSize().ToString() ?? "";
				}
				SetChannelBufferSize(args.GetInt());
			} else if (args.Is("forwardingLocalHost")) {
				if (args.IsQuery()) {
					return forwardingLocalHost ?? "";
				}
				forwardingLocalHost = args.GetValue();
			} else if (args.Is("zombieTrigger")) {
				if (args.IsQuery()) {
					return zombieTrigger.ToString() ?? "";
				}
				zombieTrigger = args.GetInt();
			} else if (args.Is("MaxChannelTransferRate")) {
				string channelId = args.GetIndex();
				ForwardingChannel forwardingChannel = FindForwardingChannel(GetChannel(channelId));
				if (forwardingChannel != null) {
					if (args.IsQuery()) {
						return forwardingChannel.GetTransferLimit().ToString() ?? "";
					}
					forwardingChannel.SetTransferLimit(args.GetLong());
				}
			} else {
				return base.GetOrSetConfig(args);
			}
			return "";
		}

		/// <summary> Starts remote port forwarding of connections.
		/// Asks the SSH server to listen on the given remote host and port and to forward incoming TCP
		/// connections through this session to the given local host and port. If the request is rejected and
		/// the zombie trigger is 2, remote zombie sessions are closed and the request is sent once more.
		/// </summary>
		public void ForwardPort(string remoteHost, int remotePort, string localHost, int localPort) {
			// Zombie cleanup only runs on the first rejection and only when zombieTrigger is
			// exactly 2, so each call sends at most two tcpip-forward requests.
			bool closeZombies = zombieTrigger == 2;
			// The loop runs at most twice. The first failure with the matching error code closes
			// zombies and clears the flag, so a second failure is rethrown.
			while (true) {
				try {
					RequestForward(remoteHost, remotePort, localHost, localPort);
					closeZombies = false;
				} catch (EngineException error) {
					// Any other error code, or a failure after the single retry, goes to the
					// caller unchanged.
					if (!closeZombies || error.GetErrorCode() != ErrorInvalidPacketLength) {
						throw error;
					}
					CloseZombieSessions(remotePort);
					closeZombies = false;
					continue;
				}
				break;
			}
		}
		private void RequestForward(string remoteHost, int remotePort, string localHost, int localPort) {
			// A port that already has a local host mapping is rejected before anything is sent, so
			// the same remote port cannot be registered twice.
			object existing = ThreadWaiter.Get(localHostsByPort, remotePort);
			if (existing != null && existing is string) {
				throw new EngineException(ErrorInvalidPacketLength, "The forwarding port already exists.");
			}
			// These fields are overwritten before the server answers, so they hold the last
			// requested values even if the request is then rejected.
			forwardingHost = localHost;
			forwardingPort = localPort;
			forwardedPort = remotePort;
			// This is a global request (message 80) with want-reply set. Reply 81 means success
			// and 82 means failure.
			DataEventArgs request = SshSession.NewPacket(80);
			request.WriteString("tcpip-forward");
			request.WriteBoolean(true);
			request.WriteString(remoteHost);
			request.WriteInt32(remotePort);
			byte[] expectedReplies = new byte[] {
				81,
				82
			};
			DataEventArgs reply = SendAndWaitBytes(request, expectedReplies);
			if (SshSession.GetMessageType(reply) == 81) {
				// When remote port 0 is requested, the server chooses the port and sends it back
				// in the success reply. The mappings below are keyed by that chosen port, not by
				// 0.
				if (0 == remotePort) {
					forwardedPort = reply.ReadInt32();
				}
				// These three tables are keyed by the forwarded port and are the only place
				// incoming channels find their local destination. They are copied to the backup
				// tables when an auto-reconnect disconnect happens.
				ThreadWaiter.Put(localHostsByPort, forwardedPort, localHost);
				ThreadWaiter.Put(localPortsByPort, forwardedPort, localPort);
				ThreadWaiter.Put(remoteHostsByPort, forwardedPort, remoteHost);
				OnConnectionStatus("TunnelConnected", 0, ("SSH Reverse Tunnel on port " + forwardedPort.ToString()) + " established.", "");
			} else {
				throw new EngineException(ErrorInvalidPacketLength, "Peer rejected tcpip-forward request.");
			}
		}
		/// <summary> Cancels remote port forwarding of TCP connections.
		/// Tells the SSH server to stop forwarding the given remote host and port, and forgets the local
		/// forwarding destination of that port.
		/// </summary>
		public void CancelForwardPort(string remoteHost, int remotePort) {
			DataEventArgs request = SshSession.NewPacket(80);
			request.WriteString("cancel-tcpip-forward");
			request.WriteBoolean(true);
			request.WriteString(remoteHost);
			request.WriteInt32(remotePort);
			byte[] expectedReplies = new byte[] {
				81,
				82
			};
			if (SshSession.GetMessageType(SendAndWaitBytes(request, expectedReplies)) != 81) {
				throw new EngineException(ErrorInvalidPacketLength, "Peer rejected cancel-tcpip-forward request.");
			}
			// The mappings are removed only after the server confirms. After a rejection, the
			// local side keeps treating the port as forwarded.
			localHostsByPort.Remove(remotePort);
			localPortsByPort.Remove(remotePort);
			remoteHostsByPort.Remove(remotePort);
		}
		/// This is called when the SSH server sends an open channel request.
		protected internal override void HandleChannelOpen(DataEventArgs packet) {
			string channelType = packet.ReadString();
			int senderChannel = packet.ReadInt32();
			// The window is read as a 32-bit value and widened to long.
			long windowSize = packet.ReadInt32();
			int maxPacketSize = packet.ReadInt32();
			ReverseTunnelChannel channel = null;
			try {
				// If creation fails, the error is reported and channel stays null, which leads to
				// the request being refused below.
				channel = (ReverseTunnelChannel) CreateChannel(channelType);
			} catch (EngineException error) {
				OnError(error.GetErrorCode(), error.GetMessageText());
			}
			try {
				// The accept flag is passed in a one-element array so the owner's event handler
				// can change the decision in place. It starts true only when a channel exists.
				bool[] accept = new bool[] {
					(channel != null)
				};
				// Only forwarded-tcpip channels carry origin and connected addresses. Other
				// channel types skip the event and keep the default accept value.
				if ((channel != null) && BufferHelper.EqualsIgnoreCase(channelType, "forwarded-tcpip")) {
					string originHost = packet.ReadString();
					int originPort = packet.ReadInt32();
					string connectedHost = packet.ReadString();
					int connectedPort = packet.ReadInt32();
					channel.SetOriginHost(originHost);
					channel.SetOriginPort(originPort);
					channel.SetConnectedHost(connectedHost);
					channel.SetConnectedPort(connectedPort);
					// The lookup uses the origin port the server reported. A channel gets a local
					// destination only when that port has a non-empty mapping, and ShouldForward
					// later depends on this.
					object localHost = ThreadWaiter.Get(localHostsByPort, originPort);
					if ((null != localHost) && (0 < localHost.ToString().Length)) {
						channel.SetLocalHost(localHost.ToString());
						channel.SetLocalPort((int) ThreadWaiter.Get(localPortsByPort, originPort));
					}
					OnSshChannelOpenRequest(channel.GetId(), channelType, originHost, originPort, connectedHost, connectedPort, accept);
				}
				if (accept[0]) {
					channel.SetRemoteInfo(senderChannel, windowSize, maxPacketSize);
					// Message 91 confirms the open and echoes the peer's channel number along with
					// this side's channel number, window and packet size.
					packet = SshSession.NewPacket(91);
					packet.WriteInt32(channel.GetRemoteChannelId());
					packet.WriteInt32(channel._0y());
					packet.WriteInt32(channel.GetLocalWindowSize());
					packet.WriteInt32(channel.GetLocalMaxPacket());
					NotifyChannelOpened(channel);
				} else {
					// Message 92 refuses the open with reason code 2, then a description and an
					// empty language tag.
					packet = SshSession.NewPacket(92);
					packet.WriteInt32(senderChannel);
					packet.WriteInt32(2);
					packet.WriteString("Connection denied by software.");
					packet.WriteString("");
					if (channel != null) {
						CloseChannelInternal(channel);
					}
				}
				SendPacket(packet);
			} catch (EngineException error) {
				// Any send failure closes the half-open channel before the error is rethrown.
				CloseChannelInternal(channel);
				throw error;
			}
		}

		/// This method creates a channel for the SSH session.
		protected internal override SshChannel CreateChannelObject(SshSession session, string channelType, string channelName) {
			return new ReverseTunnelChannel(this, channelType, channelName ?? "");
		}

		private void CloseZombieSessions(int port) {
			LogInfo("Attempting to close remote zombie sessions.");
			try {
				// This opens a short-lived connection to the forwarded port on the SSH host,
				// with a small setting of 5, and closes it right away. Failures are ignored
				// because cleanup is best effort.
				ConnectionBase connection = new ConnectionBase(null, new object());
				connection._MtF(5);
				connection.ConnectToEndpoint(GetLocalHostName(), port);
				connection.Disconnect();
			} catch (System.Exception) {
			}
		}
		/// This function is called repeatedly while the SSH tunnel is idle; it re-establishes the tunnels that were lost.
		protected internal override void TryReconnect() {
			base.TryReconnect();
			// Nothing happens until authentication is complete after a reconnect and OnReconnected
			// has marked tunnels as pending.
			if (!GetAuthenticationComplete() || !reestablishPending) {
				return;
			}
			lock (SyncRoot) {
				System.Collections.IEnumerator ports = ThreadWaiter.Keys(backupRemoteHostsByPort);
				int handled = 0;
				while (ports.MoveNext()) {
					int port = (int) ports.Current;
					object stateValue = ThreadWaiter.Get(tunnelStates, port);
					int state = (null != stateValue) ? ((int) stateValue) : 0;
					// A non-zero state means the port is finished for this round: restored,
					// skipped by the owner, or out of retries. It counts as handled and is not
					// attempted again.
					if (0 != state) {
						handled++;
						continue;
					}
					int retries = 0;
					// A maximum retry count of 0 or less means retries are unlimited, so the retry
					// count is never checked.
					if (0 < GetMaxRetryCount()) {
						object retryValue = ThreadWaiter.Get(retryCounts, port);
						if (null != retryValue) {
							retries = (int) retryValue;
						}
						if (retries >= GetMaxRetryCount()) {
							handled++;
							continue;
						}
					}
					try {
						bool[] cancel = new bool[1];
						// Example: with a maximum of 5 and 2 failures so far, this is attempt 3
						// and the owner is told 2 retries remain after it. With unlimited retries
						// it reports -1.
						int retriesLeft = (0 >= GetMaxRetryCount()) ? 0 : (GetMaxRetryCount() - retries);
						ConnectToHost(GetLocalHostName(), GetChannelWindowDefault(), retries + 1, retriesLeft - 1, GetMaxRetryCount(), GetRetryInterval(), StatusOn, port, cancel);
						// Setting cancel in the reconnect event marks the port as skipped (state
						// 2), so it is not retried again.
						if (cancel[0]) {
							handled++;
							ThreadWaiter.Put(tunnelStates, port, 2);
							continue;
						}
						// The port is re-requested with the saved mapping, which adds it back to
						// the live tables through RequestForward.
						RequestForward(ThreadWaiter.Get(backupRemoteHostsByPort, port).ToString(), port, ThreadWaiter.Get(backupLocalHostsByPort, port).ToString(), (int) ThreadWaiter.Get(backupLocalPortsByPort, port));
						ThreadWaiter.Put(retryCounts, port, 0);
						ThreadWaiter.Put(tunnelStates, port, StatusOn);
						handled++;
					} catch (System.Exception error) {
						retries++;
						ThreadWaiter.Put(retryCounts, port, retries);
						ThreadWaiter.Put(tunnelStates, port, StatusOff);
						OnError(EngineException.CodeOf(error), EngineException.MessageOf(error));
						LogInfo("Re-establishing SSH Reverse Tunnel on port " + port.ToString() + " failed.");
						// Once the limit is reached the port is marked exceeded (state 3) and
						// counted as handled, so a permanently failing port cannot block the
						// backup tables from being cleared.
						if ((0 < GetMaxRetryCount()) && (retries >= GetMaxRetryCount())) {
							ThreadWaiter.Put(tunnelStates, port, 3);
							handled++;
							OnError(RetryExceededErrorCode, ("Retry count for port:" + port.ToString()) + " has exceeded.");
							continue;
						}
						if (zombieTrigger != StatusOff) {
							CloseZombieSessions(port);
						}
					}
					DoEvents();
				}
				// The backups are cleared only when every saved port has been handled in this
				// pass. Otherwise the ports still in state 0 are tried again on the next idle
				// call.
				if (handled == ThreadWaiter.Count(backupRemoteHostsByPort)) {
					backupLocalHostsByPort.Clear();
					backupLocalPortsByPort.Clear();
					backupRemoteHostsByPort.Clear();
					tunnelStates.Clear();
					retryCounts.Clear();
					reestablishPending = false;
					LogInfo("All the tunnels are re-established.");
				}
			}
		}
		// Resets the reconnect bookkeeping and marks the tunnels for re-establishment.
		protected internal override void OnReconnected() {
			// Retry counts and states start over for each reconnection, but the backup tables from
			// the disconnect are kept.
			tunnelStates = new System.Collections.Hashtable();
			retryCounts = new System.Collections.Hashtable();
			reestablishPending = true;
		}
		public override void OnCloseReceived(int code, string description) {
			base.OnCloseReceived(code, description);
			if (component != null) {
				component.FireConnected(code, description);
			}
		}
		/// This event is fired when connection status changes.
		public override void OnConnectionStatus(string connectionEvent, int statusCode, string description, string detail) {
			base.OnConnectionStatus(connectionEvent, statusCode, description, detail);
			if (component != null) {
				component.FireConnectionStatus(connectionEvent, statusCode, description);
			}
		}
		/// This event is fired before reconnecting a forwarding tunnel.
		protected internal override void ConnectToHost(string host, int windowSize, int attempt, int retriesLeft, int maxRetries, int retryInterval, int reconnectMode, int port, bool[] cancel) {
			if (component != null) {
				component.FireReconnectAttempt(host, windowSize, attempt, retriesLeft, maxRetries, retryInterval, reconnectMode, port, cancel);
			}
		}
		public override void OnDisconnectReceived(int code, string description) {
			base.OnDisconnectReceived(code, description);
			if (0 < GetAutoReconnect()) {
				// The live mappings are copied before being cleared below, and only when
				// auto-reconnect is on. Without auto-reconnect the tunnels are not restored.
				// While tunnels are still being re-established, the saved ports not yet restored
				// are kept; otherwise the backups start over from the live mappings.
				if (!reestablishPending) {
					backupLocalHostsByPort.Clear();
					backupLocalPortsByPort.Clear();
					backupRemoteHostsByPort.Clear();
				}
				foreach (System.Collections.DictionaryEntry entry in localHostsByPort) backupLocalHostsByPort[entry.Key] = entry.Value;
				foreach (System.Collections.DictionaryEntry entry in localPortsByPort) backupLocalPortsByPort[entry.Key] = entry.Value;
				foreach (System.Collections.DictionaryEntry entry in remoteHostsByPort) backupRemoteHostsByPort[entry.Key] = entry.Value;
			}
			tunnelStates = new System.Collections.Hashtable();
			localHostsByPort.Clear();
			localPortsByPort.Clear();
			remoteHostsByPort.Clear();
			if (component != null) {
				component.FireDisconnected(code, description);
			}
		}
		public override void OnError(int code, string description) {
			if (component != null) {
				component.FireError(code, description);
			}
		}
		/// This event fires when there is an SSH channel open request from a remote tunnel.
		public virtual void OnSshChannelOpenRequest(string channelId, string channelType, string originHost, int originPort, string connectedHost, int connectedPort, bool[] accept) {
			if (component != null) {
				component.FireSSHChannelOpenRequest(channelId, channelType, originHost, originPort, connectedHost, connectedPort, accept);
			}
		}
		protected internal override void NotifyChannelOpened(SshChannel channel) {
			ReverseTunnelChannel tunnelChannel = (ReverseTunnelChannel) channel;
			if (ShouldForward(tunnelChannel)) {
				ForwardingChannel forwardingChannel = null;
				try {
					forwardingChannel = CreateForwardingChannel(tunnelChannel);
					// An empty forwardingLocalHost leaves the local bind address at its default.
					if (!BufferHelper.IsEmpty(forwardingLocalHost)) {
						forwardingChannel.SetLocalHost(forwardingLocalHost);
					}
					forwardingChannel.ConnectToEndpoint(tunnelChannel.GetLocalHost(), tunnelChannel.GetLocalPort());
					forwardingChannel.SetOpenState(true);
				} catch (EngineException error) {
					OnError(error.GetErrorCode(), ("Error when creating forwarding connection: " + EngineException.MessageOf(error)));
					// If the local connection fails, the error is reported and the relay is closed,
					// so the SSH channel is closed when the forwarding channels are processed.
					if (forwardingChannel != null) {
						try {
							forwardingChannel.SetOpenState(false);
							forwardingChannel.Disconnect();
						} catch (System.Exception) {
						}
					}
				}
				if (forwardingChannel != null) {
					AddForwardingChannel(forwardingChannel);
				}
			}
			if (component != null) {
				component.FireSSHChannelOpened(tunnelChannel._0y().ToString() ?? "");
			}
		}
		private void AddForwardingChannel(ForwardingChannel forwardingChannel) {
			forwardingChannels.Add(forwardingChannel);
		}
		private void RemoveForwardingChannelAt(int index) {
			forwardingChannels.RemoveAt(index);
		}
		protected internal override void NotifyChannelClosed(SshChannel channel) {
			if (ShouldForward((ReverseTunnelChannel) channel)) {
				ForwardingChannel forwardingChannel = FindForwardingChannel(channel);
				if (forwardingChannel != null) {
					forwardingChannel.SetOpenState(false);
				}
			}
			if (component != null) {
				component.FireSSHChannelClosed(channel._0y().ToString() ?? "");
			}
		}
		protected internal override void OnChannelReady(SshChannel channel) {
			if (ShouldForward((ReverseTunnelChannel) channel)) {
				ForwardingChannel forwardingChannel = FindForwardingChannel(channel);
				if (forwardingChannel != null) {
					forwardingChannel.SetReceiveEnabled(true);
				}
			}
			if (component != null) {
				component.FireSSHChannelReadyToSend(channel.GetId());
			}
		}
		protected internal override void NotifyChannelEvent(SshChannel channel, string requestType, DataEventArgs packet, bool[] accept) {
			base.NotifyChannelEvent(channel, requestType, packet, accept);
			if (component != null) {
				component.FireSSHChannelRequest(channel.GetId(), requestType, packet.ToArray(), accept);
			}
		}
		protected internal override void NotifyChannelNotice(SshChannel channel, string requestType, DataEventArgs packet) {
			base.NotifyChannelNotice(channel, requestType, packet);
			if (component != null) {
				component.FireSSHChannelRequested(channel.GetId(), requestType, packet.ToArray());
			}
		}
		protected internal override void OnChannelEof(SshChannel channel) {
			if (ShouldForward((ReverseTunnelChannel) channel)) {
				ForwardingChannel forwardingChannel = FindForwardingChannel(channel);
				if (forwardingChannel != null) {
					forwardingChannel.SetOpenState(false);
				}
			}
			if (component != null) {
				component.FireSSHChannelEOF(channel._0y().ToString() ?? "");
			}
		}
		protected internal override void NotifyChannelRequest(SshChannel channel, DataEventArgs packet) {
			byte[] data = packet.ReadBlob();
			if (ShouldForward((ReverseTunnelChannel) channel)) {
				ForwardingChannel forwardingChannel = FindForwardingChannel(channel);
				if (forwardingChannel != null) {
					forwardingChannel.WriteData(data);
				}
			}
			if (component != null) {
				component.FireSSHChannelData(channel.GetId(), data, channel.WasLastReadMatched());
			}
		}
		/// Specifies the capacity of the read buffer per forwarding channel.
		public int GetChannelBufferSize() {
			return channelBufferSize;
		}
		public void SetChannelBufferSize(int size) {
			channelBufferSize = size;
		}
		/// Processes the forwarding channels unless a key exchange is in progress or processing is already running.
		internal override void OnKeepAliveTick(int interval) {
			base.OnKeepAliveTick(interval);
			// The pumping flag stops re-entrant processing. Pumping is also skipped during key
			// exchange so no channel data is sent while keys are changing.
			if (pumping || GetKeyExchangeInProgress()) {
				return;
			}
			pumping = true;
			try {
				ProcessForwardingChannels();
			} finally {
				pumping = false;
			}
		}
		// Returns the forwarding channel matching the specified SSH channel.
		private ForwardingChannel FindForwardingChannel(SshChannel channel) {
			for (int index = 0; index < forwardingChannels.Count; index++) {
				ForwardingChannel forwardingChannel = (ForwardingChannel) forwardingChannels[index];
				if ((forwardingChannel != null) && (forwardingChannel.GetChannel() == channel)) {
					return forwardingChannel;
				}
			}
			return null;
		}
		// Whether the remote forwarding channel should be forwarded to a local port.
		private bool ShouldForward(ReverseTunnelChannel channel) {
			return !BufferHelper.IsEmpty(channel.GetLocalHost());
		}
		// Creates a new forwarding channel to the local service port.
		private ForwardingChannel CreateForwardingChannel(SshChannel channel) {
			ForwardingChannel forwardingChannel = new ForwardingChannel(component, SyncRoot, channel, this);
			forwardingChannel.SetTimeout(connectionTimeout);
			forwardingChannel.SetPersistent(false);
			// This value is set here and then overwritten by the session value at the end of the
			// method.
			forwardingChannel.SetMaxLineLength(65536);
			forwardingChannel.SetReceiveBufferSize(131072);
			forwardingChannel.SetSendBufferSize(131072);
			forwardingChannel.SetWindowSize(channelBufferSize);
			forwardingChannel.SetMaxLineLength(GetMaxLineLength());
			return forwardingChannel;
		}
		/// Moves queued data through every forwarding channel and closes or removes the finished ones.
		private void ProcessForwardingChannels() {
			lock (SyncRoot) {
				// The loop walks backwards so RemoveAt in the finally block does not shift entries
				// that have not been visited yet.
				for (int index = forwardingChannels.Count - 1; index >= 0; index--) {
					ForwardingChannel forwardingChannel = (ForwardingChannel) forwardingChannels[index];
					try {
						forwardingChannel.Pump();
					} catch (System.Exception) {
						try {
							forwardingChannel.SetOpenState(false);
						} catch (System.Exception) {
						}
						try {
							forwardingChannel.Disconnect();
						} catch (System.Exception) {
						}
					} finally {
						if (!forwardingChannel.IsConnecting()) {
							// The local side is closed once the relay is marked closed or the SSH
							// channel reports closed, but only after all queued outgoing data has
							// been written.
							if (!forwardingChannel.IsOpen() || forwardingChannel.GetChannel().IsClosed()) {
								try {
									if (forwardingChannel.IsConnected() && forwardingChannel.HasNoPendingSend()) {
										forwardingChannel.Disconnect();
									}
								} catch (System.Exception) {
								}
							}
							if (!forwardingChannel.IsConnected()) {
								try {
									// When the local side is closed, the SSH channel is closed
									// only after all received data has been delivered.
									if (!forwardingChannel.GetChannel().IsClosed() && forwardingChannel.HasNoPendingReceive()) {
										CloseChannelInternal(forwardingChannel.GetChannel());
									}
								} catch (System.Exception) {
								}
							}
							// The entry is dropped only after both sides are closed, so no data
							// left in a queue is discarded.
							if (!forwardingChannel.IsConnected() && forwardingChannel.GetChannel().IsClosed()) {
								RemoveForwardingChannelAt(index);
							}
						}
					}
				}
			}
		}
	}
}
