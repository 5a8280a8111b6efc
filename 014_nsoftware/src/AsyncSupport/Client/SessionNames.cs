using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// Names the channel classes and the client engines call on their session, each the session
	/// member of the same role (the sync twin's GetCharset, LogInfo, SyncRoot and DoEvents).
	/// </summary>
	partial class SshSessionBase
	{
		internal Task LogAsync(string message) { return SendMessageAsync(message); }
		internal object SyncRoot { get { return stateLock; } }
		/// <summary>
		/// DoEvents: a channel waiting for its reply pumps the session's events. A shell or command
		/// session overrides it as its end of input (HandleEof).
		/// </summary>
		public virtual Task FlushAsync() { return WaitForDataAsync(); }

		/// <summary>OnLog: a log line of the level and category.</summary>
		public virtual Task ReportStatusAsync(int level, string message, string category, System.Threading.CancellationToken cancellationToken) { return LogAsync(level, message, category, cancellationToken); }
		/// <summary>NotifyServiceRequest: an SSHStatus message.</summary>
		protected internal virtual Task CloseAsync(string message, System.Threading.CancellationToken cancellationToken) { return SendBannerAsync(message, cancellationToken); }

		/// <summary>SetLogSshPackets: the packet logging of LogSSHPackets.</summary>
		internal void SetLogSshPackets(bool value)
		{
			if (value)
			{
				LogLevelThreshold = 3;
			}
			else if (LogLevelThreshold > 1)
			{
				LogLevelThreshold = 1;
			}
		}
	}

	partial class SshSession3
	{
		/// <summary>
		/// ConnectTo: the host and port are switched only when they change or nothing is connected,
		/// then the session connects (and logs on); AutoReconnect 2 enables reconnecting even when
		/// the connect throws.
		/// </summary>
		public virtual async Task ConnectPortAsync(string host, int port)
		{
			try
			{
				if (!IsConnected() || !GetRemoteHost().Equals(host) || GetRemotePort() != port)
				{
					SetRemoteHost(host);
					SetRemotePort(port);
				}
				await SetBlockingAsync(true).ConfigureAwait(false);
			}
			finally
			{
				if (GetAuthState() == 2)
				{
					disconnecting = true;
				}
				EndOperation();
				SignalStateChanged();
			}
		}

		/// <summary>The session's InterruptSession (not the transport close of SshConnectionBase).</summary>
		internal Task ShutdownAsync() { return WaitForIdleAsync(); }

		/// <summary>OnKeyboardInteractive: the SSHKeyboardInteractive event (a session of a server forwards it).</summary>
		protected internal virtual Task SubscribeAsync(string name, string instruction, string language, string[] prompts, bool echoPrompts) { return OnKeyboardInteractiveAsync(name, instruction, language, prompts, echoPrompts); }
		/// <summary>OnCustomAuth: the SSHCustomAuth event (a session of a server forwards it).</summary>
		protected internal virtual Task JoinGroupsAsync(string[] responses) { return OnCustomAuthAsync(responses); }

		/// <summary>The components' Disconnect (SetConnected false).</summary>
		public Task CloseConnectionAsync() { return SetBlockingAsync(false); }

		// The components' packet helpers (EncodePacket, DecodePacket, GetSSHParam, GetSSHParamBytes,
		// SetSSHParam), done as the sync twin does them; the GetSSHParam three are the base's
		// GetSshParam helpers (SessionComponentNames) under the names SFTPClient and SShell use.
		public Task<string> EncodePacketAsync(byte[] packet) { return Task.FromResult(AeadCiphers.CryptoHelper.PacketToString(packet)); }
		public Task<byte[]> DecodePacketAsync(string packet) { return Task.FromResult(AeadCiphers.CryptoHelper.StringToPacket(packet)); }
		public Task<string> GetSSHParamAsync(byte[] payload, string field) { return GetSshParamAsync(payload, field); }
		public Task<byte[]> GetSSHParamBytesAsync(byte[] payload, string field) { return GetSshParamBytesAsync(payload, field); }
		public Task<byte[]> SetSSHParamAsync(byte[] payload, string fieldType, string fieldValue) { return SetSshParamAsync(payload, fieldType, fieldValue); }

		/// <summary>StartChannelService: a "subsystem", "exec" or "shell" request on the channel.</summary>
		internal Task SendChannelRequestAsync(SshChannel2 channel, string service, string parameter) { return StartServiceAsync(service, parameter, channel); }
	}
}
