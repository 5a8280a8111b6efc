/*
 * Sends SSH channel data and builds session diagnostics for the session class. Outgoing channel
 * data is cut into type-94 packets bounded by the peer's window. A would-block failure (code 135)
 * sets close-state bits on the channel, and for raw writes the unsent bytes are queued in
 * OutgoingQueue. Window adjustments top the remote window back up to MaxSendBuffer. Packet logging
 * names the message type, masks selected packets and can add a hex dump, while the log helpers
 * filter by LogLevelThreshold and may also send the message to the peer as a banner.
 */
namespace FileTransfer
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using CertificateModel;
	using System.Threading;
	using System.Threading.Tasks;
	abstract partial class SshSessionBase : SshConnectionBase
	{
		async Task SendBannerAsync(string message)
		{
			// Debug lines go to the SSHStatus event only in strict mode, and always end in CRLF.
			if (!IsStrictMode) {
				return;
			}
			if (!message.EndsWith("\r\n", StringComparison.Ordinal)) {
				message = message + "\r\n";
			}
			// Passes the prefixed text to the two-argument overload, together with the session's
			// cancellation token.
			await SendBannerAsync("[Debug] " + message, GetCancellationToken()).ConfigureAwait(false);
		}
		/// <summary>
		/// Writes the first length bytes of buffer while holding ReceiveLock, so raw writes do not
		/// interleave with other holders of that lock. The outer finally releases the lock whether
		/// the write succeeds or throws.
		/// </summary>
		async Task WriteRawAsync(byte[] buffer, int length)
		{
			try {
				try {
					await ReceiveLock.WaitAsync();
					await WriteBytesAsync(buffer, 0, length).ConfigureAwait(false);
				}
				catch (SshException error) {
					// On a code-135 (would block) failure, every channel gets close-state bit 4
					// and the bytes after the first GetBytesWritten() bytes are queued in OutgoingQueue for a
					// later send. The error is still rethrown to the caller.
					if (error.GetCode() == 135) {
						IEnumerator channels = CollectionHelper.Keys(Properties);
						while (channels.MoveNext()) {
							SshChannel2 channel = (SshChannel2) CollectionHelper.Get(Properties, channels.Current);
							channel.SetCloseState(channel.GetCloseState() | 4);
						}
						// Example: length 1000 with GetBytesWritten() returning 600 queues bytes
						// 600 to 999, a 400-byte segment.
						OutgoingQueue.AppendSegment(buffer, GetBytesWritten(), length - GetBytesWritten());
					}
					throw;
				}
			}
			finally {
				ReceiveLock.Release();
			}
		}
		/// <summary>
		/// Forwards the whole buffer, from offset 0 to its full length, to the chunked sender
		/// below.
		/// </summary>
		async Task SendChannelDataAsync(SshChannel2 channel, byte[] buffer)
		{
			await ReadFromStreamAsync(channel, buffer, 0, buffer.Length).ConfigureAwait(false);
		}
		async Task SendWindowAdjustAsync(SshChannel2 channel)
		{
			// Tops the remote window back up to MaxSendBuffer. For example, MaxSendBuffer 32768
			// and a remote window of 12000 give an adjustment of 20768.
			int adjustAmount = MaxSendBuffer - channel.GetRemoteWindow();
			Packet packet = ToPacket(93);
			packet.WriteInt(channel.GetRecipientChannel());
			packet.WriteInt(adjustAmount);
			await SendPacketInternalAsync(packet).ConfigureAwait(false);
			// The local count is only credited after the packet is sent, so a failed send leaves
			// the window unchanged.
			channel.RestoreRemoteWindow(adjustAmount);
		}
		/// <summary>
		/// Builds one log line of the form "[SSH] Outgoing packet type (94) SSH_MSG_CHANNEL_DATA."
		/// and can follow it with a hex dump of the packet from its type byte onward.
		/// </summary>
		string FormatPacketLog(Packet packet, bool outgoing, bool includeDump)
		{
			int offset;
			PlatformKeyContainer builder;
			builder = new PlatformKeyContainer();
			// Outgoing buffers carry the type byte at index 5, after the packet header, while
			// incoming buffers start with it at index 0.
			offset = outgoing ? 5 : 0;
			byte[] data;
			data = packet.GetBuffer();
			// User-auth request and info-response packets (50, 61) are masked before logging when
			// ShouldMaskPasswords() is set.
			if (ShouldMaskPasswords()) {
				if (data[offset] == 50 || data[offset] == 61) {
					data = MaskSensitiveFields(data, offset);
				}
			}
			// In strict key exchange mode, packets of types 31 and 33 are also masked before they
			// are named or dumped.
			if (IsStrictKex) {
				if (data[offset] == 31 || data[offset] == 33 || data[offset] == 33) {
					data = MaskSensitiveFields(data, offset);
				}
			}
			string name;
			name = "Unknown";
			switch (data[offset]) {
				case 1:
				name = "SSH_MSG_DISCONNECT";
				break;
				case 2:
				name = "SSH_MSG_IGNORE";
				break;
				case 3:
				name = "SSH_MSG_UNIMPLEMENTED";
				break;
				case 4:
				name = "SSH_MSG_DEBUG";
				break;
				case 5:
				name = "SSH_MSG_SERVICE_REQUEST";
				break;
				case 6:
				name = "SSH_MSG_SERVICE_ACCEPT";
				break;
				case 7:
				name = "SSH_MSG_EXT_INFO";
				break;
				case 20:
				name = "SSH_MSG_KEXINIT";
				break;
				case 21:
				name = "SSH_MSG_NEWKEYS";
				break;
				case 30:
				name = "SSH_MSG_KEXDH_INIT";
				break;
				case 31:
				name = "SSH_MSG_KEXDH_REPLY";
				break;
				case 32:
				name = "SSH_MSG_KEX_DH_GEX_INIT";
				break;
				case 33:
				name = "SSH_MSG_KEX_DH_GEX_REPLY";
				break;
				case 34:
				name = "SSH_MSG_KEX_DH_GEX_REQUEST";
				break;
				case 50:
				name = "SSH_MSG_USERAUTH_REQUEST";
				break;
				case 51:
				name = "SSH_MSG_USERAUTH_FAILURE";
				break;
				case 52:
				name = "SSH_MSG_USERAUTH_SUCCESS";
				break;
				case 53:
				name = "SSH_MSG_USERAUTH_BANNER";
				break;
				case 60:
				name = "SSH_MSG_USERAUTH_PK_OK (or SSH_MSG_USERAUTH_INFO_REQUEST)";
				break;
				case 61:
				name = "SSH_MSG_USERAUTH_INFO_RESPONSE";
				break;
				case 63:
				name = "SSH_MSG_USERAUTH_GSSAPI_EXCHANGE_COMPLETE";
				break;
				case 64:
				name = "SSH_MSG_USERAUTH_GSSAPI_ERROR";
				break;
				case 65:
				name = "SSH_MSG_USERAUTH_GSSAPI_ERRTOK";
				break;
				case 66:
				name = "SSH_MSG_USERAUTH_GSSAPI_MIC";
				break;
				case 80:
				name = "SSH_MSG_GLOBAL_REQUEST";
				break;
				case 81:
				name = "SSH_MSG_REQUEST_SUCCESS";
				break;
				case 82:
				name = "SSH_MSG_REQUEST_FAILURE";
				break;
				case 90:
				name = "SSH_MSG_CHANNEL_OPEN";
				break;
				case 91:
				name = "SSH_MSG_CHANNEL_OPEN_CONFIRMATION";
				break;
				case 92:
				name = "SSH_MSG_CHANNEL_OPEN_FAILURE";
				break;
				case 93:
				name = "SSH_MSG_CHANNEL_WINDOW_ADJUST";
				break;
				case 94:
				name = "SSH_MSG_CHANNEL_DATA";
				break;
				case 95:
				name = "SSH_MSG_CHANNEL_EXTENDED_DATA";
				break;
				case 96:
				name = "SSH_MSG_CHANNEL_EOF";
				break;
				case 97:
				name = "SSH_MSG_CHANNEL_CLOSE";
				break;
				case 98:
				name = "SSH_MSG_CHANNEL_REQUEST";
				break;
				case 99:
				name = "SSH_MSG_CHANNEL_SUCCESS";
				break;
				case 100:
				name = "SSH_MSG_CHANNEL_FAILURE";
				break;
			}
			// When the negotiated group is a GSS key exchange, types 30 to 34 take GSS names
			// instead. Types 40 and 41, which are "Unknown" otherwise, also get GSS names here.
			if (GroupName.Length > 0 && SshAlgorithmLists.IsGssKex(GroupName)) {
				switch (data[offset]) {
					case 30:
					name = "SSH_MSG_KEXGSS_INIT";
					break;
					case 31:
					name = "SSH_MSG_KEXGSS_CONTINUE";
					break;
					case 32:
					name = "SSH_MSG_KEXGSS_COMPLETE";
					break;
					case 33:
					name = "SSH_MSG_KEXGSS_HOSTKEY";
					break;
					case 34:
					name = "SSH_MSG_KEXGSS_ERROR";
					break;
					case 40:
					name = "SSH_MSG_KEXGSS_GROUPREQ";
					break;
					case 41:
					name = "SSH_MSG_KEXGSS_GROUP";
					break;
				}
			}
			// Channel data payloads are never dumped unless ChannelDataAllowed is set, even when
			// the caller asks for a dump.
			if (data[offset] == 94 && ChannelDataAllowed == false) {
				includeDump = false;
			}
			string padding;
			// Pads the type number so that the names line up in a column. Type 5 gets two spaces,
			// type 94 gets one, and type 100 gets none.
			padding = data[offset] >= 100 ? "" : data[offset] >= 10 ? " " : "  ";
			builder._io("[SSH] %s packet type (%d)%s%s.", outgoing ? "Outgoing" : "Incoming", data[offset], padding, name);
			if (includeDump) {
				builder.Append(LineEnding);
				builder.AppendHexDump(data, offset, data.Length - offset);
			}
			return builder.ToText();
		}
		string FormatHexDumpAll(byte[] data)
		{
			return FormatHexDump(data, 0, data.Length);
		}
		/// <summary>
		/// Writes each byte's hex text followed by a space, and starts a new line after every 16
		/// bytes and after the final partial row.
		/// </summary>
		string FormatHexDump(byte[] data, int offset, int length)
		{
			int index;
			int end;
			StringAccumulator builder;
			builder = new StringAccumulator();
			index = offset;
			// The end is clamped to the array. For example, 40 bytes with offset 30 and length 20
			// give end 40, so one line of 10 bytes is written.
			end = Math.Min(data.Length, offset + length);
			while (index < end) {
				int column;
				for (column = 0; column < 16 && index < end; column++, index++) {
					builder.Append(StringHelper.ToHex(data[index], 1, true));
					builder.Append(" ");
				}
				builder.Append(LineEnding);
			}
			return builder.Build();
		}
		/// <summary>
		/// Takes the list from GetMacList and swaps each entry that exactly matches one of six GSS
		/// key-exchange names for its Oid counterpart. Other entries are kept, and the result is
		/// joined with commas.
		/// </summary>
		string ReplaceAlgorithmNames()
		{
			string[] names;
			names = GetMacList();
			for (int i = 0; i < names.Length; i++) {
				if (names[i].Equals(SshAlgorithmLists.GssGroup14Sha256Kex)) {
					names[i] = SshAlgorithmLists.GssGroup14Sha256OidKex;
				}
				else if (names[i].Equals(SshAlgorithmLists.GssGroup16Sha512Kex)) {
					names[i] = SshAlgorithmLists.GssGroup16Sha512OidKex;
				}
				else if (names[i].Equals(SshAlgorithmLists.GssNistp256Sha256Kex)) {
					names[i] = SshAlgorithmLists.GssNistp256Sha256OidKex;
				}
				else if (names[i].Equals(SshAlgorithmLists.GssCurve25519Sha256Kex)) {
					names[i] = SshAlgorithmLists.GssCurve25519Sha256OidKex;
				}
				else if (names[i].Equals(SshAlgorithmLists.GssGroup14Sha1Kex)) {
					names[i] = SshAlgorithmLists.GssGroup14Sha1OidKex;
				}
				else if (names[i].Equals(SshAlgorithmLists.GssGexSha1Kex)) {
					names[i] = SshAlgorithmLists.GssGexSha1OidKex;
				}
			}
			return StringHelper.Join(names, ",");
		}
		static byte[] ZlibHeader = new byte[] {120, 156};
		/// <summary>
		/// Returns false for an empty algorithm name. Otherwise it matches the two x509v3 names,
		/// ignoring case.
		/// </summary>
		protected internal static bool IsX509HostKeyAlgorithm(string algorithm)
		{
			if (StringHelper.IsEmpty(algorithm)) {
				return false;
			}
			return StringHelper.EqualsIgnoreCase(algorithm, "x509v3-sign-rsa") || StringHelper.EqualsIgnoreCase(algorithm, "x509v3-sign-dss");
		}
		/// <summary>
		/// Sends length bytes from buffer as a series of channel data packets while holding the
		/// channel's readLock. The window limit field is used as a running count of bytes sent.
		/// </summary>
		internal async Task ReadFromStreamAsync(SshChannel2 channel, byte[] buffer, int offset, int length)
		{
			await channel.readLock.WaitAsync();
			bool useWindow = SshChannel2.isInCallback.Value;
			// Inside a callback, the window limit is saved on entry and put back in the finally
			// block. Outside a callback, it keeps the final sent count.
			int savedWindow = useWindow ? channel.GetWindowLimit() : 0;
			try {
				channel.SetWindowLimit(0);
				if (!channel.IsFullyClosed()) {
					throw new SshException(135, "The channel is blocked. Please try to send later.");
				}
				// Each pass sends one chunk and advances the count by its size. The loop ends once
				// the count reaches length, so a zero-length call sends nothing.
				while (channel.GetWindowLimit() < length) {
					if (!IsKeyExchangeComplete()) {
						channel.SetCloseState(channel.GetCloseState() | 2);
						throw new SshException(135, "The channel key-reexchange is started. Please try to send later.");
					}
					if (channel.GetRemoteWindowBytes() == 0L) {
						channel.SetCloseState(channel.GetCloseState() | 1);
						throw new SshException(135, "The channel's remote window is 0. Please try to send later.");
					}
					// The chunk size comes from the bytes still to send, capped by
					// CalculateSendSize against MaxReceiveBuffer. Its payload starts at offset
					// plus the bytes already sent.
					int chunkSize = channel.CalculateSendSize(length - channel.GetWindowLimit(), MaxReceiveBuffer);
					Packet packet = ToPacket(94);
					packet.WriteInt(channel.GetRecipientChannel());
					packet.WriteBlobRange(buffer, offset + channel.GetWindowLimit(), chunkSize);
					try {
						await ProcessKeyExchangeAsync(packet, false, true).ConfigureAwait(false);
					}
					catch (SshException error) {
						// On a would-block error, the chunk is still charged to the remote window
						// and counted as sent before the error is rethrown.
						if (error.GetCode() == 135) {
							channel.ConsumeRemoteWindowBytes(chunkSize);
							channel.SetWindowLimit(channel.GetWindowLimit() + chunkSize);
						}
						else {
							// A MsgDebug code sets close-state bit 2 and a MsgDisconnect code sets
							// bit 4. Each is turned into a would-block error with code 135.
							if (error.GetCode() == MsgDebug) {
								channel.SetCloseState(channel.GetCloseState() | 2);
								throw new SshException(135, "Operation would block");
							}
							if (error.GetCode() == MsgDisconnect) {
								channel.SetCloseState(channel.GetCloseState() | 4);
								throw new SshException(135, "Operation would block.");
							}
						}
						// Any other error code is rethrown unchanged, with nothing counted.
						throw;
					}
					channel.ConsumeRemoteWindowBytes(chunkSize);
					channel.SetWindowLimit(channel.GetWindowLimit() + chunkSize);
				}
			}
			finally {
				if (useWindow) {
					channel.SetWindowLimit(savedWindow);
				}
				channel.readLock.Release();
			}
		}
		/// <summary>
		/// Logs the text at level 1 and then sends it to the peer as a banner, awaiting the send,
		/// whereas WriteLogMessage does not wait for its send.
		/// </summary>
		public async Task SendMessageAsync(string version)
		{
			LogIfEnabled(1, version, InfoCategory);
			await SendBannerAsync(version, GetCancellationToken()).ConfigureAwait(false);
		}
		public void WriteInfo(string message)
		{
			WriteLogMessage(1, message);
		}
		public void WriteLogMessage(int level, string message)
		{
			LogIfEnabled(level, message, InfoCategory);
			// Besides the local log, each message is also sent to the peer. The task is handed to
			// TaskHelper.Forget and is not awaited here.
			TaskHelper.Forget(SendBannerAsync(message, GetCancellationToken()));
		}
		/// <summary>
		/// This method and the two after it only forward their arguments to the matching logging
		/// calls.
		/// </summary>
		public async Task ProcessInputAsync(string name)
		{
			await LogInfoMessageAsync(name).ConfigureAwait(false);
		}
		public async Task ExchangeKeysAsync(string name, string data)
		{
			await LogTraceAsync(name, data).ConfigureAwait(false);
		}
		public async Task AuthenticateAsync(string name, string data)
		{
			await LogDebugMessageAsync(name, data).ConfigureAwait(false);
		}
		/// <summary>
		/// Lower levels are more important. With a threshold of 2, messages at level 1 or 2 reach
		/// OnLog and a message at level 3 is dropped.
		/// </summary>
		public void LogIfEnabled(int level, string message, string category)
		{
			if (level > LogLevelThreshold) {
				return;
			}
			OnLog(level, message, category);
		}
		/// <summary>
		/// Both report overrides add nothing and only defer to the base class.
		/// </summary>
		public override async Task ReportErrorAsync(int code, string message)
		{
			await base.ReportErrorAsync(code, message).ConfigureAwait(false);
		}
		public override async Task ReportWarningAsync(int code, string message)
		{
			await base.ReportWarningAsync(code, message).ConfigureAwait(false);
		}
		/// <summary>
		/// Closing waits for WaitForReplyAsync to complete and takes no other step here.
		/// </summary>
		public override async Task CloseAsync()
		{
			await WaitForReplyAsync().ConfigureAwait(false);
		}
		/// <summary>
		/// The three channel hooks do nothing by default, and subclasses override them to react to
		/// channel open, packet and close events.
		/// </summary>
		protected internal async virtual Task OnChannelOpenedAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
		}
		protected internal async virtual Task OnChannelPacketAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken)
		{
		}
		protected internal async virtual Task OnChannelClosedAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
		}
	}
}
