using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The part of SshSessionBase (the sync half's SshSession) that is not in the tree: the
	/// virtual members its subclasses override (each named as the subclasses name it), the
	/// kickoffs of the hand-written state machines of SshSessionBase.StateMachines.cs, and the
	/// base calls of the async bodies. Where SshSessionBase.cs starts a state machine that is not
	/// in the tree, the body is one of the async methods of the SshSessionBase.N files; each
	/// kickoff there runs that method (the pairs are named in SshSessionBase.cs).
	/// </summary>
	internal abstract partial class SshSessionBase
	{
		/// <summary>The SetStateMachine of the hand-written state machine (its MoveNext is in the tree).</summary>
		private partial struct ChannelConfirmationStateMachine
		{
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}

		/// <summary>The fields of the key derivation's state machine (its MoveNext is in the tree).</summary>
		private partial struct KeyExchangeStateMachine
		{
			public int State;
			public AsyncTaskMethodBuilder Builder;
			public SshSessionBase Owner;
			private ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter Awaiter;
		}

		#region virtual members of the session (the sync SshSession's)
		/// <summary>ResetKeyState: a fresh key exchange on a new connection.</summary>
		protected internal virtual Task NegotiateAsync() { return ResetAndNegotiateAsync(); }

		/// <summary>ReadKexInit: the peer's KEXINIT and the algorithm negotiation.</summary>
		protected internal virtual Task ProcessKexMessageAsync(Packet packet) { return NegotiateAlgorithmsAsync(packet); }

		/// <summary>HandleMessage: the messages the session handles itself; true when handled.</summary>
		protected internal virtual Task<bool> TryHandlePacketAsync(Packet packet) { return HandleIncomingMessageAsync(packet); }

		/// <summary>CreateChannel: a new local channel of the given type (ChannelOpen is sent by the caller).</summary>
		public virtual Task<SshChannel2> RequestServiceAsync(string channelType)
		{
			OpenChannelStateMachine machine = default;
			machine.Builder = AsyncTaskMethodBuilder<SshChannel2>.Create();
			machine.Session = this;
			machine.ChannelType = channelType;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>HandleChannelOpen: a channel the peer asks to open.</summary>
		protected internal virtual Task SendPacketAsync(Packet packet)
		{
			ChannelConfirmationStateMachine machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Session = this;
			machine.PacketBuffer = packet;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}
		#endregion

		#region the server session's names for members of the session
		/// <summary>DeriveKeys.</summary>
		protected internal Task SendKexReplyAsync() { return DeriveKeysAsync(); }
		/// <summary>SetConnected.</summary>
		protected internal Task BeginKeyExchangeAsync(bool connect) { return SetBlockingAsync(connect); }
		protected internal Task CloseConnectionAsync(bool serve, bool abort) { return CloseAsync(serve, abort); }
		/// <summary>EndOperation: waiters on the session are woken.</summary>
		protected internal void CompleteHandshake() { AeadCiphers.ThreadWaiter.NotifyAll(stateLock); }
		/// <summary>The exchange hash of the first key exchange (the session id).</summary>
		protected internal Task<byte[]> ReadAllAsync() { return GetExchangeHashAsync(); }
		/// <summary>AuthenticateKerberos (isServer, mutual, user, password, realm, service principal).</summary>
		protected internal Task SendUserAuthAsync(bool isServer, bool mutual, string user, string password, string realm, string servicePrincipal)
		{
			return AuthenticateAsync(realm, user, password, servicePrincipal, isServer, mutual);
		}
		#endregion

		#region kickoffs of the hand-written state machines
		/// <summary>DeriveKeys: the six keys A to F of the new key set.</summary>
		protected internal Task DeriveKeysAsync()
		{
			KeyExchangeStateMachine machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Owner = this;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>The channel a channel message is for (its first field), or null when unknown and ignored.</summary>
		protected internal Task<SshChannel2> ProcessPacketAsync(Packet packet, bool flushPending)
		{
			ReceiveChannelStateMachine machine = default;
			machine.Builder = AsyncTaskMethodBuilder<SshChannel2>.Create();
			machine.Session = this;
			machine.PacketBuffer = packet;
			machine.FlushPending = flushPending;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>The first algorithm of the client's list the server also offers, logged with its kind.</summary>
		protected internal Task<string> NegotiateAlgorithmAsync(string[] clientAlgorithms, string[] serverAlgorithms, string algorithmKind)
		{
			NegotiateAlgorithmStateMachine machine = default;
			machine.Builder = AsyncTaskMethodBuilder<string>.Create();
			machine.Session = this;
			machine.ClientAlgorithms = clientAlgorithms;
			machine.ServerAlgorithms = serverAlgorithms;
			machine.AlgorithmKind = algorithmKind;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>Closes the channel whose number is in ReadTimeout.</summary>
		protected internal Task CloseCurrentChannelAsync()
		{
			SendMessageStateMachine machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Session = this;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}

		/// <summary>CloseChannelInternal: EOF (when the channel still sends) and CLOSE on the channel.</summary>
		protected internal Task RemoveChannelAsync(SshChannel2 channel)
		{
			KeepAliveStateMachine3 machine = default;
			machine.Builder = AsyncTaskMethodBuilder.Create();
			machine.Session = this;
			machine.Channel = channel;
			machine.State = -1;
			machine.Builder.Start(ref machine);
			return machine.Builder.Task;
		}
		#endregion

		#region the send path (SendPacketInternal)
		/// <summary>
		/// Builds, compresses, encrypts, MACs and writes one packet. Senders take turns on
		/// IsAuthenticated (the "sending" flag); packets other than key-exchange ones wait until
		/// keys are in place and no renegotiation is pending (in non-blocking mode they throw).
		/// </summary>
		private async Task SendPacketCoreAsync(Packet packet, bool duringKex, bool nonBlocking)
		{
			while (IsAuthenticated)
			{
				await WaitForDataAsync().ConfigureAwait(false);
			}
			if (!duringKex)
			{
				while (!IsKeyExchangeComplete() || IsConnectedFlag)
				{
					if (nonBlocking)
					{
						throw new SshException(ErrorKeyExchange2, "would block, reason: key reExchange");
					}
					await WaitForDataAsync().ConfigureAwait(false);
					if (!IsConnected())
					{
						throw new SshException(ErrorKeyExchange, "Encountered error while waiting for keyexchange done: remote end disconnected.");
					}
				}
			}
			IsAuthenticated = true;
			try
			{
				// Bytes left over from an earlier partial write go out first, so the stream is not
				// reordered.
				await FlushOutputAsync(nonBlocking).ConfigureAwait(false);
			}
			catch (SshException)
			{
				IsAuthenticated = false;
				throw;
			}
			await LogPacketAsync(packet, true).ConfigureAwait(false);
			byte[] buffer = null;
			int payloadLength = packet.GetLength();
			int totalLength = 0;
			int paddingLength = 0;
			try
			{
				if (HostKeyInfo != null)
				{
					int compressed = 0;
					if (!IsHostKeyKnown)
					{
						Array.Copy(ZlibHeader, 0, SendKeyBuffer, 0, ZlibHeader.Length);
						compressed += ZlibHeader.Length;
						IsHostKeyKnown = true;
					}
					byte[] data = packet.GetBuffer();
					// Compression covers the payload only, after the 5-byte header ToPacket reserves.
					int offset = 5;
					while (offset < payloadLength)
					{
						HostKeyInfo.BeginChunk();
						int chunk = payloadLength - offset < 65530 ? payloadLength - offset : 65530;
						HostKeyInfo.SetInput(data, offset, chunk);
						do
						{
							if (SendKeyBuffer.Length == compressed)
							{
								byte[] grown = new byte[compressed + LargeBufferSize];
								Array.Copy(SendKeyBuffer, 0, grown, 0, compressed);
								SendKeyBuffer = grown;
							}
							HostKeyInfo.Deflate();
							compressed += HostKeyInfo.ReadOutput(SendKeyBuffer, compressed, SendKeyBuffer.Length - compressed);
						} while (!HostKeyInfo.NeedsInput());
						compressed += HostKeyInfo.Finish(SendKeyBuffer, compressed, SendKeyBuffer.Length - compressed);
						offset += chunk;
					}
					payloadLength = 5 + compressed;
				}
				if (IsInboundEncryptionEnabled())
				{
					// AEAD framing: the length stays out of the block alignment and a 16-byte tag
					// follows.
					totalLength = 4 + StringHelper.RoundUp(Math.Max(payloadLength + 4, 16), ReadOffset) + 16;
					paddingLength = totalLength - payloadLength - 16;
					buffer = new byte[totalLength];
					StringHelper.WriteUInt32(totalLength - 4 - 16, buffer, 0, 4);
					buffer[4] = (byte)paddingLength;
					if (HostKeyInfo != null) Array.Copy(SendKeyBuffer, 0, buffer, 5, payloadLength - 5);
					else packet.CopyTo(5, payloadLength - 5, buffer, 5);
					CipherTransform.FillRandom(buffer, totalLength - paddingLength - 16, paddingLength);
					try
					{
						// chacha20-poly1305 encrypts the length separately with the header key.
						if (IncomingPacket.GetAlgorithmId() == 16)
						{
							ComputeChachaPacketLength(buffer, 0, KeyClientToServer, buffer, 0, false);
						}
						if (IncomingPacket.GetAlgorithmId() == 15 && (totalLength - 4 - 16) % 16 != 0)
						{
							throw new SshException(ErrorRekey, "Invalid packet.");
						}
						byte[] lengthBytes = new byte[4];
						Array.Copy(buffer, 0, lengthBytes, 0, 4);
						IncomingPacket.SetAeadNonce(KeyClientToServer, 16, lengthBytes, true);
						byte[] encrypted = IncomingPacket.EncryptAead(buffer, 4, totalLength - 4 - 16, true);
						Array.Copy(encrypted, 0, buffer, 4, encrypted.Length);
						IncrementCounter(KeyClientToServer);
					}
					catch (Exception ex)
					{
						throw new SshException(ErrorRekey, "Packet encryption failed: " + SshException.GetMessage(ex));
					}
				}
				else
				{
					if (IsPaused)
					{
						// Encrypt-then-MAC keeps the length in clear text; only the rest is padded.
						totalLength = StringHelper.RoundUp(Math.Max(payloadLength, 12), ReadOffset) + 4;
					}
					else
					{
						totalLength = StringHelper.RoundUp(Math.Max(payloadLength + 4, 16), ReadOffset);
					}
					paddingLength = totalLength - payloadLength;
					buffer = new byte[totalLength + ChannelCount];
					StringHelper.WriteUInt32(totalLength - 4, buffer, 0, 4);
					buffer[4] = (byte)paddingLength;
					if (HostKeyInfo != null) Array.Copy(SendKeyBuffer, 0, buffer, 5, payloadLength - 5);
					else packet.CopyTo(5, payloadLength - 5, buffer, 5);
					CipherTransform.FillRandom(buffer, totalLength - paddingLength, paddingLength);
					// With ETM the MAC covers the ciphertext; without it, the plaintext.
					if (IncomingPacket != null && IsPaused)
					{
						TransformStream(KeyClientToServer, buffer, 4, totalLength - 4, buffer, 4, false);
					}
					if (LastPacket != null)
					{
						LastPacket.ResetHash();
						LastPacket.HashUpdate(StringHelper.IntToBytes(PacketsIn), false);
						LastPacket.HashUpdateRange(buffer, 0, totalLength, true);
						Array.Copy(LastPacket.GetHashValue(), 0, buffer, totalLength, ChannelCount);
					}
					else if (LastReply != null)
					{
						LastReply.UmacUpdate(buffer, 0, totalLength);
						LastReply.UmacFinish(StringHelper.LongToBytes(PacketsIn));
						Array.Copy(LastReply.GetUmacTag(), 0, buffer, totalLength, ChannelCount);
					}
					if (IncomingPacket != null && !IsPaused)
					{
						TransformStream(KeyClientToServer, buffer, 0, totalLength, buffer, 0, false);
					}
				}
			}
			catch (Exception ex)
			{
				// A failure while framing closes the connection; waiting senders are released.
				try
				{
					await CloseAsync(false, false).ConfigureAwait(false);
				}
				finally
				{
					IsAuthenticated = false;
					CollectionHelper.Clear(PendingItems);
				}
				throw new SshException(ex, ErrorRekey, "Error encrypting packet: " + SshException.GetMessage(ex));
			}
			SshException wouldBlock = null;
			try
			{
				if (nonBlocking)
				{
					await WriteRawAsync(buffer, totalLength + ChannelCount).ConfigureAwait(false);
				}
				else
				{
					await WriteBytesAsync(buffer, 0, totalLength + ChannelCount).ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				// Code 135: the socket took only part of the data and the rest is queued, so the
				// packet counts as sent. The error is thrown once the counters are updated.
				if (ex is SshException && ((SshException)ex).GetCode() == 135)
				{
					wouldBlock = (SshException)ex;
				}
				else
				{
					try
					{
						await CloseAsync(false, false).ConfigureAwait(false);
					}
					finally
					{
						IsAuthenticated = false;
					}
					throw new SshException(ex, ErrorProtocol, "Error sending packet: " + SshException.GetMessage(ex));
				}
			}
			PacketsIn++;
			IsAuthenticated = false;
			if (State == 4)
			{
				BytesSent += totalLength;
			}
			if (wouldBlock != null)
			{
				throw wouldBlock;
			}
			CollectionHelper.Clear(PendingItems);
		}

		private const int ErrorKeyExchange2 = 1133;
		private const int ErrorCipherInit = 700;

		/// <summary>SendChannelDataChunk: one CHANNEL_DATA message (the server overrides it).</summary>
		protected internal virtual Task WriteBufferAsync(SshChannel2 channel, byte[] data, int offset, int length) { return SendChannelDataAsync(channel, data, offset, length); }

		/// <summary>LogPacket: the packet in the log, when packets are logged.</summary>
		protected internal Task SendPacketInternalAsync(Packet packet, bool outgoing) { return LogPacketAsync(packet, outgoing); }
		#endregion

		#region key exchange (SendKexInit, RenegotiateKeys) and delayed compression
		/// <summary>SendKexInit: the local KEXINIT with the enabled algorithm lists.</summary>
		private async Task ReceiveKexReplyAsync()
		{
			await SendMessageAsync("Preparing algorithm negotiation.").ConfigureAwait(false);
			ResetKeyState();
			// The extension-negotiation and strict-kex pseudo-algorithms are appended to the
			// advertised list; strict kex only in the first exchange.
			string kexList = ReplaceAlgorithmNames() + (IsClient() && IsUserAuthEnabled ? ",ext-info-c" : "");
			if (ConnectAttempts == 0 && ProtocolMajor != 0)
			{
				kexList += IsClient() ? ",kex-strict-c-v00@openssh.com" : ",kex-strict-s-v00@openssh.com";
			}
			string hostKeyList = GetAlgorithmsHostKey();
			string cipherList = GetAlgorithmsCipher();
			string macList = GetAlgorithmsMac();
			string compressionList = StringHelper.Join(",", CompressionAlgorithms);
			Packet packet = ToPacket(20);
			// The 16-byte random cookie.
			packet.WriteRandomBytes(16);
			packet.WriteString(kexList);
			packet.WriteString(hostKeyList);
			packet.WriteString(cipherList);
			packet.WriteString(cipherList);
			packet.WriteString(macList);
			packet.WriteString(macList);
			packet.WriteString(compressionList);
			packet.WriteString(compressionList);
			// Empty language lists, first_kex_packet_follows false and the reserved uint32 0.
			packet.WriteString("");
			packet.WriteString("");
			packet.WriteBoolean(false);
			packet.WriteInt(0);
			// The payload without the 5-byte framing header is what the exchange hash covers.
			SetSessionId(packet.ToArrayFrom(5));
			State = 0;
			await SendMessageAsync("Sending local enabled algorithm list.").ConfigureAwait(false);
			await LogAlgorithmsAsync(StringHelper.Split(kexList, ",", true), StringHelper.Split(hostKeyList, ",", true), StringHelper.Split(cipherList, ",", true), StringHelper.Split(macList, ",", true), CompressionAlgorithms, true).ConfigureAwait(false);
			await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
		}

		/// <summary>RenegotiateKeys: sends KEXINIT and pumps until the exchange has completed.</summary>
		protected internal async Task ReadKexInitAsync()
		{
			if (!IsConnected())
			{
				throw new SshException(ErrorKeyExchange, "Action impossible while not connected.");
			}
			await SendMessageAsync("Beginning key exchange.").ConfigureAwait(false);
			await ReceiveKexReplyAsync().ConfigureAwait(false);
			SetReceiving(true);
			while (State != 4)
			{
				if (!IsConnected())
				{
					throw new SshException(ErrorKeyExchange, "Other end disconnected during key negotiation.");
				}
				await WaitForDataAsync().ConfigureAwait(false);
			}
		}

		/// <summary>EnableCompression: zlib in both directions from now on (delayed compression).</summary>
		protected internal async Task ReceiveLoopAsync2()
		{
			IdleTimer = new Decompressor();
			SendIvBuffer = new byte[LargeBufferSize];
			IsDisposed = false;
			HostKeyInfo = new Compressor();
			SendKeyBuffer = new byte[LargeBufferSize];
			IsHostKeyKnown = false;
			if (IncomingQueue.GetLength() > 0)
			{
				byte[] pending = IncomingQueue.ToArray();
				IncomingQueue.Clear();
				await ProcessReceivedDataAsync(pending).ConfigureAwait(false);
			}
			SetReceiving(true);
		}
		#endregion

		#region BaseConnection notifications, as SshSession has them
		/// <summary>The data of the connection: SSH packets (the sync ReceiveBytes).</summary>
		protected internal override Task ReceiveDataAsync(byte[] data) { return ProcessReceivedDataAsync(data); }

		/// <summary>ReportError: an error that does not end the current call.</summary>
		protected internal virtual Task HandleError(SshException error) { return HandleErrorAsync(error); }
		private Task RaiseErrorAsync(SshException error) { return HandleErrorAsync(error); }
		public Task ReportErrorAsync(SshException error) { return HandleErrorAsync(error); }

		protected internal virtual string GetConfiguredPrincipal() { return ""; }
		#endregion

		#region the names the session's bodies use for members of the connection
		private object PendingItems { get { return stateLock; } }
		private const int TimeoutScale = 1000;

		private Task<string> CallBaseRequestAsync(OptionReader request) { return base.RequestPromptAsync(request); }
		private Task CallBaseStartAsync(int ticks) { return base.ReadAsync(ticks); }
		private Task CallBaseWaitAsync() { return base.ReceiveLoopAsync(); }

		/// <summary>The remote host and port (the client's SSHHost and SSHPort).</summary>
		private string GetServiceText() { return GetRemoteHost(); }
		private void SetServiceText(string host) { SetRemoteHost(host); }
		private int CountChannels() { return GetRemotePort(); }
		private void SetReconnectDelay(int port) { SetRemotePort(port); }

		public bool IsReady() { return IsConnected(); }
		private bool IsChannelPollingEnabled() { return IsConnected(); }
		private bool IsStrictKeyExchange() { return IsClient(); }
		/// <summary>Passwords in logged packets are masked unless the log level asks for raw data.</summary>
		private bool ShouldMaskPasswords() { return GetProtocolMinor() < 4; }

		private Task StartKeyExchangeAsync(bool lineMode) { SetLineMode(lineMode); return Task.CompletedTask; }
		private void ProcessInput(byte[] terminator) { SetLineTerminator(terminator); }
		private Task ProcessNextAsync() { return WaitForDataAsync(); }
		private Task ProcessDataAsync(byte[] data, int mode) { return WriteBytesAsync(data); }
		private Task ReadPacketDataAsync(byte[] data, int length) { return WriteRawAsync(data, length); }
		private Task DisconnectAsync(bool serve, bool abort) { return CloseAsync(serve, abort); }

		private Task RunKeyExchangeAsync() { return NegotiateVersionAsync(); }
		private Task ExchangeVersionsAsync() { return ComputeExchangeHashFallbackAsync(); }
		/// <summary>The exchange hash of the latest key exchange, which the host key signs and the keys derive from.</summary>
		protected internal Task<byte[]> ReadDataAsync() { return GetHashAsync(); }
		/// <summary>OpenChannel: a direct-tcpip channel to host:port for the given origin.</summary>
		protected internal Task<SshChannel2> OpenChannelAsync(string host, int port, string originHost, int originPort) { return OpenDirectChannelAsync(host, port, originHost, originPort); }
		private Task<byte[]> ReadLineAsync(char letter, int length) { return DeriveKeyAsync(letter, length); }
		private Task SendKexInitAsync(bool isLocal, string[] kex, string[] hostKey, string[] encryption, string[] mac, string[] compression) { return LogAlgorithmsAsync(kex, hostKey, encryption, mac, compression, isLocal); }
		private Task ProcessKeyExchangeAsync() { return ProcessQueuedMessagesAsync(); }
		private Task WaitForReplyAsync(int mode) { return CloseChannelsAsync(mode); }
		private Task SendIgnoreAsync(bool nonBlocking) { return FlushOutputAsync(nonBlocking); }
		internal Task CloseChannelAsync(SshChannel2 channel) { return SendWindowAdjustAsync(channel); }
		private Task SendWindowAdjustAsync(SshChannel2 channel, long bytes) { return AdjustRemoteWindowAsync(channel, bytes); }
		private Task SendChannelEofAsync(SshChannel2 channel) { return FlushChannelAsync(channel); }
		private Task<SshChannel2> ReceiveChannelAsync() { return OpenDirectTcpipAsync(); }

		// The log levels of the session's messages: LogInfoMessage, LogTrace, LogDebugMessage.
		private Task LogInfoMessageAsync(string message) { LogIfEnabled(1, message, InfoCategory); return Task.CompletedTask; }
		private Task LogTraceAsync(string message, string category) { LogIfEnabled(3, message, category); return Task.CompletedTask; }
		private Task LogDebugMessageAsync(string message, string category) { LogIfEnabled(2, message, category); return Task.CompletedTask; }
		private Task WriteLogAsync(int level, string message, string category, CancellationToken cancellationToken) { return LogAsync(level, message, category, cancellationToken); }
		#endregion
	}
}
