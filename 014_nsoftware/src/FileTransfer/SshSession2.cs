/*
 * Runs the server side of one SSH connection owned by an SshServer. NegotiateAsync drives key
 * exchange and then the user authentication loop. After that, incoming packets go to the
 * service-request, global-request and channel-open handlers. Key-exchange progress is kept in the
 * shared State field, which the handlers move to 2 and 3, while State 4 routes packets to the
 * post-handshake handlers. Open channels are stored in Properties under their slot number as a
 * string, with ids of the form ConnectionId.slot, and most decisions are delegated to SshServer
 * callbacks that answer through bool arrays such as accepted and partial.
 */
namespace FileTransfer {

	using System;
	using System.Globalization;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading;
	using System.Threading.Tasks;

	using CertificateModel;

	internal class SshSession2 : SshSessionBase, ICloneable {

		private SshServer server;
		protected internal string ConnectionId;

		public const int ChannelNone = 0;
		public const int ChannelOpen = 1;
		public const int ChannelClosed = 2;
		/// <summary>
		/// Cap on bytes queued per channel while data cannot be sent: 134217728 is 2^27, or 128
		/// MiB. ReadBufferAsync closes the connection once a channel's pending count reaches it.
		/// </summary>
		public const int MaxWindowSize = 134217728;
		public const int ConfirmNo = 0;
		public const int ConfirmYes = 1;
		/// <summary>
		/// Passed to SetReadBlocking on every channel created by RequestServiceAsync and on every
		/// accepted client channel-open request.
		/// </summary>
		private bool channelFlag;
		private int sessionNumber;
		/// <summary>
		/// Number of failure replies AuthenticateAsync allows before it disconnects; 0 or a
		/// negative value turns the limit off.
		/// </summary>
		private int maxAuthAttempts = 3;
		private string serverIdentification = "";
		private string hostKeyAlgorithms = "";
		/// <summary>
		/// The host fills this through SetInstructionText during an authentication callback.
		/// RequestAuthenticationAsync clears it before and after each call and sends it as a banner
		/// when non-empty.
		/// </summary>
		private string instructionText = "";
		/// <summary>
		/// Keyboard-interactive prompts as Label entries, each a title plus an echo flag, filled by
		/// ParsePrompts; when it is empty, GetPrompts falls back to the server's list.
		/// </summary>
		private AlgorithmList prompts = new AlgorithmList();

		/// <summary>
		/// Keeps a typed reference to the owner when it is an SshServer; the callbacks below reach
		/// the host through it.
		/// </summary>
		internal SshSession2(object owner, Socket socket, string connectionId) : base(owner, socket, connectionId) {
			if (owner is SshServer) {
				this.server = (SshServer)owner;
			}
			this.ConnectionId = connectionId;

			this.SetBlockingMode(false);

		}

		public string GetConnectionId() {
			return this.ConnectionId;
		}

		public string GetDisplayName() {
			return this.GetLocalHost();
		}

		public int GetSessionNumber() {
			return this.sessionNumber;
		}

		public void SetSessionNumber(int value) {
			this.sessionNumber = value;
		}

		public string GetHostKeyAlgorithms() {
			return this.hostKeyAlgorithms;
		}

		public void SetHostKeyAlgorithms(string value) {
			this.hostKeyAlgorithms = value;
		}

		public override string GetServerIdentification() {
			return serverIdentification;
		}

		public override void SetServerIdentification(string value) {
			this.serverIdentification = value;
		}

		public string GetInstructionText() {
			return this.instructionText;
		}

		public void SetInstructionText(string value) {
			this.instructionText = value;
		}

		public int GetMaxAuthAttempts() {
			return maxAuthAttempts;
		}

		public void SetMaxAuthAttempts(int value) {
			maxAuthAttempts = value;
		}

		public bool GetChannelFlag() {
			return channelFlag;
		}

		public void SetChannelFlag(bool value) {
			channelFlag = value;
		}

		public override bool IsSessionConnected() {
			return this.server.IsConnected();
		}

		/// <summary>
		/// Zero is accepted; only negative timeouts are rejected with error 202, before the base
		/// class stores the value.
		/// </summary>
		public override void SetOperationTimeout(int timeout) {
			if (timeout < 0) {
				throw new SshException(202, "Timeout must be a positive value.");
			}
			base.SetOperationTimeout(timeout);
		}

		/// <summary>
		/// DisconnectAsync2 runs whenever the base read completes normally; an exception from the
		/// base read skips it.
		/// </summary>
		internal override async Task ReadAsync(int timeout) {
			await base.ReadAsync(timeout);
			await this.DisconnectAsync2();
		}

		/// <summary>
		/// Authentication only starts after the base negotiation returns. CompleteHandshake only
		/// runs after AuthenticateAsync leaves its loop on success, because a failed authentication
		/// throws.
		/// </summary>
		protected internal override async Task NegotiateAsync() {
			Exception failure = null;
			try {
				await this.BeginKeyExchangeAsync(true).ConfigureAwait(false);
				await base.NegotiateAsync().ConfigureAwait(false);
				await this.AuthenticateAsync().ConfigureAwait(false);
				this.CompleteHandshake();
			} catch (Exception ex) {
				failure = ex;
			}
			// Any handshake exception is logged through SendMessageAsync and the connection is
			// closed. An SshException raised during the close is ignored, and the original
			// exception is not rethrown, so callers see a normal return.
			if (failure != null) {
				string message = "SSH handshake failed: " + SshException.GetMessage(failure);
				await this.SendMessageAsync(message).ConfigureAwait(false);
				try {
					await this.CloseConnectionAsync(false, false).ConfigureAwait(false);
				} catch (SshException) {
				}
			}
		}

		public override void SetPrivateValue(BigNumber value) {
			this.ReceiveMacKey = value;
		}

		public override void SetReceiveCipher(BigNumber value) {
			this.SendMacKey = value;
		}

		public override void SetSendKeys(byte[] value) {
			this.EmptyKeyA = value;
		}

		public override void SetReceiveKeys(byte[] value) {
			this.EmptyKeyB = value;
		}

		/// <summary>
		/// Derives the shared secret once both sides' values are stored. ECDH and GSS
		/// elliptic-curve exchanges combine ActiveKeyExchange with the client key in EmptyKeyB, and
		/// ML-KEM hybrids also hash in the KEM secret. Every other group uses classic
		/// Diffie-Hellman over Prime and Generator. Computation errors are reported through
		/// SendLine with code 1038 or 1034.
		/// </summary>
		public override async Task SendDisconnectAsync(CancellationToken token) {
			if (SshAlgorithmLists.IsEcdhKex(this.GroupName) || SshAlgorithmLists.IsGssEllipticCurveKex(this.GroupName)) {
				byte[] secret = null;
				Exception failure = null;
				try {
					secret = CipherTransform.ComputeSharedSecret(this.ActiveKeyExchange, new EcCurveKey(this.ActiveKeyExchange.CurveId, this.EmptyKeyB));
				} catch (Exception ex) {
					failure = ex;
				}
				if (failure != null) {
					await SendLine(1038, SshException.GetMessage(failure), token).ConfigureAwait(false);
				}
				this.ExchangeHash2 = new BigNumber(1, secret);
			} else if (SshAlgorithmLists.IsMlKemKex(this.GroupName)) {
				byte[] secret = null;
				Exception failure = null;
				try {
					secret = CipherTransform.ComputeSharedSecret(this.ActiveKeyExchange, new EcCurveKey(this.ActiveKeyExchange.CurveId, this.EmptyKeyB));
				} catch (Exception ex) {
					failure = ex;
				}
				if (failure != null) {
					await SendLine(1038, SshException.GetMessage(failure), token).ConfigureAwait(false);
				}
				// Hybrid secret: SHA-256 over EmptyMacA, the second output of Encapsulate stored
				// by ProcessDhKeyExchangeAsync, followed by the X25519 secret. The digest is kept
				// in EmptySecretB.
				CipherTransform hash = new CipherTransform();
				try {
					hash.SetAlgorithm("SHA256");
					hash.Update(this.EmptyMacA, false);
					hash.Update(secret, true);
				} catch (Exception ex) {
					throw new SshException(ex);
				}
				this.EmptySecretB = hash.Finish();
			} else {
				Exception failure = null;
				try {
					this.ExchangeHash2 = CipherTransform.ComputeDhSecret(this.SendMacKey, this.PublicValue, this.Prime, this.Generator);
				} catch (Exception ex) {
					failure = ex;
				}
				if (failure != null) {
					await SendLine(1034, SshException.GetMessage(failure), token).ConfigureAwait(false);
				}
			}
		}

		public override void SetLocalVersion(string value) {
			this.LocalBanner = value;
		}

		public override void SetRemoteBanner(string value) {
			this.ExpectedBanner = value;
		}

		public override string GetServiceName() {
			return this.ExpectedBanner;
		}

		public override void SetSessionId(byte[] value) {
			ServerKexInit = value;
		}

		public override void SetExchangeHash(byte[] value) {
			ClientKexInit = value;
		}

		public string GetKeyboardInteractiveMessage() {
			return this.server.GetKeyboardInteractiveMessage();
		}

		/// <summary>
		/// Returns this session's own prompts when any were parsed, otherwise the server-wide list
		/// from GetTrustedKeys. AuthenticateAsync reads it again on each keyboard-interactive
		/// round.
		/// </summary>
		public AlgorithmList GetPrompts() {
			if (prompts != null && prompts.Count > 0) {
				return prompts;
			}
			return this.server.GetTrustedKeys();
		}

		/// <summary>
		/// Produces the text that ParsePrompts reads. Entries are separated by ';', and each is a
		/// title with '\', ',' and ';' escaped by a backslash, followed by ',echo=true' or
		/// ',echo=false'. Example: titles 'PIN' with echo and 'a;b' without give
		/// 'PIN,echo=true;a\;b,echo=false'.
		/// </summary>
		public string SerializePrompts() {
			if (prompts == null && prompts.Count == 0) {
				return "";
			}
			PlatformKeyContainer builder = new PlatformKeyContainer();
			for (int i = 0; i < prompts.Count; i++) {
				if (i > 0) {
					builder.Append(';');
				}
				Label prompt = (Label)prompts[i];
				string title = prompt.GetTitle();
				for (int j = 0; j < title.Length; j++) {
					char c = title[j];
					if (c == '\\' || c == ',' || c == ';') {
						builder.Append('\\');
					}
					builder.Append(c);
				}
				builder.AppendText(",echo=" + (prompt.GetActive() ? "true" : "false"));
			}
			return builder.GetText();
		}

		/// <summary>
		/// Parses the SerializePrompts format with a three-state scanner. State 0 collects the
		/// title, where a backslash copies the next character literally; state 1 collects the key
		/// up to '='; state 2 collects the value up to ';'. A key other than echo, or a value other
		/// than true or false, stops parsing but keeps the prompts already added. Example:
		/// 'User,echo=true;Pass,echo=false' yields two prompts, the second without echo.
		/// </summary>
		public void ParsePrompts(string text) {
			// The list is cleared first, so null, empty or whitespace-only text leaves no session
			// prompts, and GetPrompts then falls back to the server list.
			prompts.Clear();
			if (StringHelper.IsNullOrEmpty(text)) {
				return;
			}
			text = text.Trim();
			if (text.Length == 0) {
				return;
			}
			PlatformKeyContainer title = new PlatformKeyContainer();
			PlatformKeyContainer value = new PlatformKeyContainer();
			int state = 0;
			for (int i = 0; i < text.Length; i++) {
				char c = text[i];
				switch (state) {
					case 0: {
						// A backslash in the last position is not treated as an escape and is
						// added to the title as it is.
						if (c == '\\' && i < text.Length - 1) {
							i++;
							title.Append(text[i]);
							break;
						}
						if (c == ',') {
							state = 1;
							break;
						}
						title.Append(c);
						break;
					}
					case 1: {
						// Spaces around the key are trimmed before it is compared with echo.
						if (c == '=') {
							value.TrimEnd();
							value.TrimStart();
							if (!value.Matches("echo")) {
								return;
							}
							value.Clear();
							state = 2;
							break;
						}
						value.Append(c);
						break;
					}
					case 2: {
						if (c == ';') {
							value.TrimEnd();
							value.TrimStart();
							if (!value.Matches("true") && !value.Matches("false")) {
								return;
							}
							// A complete entry is stored, and both buffers are reset for the next
							// title.
							prompts.Add(new Label(title.GetText(), value.Matches("true")));
							title.Clear();
							value.Clear();
							state = 0;
							break;
						}
						value.Append(c);
						break;
					}
				}
			}
			// The last entry needs no closing ';': it is added if the scanner ended in state 2
			// with a true or false value. A title with no comma never reaches state 2 and is
			// dropped.
			if (value.Matches("true") || value.Matches("false")) {
				if (state == 2) {
					prompts.Add(new Label(title.GetText(), value.Matches("true")));
				}
			}
		}

		/// <summary>
		/// The arguments are swapped so that FindCommonAlgorithm receives the server list first.
		/// </summary>
		protected internal override string NegotiateAlgorithm(string[] clientList, string[] serverList) {
			return FindCommonAlgorithm(serverList, clientList);
		}

		protected internal override async Task ProcessKexMessageAsync(Packet packet) {
			await base.ProcessKexMessageAsync(packet).ConfigureAwait(false);
			if (SshAlgorithmLists.IsEcdhKex(this.GroupName) || SshAlgorithmLists.IsMlKemKex(this.GroupName) || SshAlgorithmLists.IsGssEllipticCurveKex(this.GroupName)) {
				Exception failure = null;
				try {
					// Each curve group pairs a CreateCurve index with its exchange hash: 0 with
					// SHA256, 1 with SHA384, 2 with SHA512 and 5 with SHA256. The ML-KEM hybrid
					// uses the same curve as curve25519.
					if (this.GroupName.Equals("ecdh-sha2-nistp256") || this.GroupName.Equals(SshAlgorithmLists.GssNistp256Sha256OidKex)) {
						this.ActiveKeyExchange = CipherTransform.CreateCurve(0);
						this.DhEngine.SetAlgorithm("SHA256");
					} else if (this.GroupName.Equals("ecdh-sha2-nistp384")) {
						this.ActiveKeyExchange = CipherTransform.CreateCurve(1);
						this.DhEngine.SetAlgorithm("SHA384");
					} else if (this.GroupName.Equals("ecdh-sha2-nistp521")) {
						this.ActiveKeyExchange = CipherTransform.CreateCurve(2);
						this.DhEngine.SetAlgorithm("SHA512");
					} else if (this.GroupName.Equals("curve25519-sha256") || this.GroupName.Equals("curve25519-sha256@libssh.org") || this.GroupName.Equals(SshAlgorithmLists.GssCurve25519Sha256OidKex) || this.GroupName.Equals("mlkem768x25519-sha256")) {
						this.ActiveKeyExchange = CipherTransform.CreateCurve(5);
						this.DhEngine.SetAlgorithm("SHA256");
					}
					byte[] publicKey = LicenseChecker.EmptyBytes;
					// Curve25519-based groups, including the hybrid, send the raw PublicKeyBytes,
					// while the NIST curves use GetPublicKey(false). Either result is stored
					// through SetSendKeys.
					if (this.GroupName.Equals("curve25519-sha256") || this.GroupName.Equals("curve25519-sha256@libssh.org") || this.GroupName.Equals(SshAlgorithmLists.GssCurve25519Sha256OidKex) || this.GroupName.Equals("mlkem768x25519-sha256")) {
						publicKey = this.ActiveKeyExchange.PublicKeyBytes;
					} else {
						publicKey = this.ActiveKeyExchange.GetPublicKey(false);
					}
					this.SetSendKeys(publicKey);
				} catch (Exception ex) {
					failure = ex;
				}
				// BeginKeyExchangeAsync(false) is awaited before error 1038 is raised with the
				// original message.
				if (failure != null) {
					await this.BeginKeyExchangeAsync(false).ConfigureAwait(false);
					throw new SshException(1038, SshException.GetMessage(failure));
				}
			} else {
				if (!SshAlgorithmLists.IsGroupExchangeKex(this.GroupName)) {
					this.InitializeGroup();
				}
			}
		}

		/// <summary>
		/// Answers a group-exchange size request. The old form carries only the preferred size, so
		/// the bounds default to 1024 and 8192; the new form carries minimum, preferred and
		/// maximum. A prime is picked from DhGroupSizes, a key pair is generated, and the prime is
		/// sent with generator 2 in packet 31.
		/// </summary>
		protected internal async Task HandleGroupRequestAsync(Packet packet, bool oldStyle) {
			// IsEncrypted records whether the old request form was used.
			this.IsEncrypted = oldStyle;
			this.MinWindow = (oldStyle ? 1024 : packet.ReadInt32());
			this.InitialWindow = packet.ReadInt32();
			this.MaxWindow = (oldStyle ? 8192 : packet.ReadInt32());
			await this.SendMessageAsync("Received Diffie-Hellman group exchange request (" + this.MinWindow.ToString() + "<" + this.InitialWindow.ToString() + "<" + this.MaxWindow.ToString() + ").").ConfigureAwait(false);
			// The first size at least as large as InitialWindow wins. If none reaches it, a value
			// under 1024 takes the first entry and any other value takes the last. Example: with
			// sizes 2048, 4096 and 8192, a request for 3000 selects 4096, and a request for 9000
			// selects 8192.
			int index = -1;
			for (int i = 0; i < SshAlgorithmLists.DhGroupSizes.Length; i++) {
				if (SshAlgorithmLists.DhGroupSizes[i] >= this.InitialWindow) {
					index = i;
					break;
				}
			}
			if (index < 0) {
				if (this.InitialWindow < 1024) {
					index = 0;
				} else {
					index = SshAlgorithmLists.DhGroupSizes.Length - 1;
				}
			}
			// When LicenseChecker.LimitDhGroupSize is set, the index steps down until the chosen
			// size is at most 4096.
			while (LicenseChecker.LimitDhGroupSize && SshAlgorithmLists.DhGroupSizes[index] > 4096) {
				index--;
			}
			this.Prime = new BigNumber(SshAlgorithmLists.DhPrimes[index], 16);
			this.Generator = new BigNumber("2", 10);
			int bits = this.Prime.BitLength();
			// The key pair is sized from the actual bit length of the prime, which is also the
			// value the log line reports.
			this.ConfigureDiffieHellmanGroup(this.Prime.BitLength());
			await this.SendMessageAsync("Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of " + bits.ToString() + " bits.").ConfigureAwait(false);
			packet = SshSessionBase.ToPacket(31);
			packet.WriteBytes(this.Prime.ToByteArray());
			packet.WriteBytes(this.Generator.ToByteArray());
			await this.ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
		}

		/// <summary>
		/// The exchange hash is SHA256 only for the SHA-256 group-exchange name and SHA1 for any
		/// other group reaching this method. GenerateKeyPair puts the public value in element 0 and
		/// the private value in element 1, and a CryptographicException becomes SshException
		/// ErrorGenerateX.
		/// </summary>
		protected internal void ConfigureDiffieHellmanGroup(int bits) {
			try {
				if (this.GroupName.Equals(SshAlgorithmLists.DhGroupExchangeSha256Kex)) {
					this.DhEngine.SetAlgorithm("SHA256");
				} else {
					this.DhEngine.SetAlgorithm("SHA1");
				}
				BigNumber[] keyPair = CipherTransform.GenerateKeyPair(this.Generator, this.Prime, bits);
				this.PublicValue = keyPair[0];
				this.SetPrivateValue(keyPair[1]);
			} catch (CryptographicException ex) {
				string message = "Cannot set diffie-hellman group: " + SshException.GetMessage(ex);
				throw new SshException(ErrorGenerateX, message);
			}
		}

		/// <summary>
		/// Handles the client's key-exchange init for plain, ECDH and ML-KEM hybrid groups and
		/// sends the signed reply. The client value is read and stored according to the group. The
		/// reply carries the host key, the server's value and a signature.
		/// </summary>
		protected internal async Task ProcessDhKeyExchangeAsync(Packet packet) {
			byte[] hostKey = this.GetHostKeyBlob(this.ClientVersion);
			byte messageType = 31;
			this.SetHostKey(hostKey);
			if (SshAlgorithmLists.IsEcdhKex(this.GroupName)) {
				this.SetReceiveKeys(packet.ReadBytes());
			} else if (SshAlgorithmLists.IsMlKemKex(this.GroupName)) {
				messageType = 31;
				this.EmptyMacB = packet.ReadBytes();
				// The hybrid client value must be exactly 1216 bytes: a 1184-byte ML-KEM
				// encapsulation key followed by a 32-byte X25519 key, copied into separate arrays.
				if (this.EmptyMacB == null || this.EmptyMacB.Length != 1184 + 32) {
					throw new SshException(1038, "Invalid ML-KEM client key exchange value length.");
				}
				byte[] encapsulationKey = new byte[1184];
				byte[] clientKey = new byte[32];
				Array.Copy(this.EmptyMacB, 0, encapsulationKey, 0, 1184);
				Array.Copy(this.EmptyMacB, 1184, clientKey, 0, 32);
				this.SetReceiveKeys(clientKey);
				Exception failure = null;
				try {
					byte[][] result = CipherTransform.Encapsulate(encapsulationKey);
					byte[] ciphertext = result[0];
					this.EmptyMacA = result[1];
					// The server's reply value is the KEM ciphertext followed by the server's
					// X25519 public key from EmptyKeyA. The KEM secret is kept in EmptyMacA, which
					// SendDisconnectAsync hashes.
					this.EmptySecretA = new byte[ciphertext.Length + this.EmptyKeyA.Length];
					Array.Copy(ciphertext, 0, this.EmptySecretA, 0, ciphertext.Length);
					Array.Copy(this.EmptyKeyA, 0, this.EmptySecretA, ciphertext.Length, this.EmptyKeyA.Length);
				} catch (Exception ex) {
					failure = ex;
				}
				if (failure != null) {
					await this.SendLine(1038, SshException.GetMessage(failure), this.GetCancellationToken()).ConfigureAwait(false);
				}
			} else {
				this.SetReceiveCipher(new BigNumber(1, packet.ReadBytes()));
			}
			await this.SendNewKeysAsync().ConfigureAwait(false);
			try {
				// The reply type stays 31 for plain, ECDH and ML-KEM groups and becomes 33 for
				// group exchange.
				if (SshAlgorithmLists.IsGroupExchangeKex(this.GroupName)) {
					messageType = 33;
				}
				Packet reply = SshSessionBase.ToPacket(messageType);
				reply.WriteBytes(hostKey);
				if (SshAlgorithmLists.IsEcdhKex(this.GroupName)) {
					reply.WriteBytes(this.EmptyKeyA);
				} else if (SshAlgorithmLists.IsMlKemKex(this.GroupName)) {
					reply.WriteBytes(this.EmptySecretA);
				} else {
					reply.WriteBytes(this.GetSessionId().ToByteArray());
				}
				byte[] signature = await this.ReadDataAsync().ConfigureAwait(false);
				this.SignData(reply, signature, this.ClientVersion);
				await this.SendMessageAsync("Sending Diffie-Hellman key exchange reply.").ConfigureAwait(false);
				await this.ReadPacketInternalAsync(reply, true).ConfigureAwait(false);
				await this.SendMessageAsync("Diffie-Hellman key exchange complete.").ConfigureAwait(false);
				await this.SendKexReplyAsync().ConfigureAwait(false);
				// Outside a re-key, ReadPacketAsync sends the new-keys packet 21 right after the
				// reply and switches the inbound settings.
				if (!this.IsRekeying) {
					await this.ReadPacketAsync().ConfigureAwait(false);
				}
			} catch (Exception ex) {
				// Every failure in the reply phase, including signing and sending, is wrapped as
				// error 1000 with the original message.
				string message = "Diffie-Hellman key exchange failed: " + SshException.GetMessage(ex);
				throw new SshException(1000, message);
			}
		}

		/// <summary>
		/// Runs when the client's new-keys packet arrives and applies the stored values, including
		/// IvClientToServer, through ConfigureOutbound.
		/// </summary>
		protected internal override async Task WritePacketAsync() {
			await this.SendMessageAsync("Received new key packet from client. Setting client keys.").ConfigureAwait(false);
			this.ConfigureOutbound(this.LocalIdentity, this.SignatureBlob, this.HostKeyBlob, this.UserName, this.IvClientToServer, this.BannerText);
		}

		/// <summary>
		/// Packet 21 is written before ConfigureInbound changes the settings, so it goes out before
		/// the switch.
		/// </summary>
		protected internal override async Task ReadPacketAsync() {
			await this.SendMessageAsync("Sending new key packet to client. Setting server keys.").ConfigureAwait(false);
			await this.ReadPacketInternalAsync(SshSessionBase.ToPacket(21), true).ConfigureAwait(false);
			this.ConfigureInbound(this.ServiceName, this.ExchangeF, this.ExchangeK, this.Password, this.PrivateKeyData, this.HostName);
			// When both flags are set, packet 7 follows with a count of 1 and a single name-value
			// pair, server-sig-algs, listing GetAlgorithmsServerKey. The log line is written only
			// for protocol minor 2 or higher.
			if (this.IsAgentForwarded && this.IsCompressionEnabled) {
				if (this.GetProtocolMinor() >= 2) {
					await this.SendLogAsync(2, "Sending enabled public key signature algorithms.").ConfigureAwait(false);
				}
				Packet packet = SshSessionBase.ToPacket(7);
				packet.WriteInt32(1);
				packet.WriteString("server-sig-algs");
				packet.WriteString(this.GetAlgorithmsServerKey());
				await this.ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Allocates a slot for a server-initiated channel. Starting at ReadTimeout, the slot
		/// number advances modulo GetChannelBufferSize until its string is not a key in Properties;
		/// coming back to the start means every slot is taken, and error 1020 is raised. Example:
		/// ReadTimeout 3, buffer size 4, with slots 3 and 0 in use, gives slot 1 and id
		/// ConnectionId.1.
		/// </summary>
		public override async Task<SshChannel2> RequestServiceAsync(string channelType) {
			int num = this.ReadTimeout;
			while (CollectionHelper.Get(this.Properties, num.ToString() ?? "") != null) {
				num = (num + 1) % this.GetChannelBufferSize();
				if (num == this.ReadTimeout) {
					throw new SshException(1020, "No channels available.");
				}
			}
			// ReadTimeout keeps the last allocated slot, so the next search starts there.
			this.ReadTimeout = num;
			string text = this.ReadTimeout.ToString();
			if (text == null) {
				text = "";
			}
			string channelKey = text;
			string channelId = this.ConnectionId + "." + channelKey;
			await this.SendMessageAsync("Attempting to open \"" + channelType + "\" channel [" + channelId + "].").ConfigureAwait(false);
			SshChannel2 channel = this.CreateChannel(this, channelType, channelId);
			// The slot number is the first argument of SetLocalWindow. OnChannelClosedAsync later
			// reads it back through GetLocalWindow to rebuild the channel id.
			channel.SetLocalWindow(this.ReadTimeout, this.GetMaxSendBuffer(), this.GetMaxReceiveBuffer());
			channel.SetReadBlocking(this.GetChannelFlag());
			CollectionHelper.Put(this.Properties, channelKey, channel);
			return channel;
		}

		/// <summary>
		/// Handles a client channel-open request. It reserves a slot the same way as
		/// RequestServiceAsync, but records exhaustion instead of throwing. It then reads the
		/// channel type, the sender's channel number, window and packet size, and asks the host
		/// through SendKeyExchangeAsync, answering with confirmation 91 or failure 92.
		/// </summary>
		protected internal override async Task SendPacketAsync(Packet packet) {
			int num = this.ReadTimeout;
			bool noChannels = false;
			while (CollectionHelper.Get(this.Properties, num.ToString() ?? "") != null) {
				num = (num + 1) % this.GetChannelBufferSize();
				if (num == this.ReadTimeout) {
					noChannels = true;
					break;
				}
			}
			this.ReadTimeout = num;
			string text = this.ReadTimeout.ToString();
			if (text == null) {
				text = "";
			}
			string channelKey = text;
			string channelId = this.ConnectionId + "." + channelKey;
			string channelType = packet.ReadString();
			int senderChannel = packet.ReadInt32();
			long windowSize = packet.ReadInt32();
			int packetSize = packet.ReadInt32();
			// Everything after the fixed fields is passed to the host unparsed as type-specific
			// data.
			byte[] data = packet.GetRange(packet.GetPosition(), packet.GetLength() - packet.GetPosition());
			bool[] accepted = new bool[1];
			if (!noChannels) {
				await this.SendKeyExchangeAsync(channelId, channelType, data, accepted, this.GetCancellationToken()).ConfigureAwait(false);
			}
			// On acceptance the channel is registered under its slot and given the client's
			// channel number and limits. The host is notified through ReceiveMessageAsync before
			// the confirmation goes out.
			if (accepted[0]) {
				SshChannel2 channel = this.CreateChannel(this, channelType, channelId);
				channel.SetLocalWindow(num, this.GetMaxSendBuffer(), this.GetMaxReceiveBuffer());
				channel.SetRemoteWindow(senderChannel, windowSize, packetSize);
				channel.SetReadBlocking(this.GetChannelFlag());
				CollectionHelper.Put(this.Properties, channelKey, channel);
				packet = SshSessionBase.ToPacket(91);
				packet.WriteInt32(channel.GetRecipientChannel());
				packet.WriteInt32(channel.GetLocalWindow());
				packet.WriteInt32(channel.GetRemoteWindow());
				packet.WriteInt32(channel.GetLocalPacketSize());
				await this.ReceiveMessageAsync(channel, this.GetCancellationToken()).ConfigureAwait(false);
			} else {
				// The failure reply carries the client's own channel number. When slots ran out it
				// uses reason 4 with 'No channels available.', in which case the host is never
				// asked; otherwise it uses reason 2. An empty language string follows.
				packet = SshSessionBase.ToPacket(92);
				packet.WriteInt32(senderChannel);
				if (noChannels) {
					packet.WriteInt32(4);
					packet.WriteString("No channels available.");
				} else {
					packet.WriteInt32(2);
					packet.WriteString("Connection denied by software.");
				}
				packet.WriteString("");
			}
			await this.SendPacketInternalAsync(packet).ConfigureAwait(false);
		}

		/// <summary>
		/// Asks the host whether the service may be used. On acceptance the name is echoed back in
		/// packet 6; on refusal error 7 is sent with the service name.
		/// </summary>
		private async Task HandleServiceRequestAsync(Packet packet) {
			string serviceName = packet.ReadString();
			bool[] accepted = new bool[1];
			await this.server.OnServiceRequestAsync(this.ConnectionId, serviceName, accepted).ConfigureAwait(false);
			if (accepted[0]) {
				Packet reply = SshSessionBase.ToPacket(6);
				reply.WriteString(serviceName);
				await this.SendPacketInternalAsync(reply).ConfigureAwait(false);
			} else {
				await this.SendErrorAsync(7, "Service \"" + serviceName + "\" is not available.").ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Runs user authentication until one request is accepted. Each round reads a request and
		/// builds the advertised method list from GetHostKeyAlgorithms, adding gssapi-keyex when
		/// ServerKexPayload is set. It then checks the method with the host and either sends
		/// success 52 and leaves, or sends failure 51 and counts the attempt. Example: with
		/// maxAuthAttempts 3, the third failure sends error 11 and throws 1300.
		/// </summary>
		private async Task AuthenticateAsync() {
			int attempts = 0;
			for (; ; ) {
				Packet packet = await this.ReadMessageAsync(50).ConfigureAwait(false);
				string user;
				// GetUtf8Auth decides whether user names and passwords are decoded as UTF-8, and
				// the same choice is repeated wherever a request is read again.
				if (this.server.GetUtf8Auth()) {
					user = packet.ReadString("UTF-8");
				} else {
					user = packet.ReadString();
				}
				string service = packet.ReadString();
				// The method is lower-cased with the invariant culture, and the comparisons below
				// also ignore case.
				string method = packet.ReadString().ToLower(CultureInfo.InvariantCulture);
				string[] methods = new string[] { this.GetHostKeyAlgorithms() };
				if (this.ServerKexPayload != null) {
					methods[0] = methods[0] + ",gssapi-keyex";
				}
				bool[] accepted = new bool[1];
				bool[] partial = new bool[1];
				// A 'none' request is offered to the host first. If it is refused, a failure reply
				// is sent and the next request is read in the same round, so this refusal does not
				// count against maxAuthAttempts.
				if (StringHelper.EqualsIgnoreCase(method, "none")) {
					await this.RequestAuthenticationAsync(user, service, method, "", accepted, partial, methods, "").ConfigureAwait(false);
					if (!accepted[0]) {
						await this.SendAuthFailureAsync(methods, false).ConfigureAwait(false);
						packet = await this.ReadMessageAsync(50).ConfigureAwait(false);
						if (this.server.GetUtf8Auth()) {
							user = packet.ReadString("UTF-8");
						} else {
							user = packet.ReadString();
						}
						service = packet.ReadString();
						method = packet.ReadString();
					}
				}
				if (!StringHelper.EqualsIgnoreCase(method, "none")) {
					string[] allowed = StringHelper.Split(methods[0], ",");
					bool hasSignature = false;
					// Methods not in the advertised list get a failure reply without asking the
					// host; that one reply is sent below, with accepted still false.
					if (!StringHelper.Contains(allowed, method)) {
					} else if (StringHelper.EqualsIgnoreCase(method, "password")) {
						hasSignature = packet.ReadBoolean();
						string password = null;
						if (this.server.GetUtf8Auth()) {
							password = packet.ReadString("UTF-8");
						} else {
							password = packet.ReadString();
						}
						await this.RequestAuthenticationAsync(user, service, method, password, accepted, partial, methods, "").ConfigureAwait(false);
					} else if (StringHelper.EqualsIgnoreCase(method, "publickey")) {
						// If GetServerKeyList is not empty and lacks the client's algorithm, the
						// mismatch is logged and the host is not asked, so accepted and partial
						// stay false.
						bool checkSignature = true;
						hasSignature = packet.ReadBoolean();
						string algorithm = packet.ReadString();
						string[] serverAlgorithms = this.GetServerKeyList();
						if (serverAlgorithms.Length != 0 && !StringHelper.Contains(serverAlgorithms, algorithm)) {
							await this.SendMessageAsync("Cannot perform public key authentication: Client used a public key signature algorithm that is not enabled (client: " + algorithm + " server: " + StringHelper.Join(",", serverAlgorithms) + ")").ConfigureAwait(false);
							checkSignature = false;
						}
						byte[] keyBlob = packet.ReadBytes();
						string keyText = null;
						// The key blob is handed to the host as PEM text, with a CERTIFICATE
						// header for X.509 algorithms and SSH2 PUBLIC KEY otherwise.
						if (SshSessionBase.IsX509HostKeyAlgorithm(algorithm)) {
							keyText = StringHelper.GetString(StringHelper.EncodePem(keyBlob, "CERTIFICATE", 4));
						} else {
							keyText = StringHelper.GetString(StringHelper.EncodePem(keyBlob, "SSH2 PUBLIC KEY", 4));
						}
						if (checkSignature) {
							await this.RequestAuthenticationAsync(user, service, method, keyText, accepted, partial, methods, algorithm).ConfigureAwait(false);
						}
						// A key the host approves without a signature gets packet 60 with the
						// algorithm and blob, and the client's next request is read. That
						// request's own key blob is skipped, and the earlier keyBlob is used for
						// verification.
						if (accepted[0] || partial[0]) {
							if (!hasSignature) {
								Packet keyOk = SshSessionBase.ToPacket(60);
								keyOk.WriteString(algorithm);
								keyOk.WriteBytes(keyBlob);
								packet = await this.ReadMessageOfTypeAsync(keyOk, 50).ConfigureAwait(false);
								if (this.server.GetUtf8Auth()) {
									user = packet.ReadString("UTF-8");
								} else {
									user = packet.ReadString();
								}
								service = packet.ReadString();
								method = packet.ReadString().ToLower(CultureInfo.InvariantCulture);
								hasSignature = packet.ReadBoolean();
								algorithm = packet.ReadString();
								packet.ReadBytes();
							}
							// The signed data is the ReadAllAsync bytes written with WriteBytes,
							// followed by the raw request from its first byte up to the signature.
							// The verification result replaces whichever flag the host set.
							if (hasSignature) {
								CertificateHandle certificate = null;
								if (SshSessionBase.IsX509HostKeyAlgorithm(algorithm)) {
									certificate = new CertificateHandle(keyBlob);
								} else {
									certificate = new CertificateHandle(10, keyBlob, "", "*");
								}
								Packet signedData = new Packet();
								byte[] sessionData = await this.ReadAllAsync().ConfigureAwait(false);
								signedData.WriteBytes(sessionData);
								signedData.WriteRaw(packet.GetRange(0, packet.GetPosition()));
								byte[] data = signedData.ToArray();
								byte[] signature = packet.ReadBytes();
								if (accepted[0]) {
									accepted[0] = this.VerifySignature(certificate, algorithm, signature, data);
								} else if (partial[0]) {
									partial[0] = this.VerifySignature(certificate, algorithm, signature, data);
								}
							} else if (accepted[0]) {
								// Without a signature the host's approval is withdrawn, so an
								// unsigned key never authenticates.
								accepted[0] = false;
							} else if (partial[0]) {
								partial[0] = false;
							}
							// When GetIsKeyboardAuth is set and the host was consulted, the host
							// is told the outcome through the pseudo-method sigstatus with value 1
							// or 0, and it may change the flags again.
							if (checkSignature && this.GetIsKeyboardAuth()) {
								method = "sigstatus";
								await this.RequestAuthenticationAsync(user, service, method, (accepted[0] || partial[0]) ? "1" : "0", accepted, partial, methods, algorithm).ConfigureAwait(false);
							}
						}
					} else if (StringHelper.EqualsIgnoreCase(method, "gssapi-keyex")) {
						// gssapi-keyex builds signed data the same way as publickey. The host sees
						// the MIC as hex, and VerifyMic then decides the flag the host set,
						// clearing it on mismatch.
						Packet signedData = new Packet();
						byte[] sessionData = await this.ReadAllAsync().ConfigureAwait(false);
						signedData.WriteBytes(sessionData);
						signedData.WriteRaw(packet.GetRange(0, packet.GetPosition()));
						byte[] data = signedData.ToArray();
						byte[] mic = packet.ReadBytes();
						string micText = StringHelper.ToHex(mic);
						await this.RequestAuthenticationAsync(user, service, method, micText, accepted, partial, methods, "").ConfigureAwait(false);
						if (accepted[0]) {
							accepted[0] = this.VerifyMic(data, mic);
						} else if (partial[0]) {
							partial[0] = this.VerifyMic(data, mic);
						}
					} else if (StringHelper.EqualsIgnoreCase(method, "keyboard-interactive")) {
						// Prompts are sent in rounds. promptIndex counts prompts already sent and
						// responseIndex counts accepted answers, so answers are reported as
						// keyboard-interactive-1, -2 and so on across rounds. Each request 60
						// carries an empty name, the server message, an empty language tag and the
						// unsent prompts with their echo flags.
						int promptIndex = 0;
						int responseIndex = 0;
						do {
							Packet request = SshSessionBase.ToPacket(60);
							request.WriteString("", "UTF-8");
							request.WriteString(this.GetKeyboardInteractiveMessage(), "UTF-8");
							request.WriteString("");
							AlgorithmList currentPrompts = this.GetPrompts();
							request.WriteInt32(currentPrompts.Count - promptIndex);
							while (promptIndex < currentPrompts.Count) {
								Label prompt = (Label)currentPrompts[promptIndex];
								request.WriteString(prompt.GetTitle(), "UTF-8");
								request.WriteBoolean(prompt.GetActive());
								promptIndex++;
							}
							packet = await this.ReadMessageOfTypeAsync(request, 61).ConfigureAwait(false);
							int responseCount = packet.ReadInt32();
							for (int i = 0; i < responseCount; i++) {
								string response = packet.ReadString("UTF-8");
								// Each answer goes to the host separately, and the first rejected
								// answer ends the exchange with accepted false.
								await this.RequestAuthenticationAsync(user, service, "keyboard-interactive-" + (responseIndex + 1).ToString(), response, accepted, partial, methods, "").ConfigureAwait(false);
								if (!accepted[0]) {
									break;
								}
								responseIndex++;
							}
							if (!accepted[0]) {
								break;
							}
							// Once every prompt has been answered, a final call with the bare
							// method name and an empty value lets the host decide. GetPrompts is
							// read again, so prompts added during the callbacks produce another
							// round.
							if (promptIndex >= this.GetPrompts().Count) {
								await this.RequestAuthenticationAsync(user, service, "keyboard-interactive", "", accepted, partial, methods, "").ConfigureAwait(false);
							}
						} while (promptIndex < this.GetPrompts().Count);
					} else if (LicenseChecker.GssapiSupported && StringHelper.EqualsIgnoreCase(method, "gssapi-with-mic") && LicenseChecker.IsGssapiAvailable()) {
						// Reached only when LicenseChecker reports GSSAPI as supported and
						// available; otherwise the request fails like an unknown method.
						await this.GssapiAuthenticateAsync(user, service, packet, accepted, partial, methods);
					}
				}
				// IsTracing follows the outcome of each attempt.
				this.IsTracing = accepted[0];
				if (accepted[0]) {
					await this.SendPacketInternalAsync(SshSessionBase.ToPacket(52)).ConfigureAwait(false);
					if (this.BannerText.Equals("zlib@openssh.com")) {
						await this.ReceiveLoopAsync2().ConfigureAwait(false);
					}
					break;
				}
				await this.SendAuthFailureAsync(methods, partial[0]).ConfigureAwait(false);
				// Only rounds that reach this failure reply are counted, and a limit of 0 or less
				// never stops the loop.
				if (this.maxAuthAttempts > 0) {
					attempts++;
					if (attempts >= this.maxAuthAttempts) {
						await this.SendErrorAsync(11, "The maximum number of authentication attempts has been reached.").ConfigureAwait(false);
						throw new SshException(1300, "Could not authenticate client.");
					}
				}
			}
		}

		/// <summary>
		/// Authenticates with GSSAPI. The mechanism's OID is sent in packet 60, and tokens are
		/// exchanged through packets 61 until Authenticate reports completion. The MIC message 66
		/// is then checked, and the host receives the resolved user name and the token handle as
		/// hex.
		/// </summary>
		private async Task GssapiAuthenticateAsync(string user, string service, Packet packet, bool[] accepted, bool[] partial, string[] methods) {
			string mechanism = SshAlgorithmLists.NegotiateGssapiMechanism(packet, this.GetSessionNumber());
			KerberosAuthenticator authenticator = new KerberosAuthenticator();
			authenticator.SetProtocol(mechanism);
			await this.SendMessageAsync(string.Concat(new string[]
			{
					"Starting GSSAPI authentication for user ",
					user,
					" using ",
					mechanism,
					"."
			}));
			Packet response = SshSessionBase.ToPacket(60);
			// The first OID is used when the authenticator reports Kerberos and the second
			// otherwise. Only Kerberos gets a service name from GetServerIdentification.
			string oid = (authenticator.IsKerberos() ? "1.2.840.113554.1.2.2" : "1.3.6.1.4.1.311.2.2.10");
			AsnWriter writer = new AsnWriter();
			writer.WriteOid(oid);
			response.WriteBytes(writer.ToArray());
			string spn = (authenticator.IsKerberos() ? this.GetServerIdentification() : "");
			bool continueNeeded = true;
			// Each pass sends the pending response and waits for the client's 61 token, and a
			// non-empty server token becomes the next response. On the last pass that token is
			// sent directly, because the loop ends before another ReadMessageOfTypeAsync would
			// send it.
			while (continueNeeded) {
				packet = await this.ReadMessageOfTypeAsync(response, 61);
				byte[] clientToken = packet.ReadBytes();
				byte[] serverToken = null;
				await this.SendMessageAsync("Calling AcceptSecurityContext. Client token has " + clientToken.Length.ToString() + " bytes.");
				continueNeeded = authenticator.Authenticate(spn, false, true, clientToken, out serverToken);
				if (serverToken != null && serverToken.Length != 0) {
					response = SshSessionBase.ToPacket(61);
					response.WriteBytes(serverToken);
					if (!continueNeeded) {
						await this.SendPacketInternalAsync(response);
					}
				}
			}

			packet = await this.ReadMessageAsync(66);
			Packet micData = new Packet();
			byte[] sessionData = await this.ReadAllAsync();
			micData.WriteBytes(sessionData);
			micData.WriteByte(50);
			micData.WriteString(user, "UTF-8");
			micData.WriteString(service, "US-ASCII");
			micData.WriteString("gssapi-with-mic");
			await this.SendMessageAsync("Processing GSSAPI MIC packet.");
			authenticator.VerifySignature(micData.ToArray(), packet.ReadBytes());
			// The user name is replaced by the one the authenticator resolved, so the host sees
			// that identity instead of the requested one.
			user = authenticator.GetUserName();
			await this.SendMessageAsync("GSSAPI authentication for user " + user + " was successful.");
			// The handle is passed to the host as a hexadecimal number and closed in finally, even
			// if the callback throws.
			IntPtr token = authenticator.GetTokenHandle();
			try {
				string tokenText = token.ToInt64().ToString("X");
				await this.SendUserAuthRequestAsync(user, service, "gssapi-with-mic", tokenText, accepted, partial, methods, "");
			} finally {
				authenticator.CloseTokenHandle(token);
			}
		}

		/// <summary>
		/// Reports completion only when the base class agrees and IsConnectedFlag is clear.
		/// </summary>
		protected internal override bool IsKeyExchangeComplete() {
			return base.IsKeyExchangeComplete() && !this.IsConnectedFlag;
		}

		/// <summary>
		/// Failure packet 51 lists the advertised methods from methods[0], followed by the
		/// partial-success flag.
		/// </summary>
		private async Task SendAuthFailureAsync(string[] methods, bool partialSuccess) {
			Packet packet = SshSessionBase.ToPacket(51);
			packet.WriteString(methods[0]);
			packet.WriteBoolean(partialSuccess);
			await this.SendPacketInternalAsync(packet).ConfigureAwait(false);
		}

		/// <summary>
		/// Clears instructionText and lets the host decide. If the host set instruction text during
		/// the callback, it is sent as banner packet 53, ending in a newline, with language us-en.
		/// Example: 'Enter PIN' is sent as 'Enter PIN' plus a newline.
		/// </summary>
		private async Task RequestAuthenticationAsync(string user, string service, string method, string value, bool[] accepted, bool[] partial, string[] methods, string algorithm) {
			this.instructionText = "";
			await this.SendUserAuthRequestAsync(user, service, method, value, accepted, partial, methods, algorithm).ConfigureAwait(false);
			if (this.instructionText.Length > 0) {
				if (!this.instructionText.EndsWith("\n", StringComparison.Ordinal)) {
					this.instructionText += "\n";
				}
				Packet banner = SshSessionBase.ToPacket(53);
				banner.WriteBytes(StringHelper.GetBytes(this.instructionText));
				banner.WriteString("us-en");
				this.instructionText = "";
				await this.SendPacketInternalAsync(banner).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// In State 4 only service requests (5) and global requests (80) are handled here, and the
		/// rest goes to the base class. In any other state packets go to the key-exchange handler.
		/// </summary>
		protected internal override async Task<bool> TryHandlePacketAsync(Packet packet) {
			if (this.State == 4) {
				switch (SshSessionBase.ReadMessageType(packet)) {
					case 5: {
						await this.HandleServiceRequestAsync(packet).ConfigureAwait(false);
						break;
					}
					case 80: {
						await this.HandleGlobalRequestAsync(packet).ConfigureAwait(false);
						break;
					}
					default: {
						return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
					}
				}
				return true;
			}
			return await this.HandleKexMessageAsync(packet).ConfigureAwait(false);
		}

		/// <summary>
		/// Enforces key-exchange message order with State. Group exchange needs a size request (30
		/// or 34) in State 1, which moves to 2, and then an init (32) in State 2, which moves to 3.
		/// Plain groups accept init 30 only in State 1 and move to 3. Out-of-order messages raise
		/// 13003.
		/// </summary>
		private async Task<bool> HandleKexMessageAsync(Packet packet) {
			// While IsClosing is set in State 1, one packet of any type other than 2 is discarded
			// and the flag is cleared, so only one such packet is dropped.
			if (this.State == 1 && this.IsClosing && SshSessionBase.ReadMessageType(packet) != 2) {
				this.IsClosing = false;
				await this.SendMessageAsync("Drop the first key exchanging packet.").ConfigureAwait(false);
				return true;
			}
			if (SshAlgorithmLists.IsGroupExchangeKex(this.GroupName)) {
				switch (SshSessionBase.ReadMessageType(packet)) {
					case 30: {
						if (this.State != 1) {
							string message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST_OLD from client.";
							throw new SshException(13003, message);
						}
						await this.HandleGroupRequestAsync(packet, true).ConfigureAwait(false);
						this.State = 2;
						break;
					}
					case 34: {
						if (this.State != 1) {
							string message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST from client.";
							throw new SshException(13003, message);
						}
						await this.HandleGroupRequestAsync(packet, false).ConfigureAwait(false);
						this.State = 2;
						break;
					}
					case 32: {
						if (this.State != 2) {
							string message = "Received unexpected message SSH_MSG_KEX_DH_GEX_INIT from client.";
							throw new SshException(13003, message);
						}
						await this.ProcessDhKeyExchangeAsync(packet).ConfigureAwait(false);
						this.State = 3;
						break;
					}
					default: {
						return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
					}
				}
			} else if (SshAlgorithmLists.IsGssKex(this.GroupName)) {
				// The GSS client init carries its token and key value. SendUserAuthAsync gets the
				// server's Kerberos user, password, realm and SPN. The ReadDataAsync bytes are
				// signed as a MIC, and packet 32 returns the server's value, the MIC, a true flag
				// and ServerKexPayload. These messages are not checked against State, and message
				// 34 carries an error text raised as 13003.
				switch (SshSessionBase.ReadMessageType(packet)) {
					case 30: {
						this.ClientKexPayload = packet.ReadBytes();
						if (SshAlgorithmLists.IsGssEllipticCurveKex(this.GroupName)) {
							this.SetReceiveKeys(packet.ReadBytes());
						} else {
							this.SetReceiveCipher(new BigNumber(1, packet.ReadBytes()));
						}
						await this.SendUserAuthAsync(true, true, this.server.GetKerberosUser(), this.server.GetKerberosPassword(), this.server.GetKerberosRealm(), this.server.GetKerberosSpn()).ConfigureAwait(false);
						byte[] mic = this.SignMic(await this.ReadDataAsync().ConfigureAwait(false));
						packet = SshSessionBase.ToPacket(32);
						if (SshAlgorithmLists.IsGssEllipticCurveKex(this.GroupName)) {
							packet.WriteBytes(this.EmptyKeyA);
						} else {
							packet.WriteBytes(this.GetSessionId().ToByteArray());
						}
						packet.WriteBytes(mic);
						packet.WriteBoolean(true);
						packet.WriteBytes(this.ServerKexPayload);
						await this.ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
						this.State = 3;
						await this.SendKexReplyAsync().ConfigureAwait(false);
						if (!this.IsRekeying) {
							await this.ReadPacketAsync().ConfigureAwait(false);
						}
						break;
					}
					case 34: {
						packet.ReadInt32();
						packet.ReadInt32();
						string text = packet.ReadString();
						packet.ReadString();
						throw new SshException(13003, "GSS Key exchange error: " + text);
					}
					default: {
						return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
					}
				}
			} else if (SshSessionBase.ReadMessageType(packet) == 30) {
				if (this.State != 1) {
					string message = "Received unexpected message SSH_MSG_KEXDH_INIT from client.";
					throw new SshException(13003, message);
				}
				await this.SendMessageAsync("Received Diffie-Hellman key exchange initialization request from client.").ConfigureAwait(false);
				await this.ProcessDhKeyExchangeAsync(packet).ConfigureAwait(false);
				this.State = 3;
			} else {
				return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
			}
			return true;
		}

		private byte[] SignMic(byte[] data) {
			return ExchangeState.SignData(data);
		}

		/// <summary>
		/// Any exception from VerifySignature counts as a mismatch and yields false.
		/// </summary>
		private bool VerifyMic(byte[] data, byte[] mic) {
			bool verified = false;
			try {
				ExchangeState.VerifySignature(data, mic);
				verified = true;
			} catch (Exception) {
			}
			return verified;
		}

		/// <summary>
		/// For tcpip-forward the host may change the port in the shared array, and with wantReply a
		/// successful bind returns that port in packet 81. cancel-tcpip-forward always reports
		/// success. A refused bind or an unknown request name gets failure 82 when a reply is
		/// wanted.
		/// </summary>
		protected internal async Task HandleGlobalRequestAsync(Packet packet) {
			string requestName = packet.ReadString();
			bool wantReply = packet.ReadBoolean();
			if (requestName.Equals("tcpip-forward")) {
				string address = packet.ReadString();
				int[] port = new int[] { packet.ReadInt32() };
				bool[] accepted = new bool[1];
				await this.BindPortForwardAsync(address, 1, port, accepted).ConfigureAwait(false);
				if (accepted[0]) {
					if (wantReply) {
						Packet reply = SshSessionBase.ToPacket(81);
						reply.WriteInt32(port[0]);
						await this.SendPacketInternalAsync(reply).ConfigureAwait(false);
					}
					return;
				}
			} else if (requestName.Equals("cancel-tcpip-forward")) {
				string address = packet.ReadString();
				int port = packet.ReadInt32();
				await this.UnbindPortForwardAsync(address, port).ConfigureAwait(false);
				if (wantReply) {
					await this.SendPacketInternalAsync(SshSessionBase.ToPacket(81)).ConfigureAwait(false);
				}
				return;
			}
			if (wantReply) {
				await this.SendPacketInternalAsync(SshSessionBase.ToPacket(82)).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Sends channel data in order. If the remote window is empty or earlier data is still
		/// queued, the rest is appended to the pending queue under stateLock and the method
		/// returns. Otherwise data goes out in chunks sized by CalculateSendSize. Example: 100000
		/// bytes with 32768-byte chunks go out as three full chunks and one of 1696 bytes.
		/// </summary>
		protected internal override async Task ReadBufferAsync(SshChannel2 channel, byte[] buffer, int offset, int count) {
			int written = 0;
			int chunk = 0;
			while (written < count) {
				bool queued = false;
				await channel.stateLock.WaitAsync().ConfigureAwait(false);
				try {
					if (channel.GetRemoteWindowBytes() == 0L || channel.HasPendingData()) {
						channel.AppendData(buffer, offset + written, count - written);
						queued = true;
					}
				} finally {
					channel.stateLock.Release();
				}
				if (queued) {
					// Once queued data reaches MaxWindowSize, the peer gets error 11, the event is
					// logged and the connection is closed.
					if (channel.GetPendingCount() >= MaxWindowSize) {
						string message = "Pending data has been reached the maximum window, disconnect the connection.";
						await this.server.SendLineAsync(this.ConnectionId, 11, message).ConfigureAwait(false);
						await this.SendLogMessageAsync(1, message, "Info", this.GetCancellationToken()).ConfigureAwait(false);
						await this.CloseConnectionAsync(false, false).ConfigureAwait(false);
					}
					return;
				}
				chunk = channel.CalculateSendSize(count - written, this.GetMaxReceiveBuffer());
				await this.WriteBufferAsync(channel, buffer, offset + written, chunk).ConfigureAwait(false);
				written += chunk;
			}
		}

		public override async Task ReportWarningAsync(int code, string message) {
			await this.server.OnWarningAsync(this.ConnectionId, code, message).ConfigureAwait(false);
		}

		/// <summary>
		/// Tracing is turned off on any error, and the host is notified only when the session has a
		/// server.
		/// </summary>
		public override async Task ReportErrorAsync(int code, string message) {
			IsTracing = false;
			if (this.server != null) {
				await this.server.OnErrorAsync(this.ConnectionId, code, message).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// All authentication decisions in this class reach the host through this hook, which fills
		/// accepted and partial for the caller to read after the await.
		/// </summary>
		protected internal virtual async Task SendUserAuthRequestAsync(string user, string service, string method, string value, bool[] accepted, bool[] partial, string[] methods, string algorithm) {
			await this.server.OnUserAuthRequestAsync(this.ConnectionId, user, service, method, value, accepted, partial, methods, algorithm).ConfigureAwait(false);
		}

		/// <summary>
		/// The overrides below pass channel and logging events to SshServer callbacks, tagging each
		/// with ConnectionId and, for channel events, the channel or its label.
		/// </summary>
		protected internal override async Task ReceiveMessageAsync(SshChannel2 channel, CancellationToken token) {
			await this.server.OnChannelOpenedAsync(this.ConnectionId, channel).ConfigureAwait(false);
		}

		protected internal override async Task SendMessageAsync(SshChannel2 channel, CancellationToken token) {
			await this.server.OnChannelClosedAsync(this.ConnectionId, channel).ConfigureAwait(false);
		}

		protected internal override async Task SendPacketAsync(SshChannel2 channel, Packet packet, CancellationToken token) {
			await this.server.OnChannelDataInAsync(this.ConnectionId, channel.GetLabel(), packet.ReadBytes()).ConfigureAwait(false);
		}

		protected internal override async Task ProcessMessageAsync(SshChannel2 channel, string requestType, Packet packet, bool[] accepted, CancellationToken token) {
			await this.server.OnChannelRequestAsync(this.ConnectionId, channel.GetLabel(), requestType, packet.ToArray(), accepted).ConfigureAwait(false);
		}

		protected internal override async Task DispatchMessageAsync(SshChannel2 channel, string requestType, Packet packet, CancellationToken token) {
			await this.server.OnChannelRequestedAsync(this.ConnectionId, channel.GetLabel(), requestType, packet.ToArray()).ConfigureAwait(false);
		}

		protected internal override async Task SendBannerAsync(string status, CancellationToken token) {
			await this.server.OnStatusAsync(this.ConnectionId, status).ConfigureAwait(false);
		}

		public override async Task SendLogMessageAsync(int level, string message, string logType, CancellationToken token) {
			await this.server.OnLogAsync(this.ConnectionId, level, message, logType).ConfigureAwait(false);
		}

		public override void LogSessionEvent(int level, string message, string logType) {
			TaskHelper.RunSynchronously(this.server.OnLogAsync(this.ConnectionId, level, message, logType));
		}

		protected internal override async Task OnChannelOpenedAsync(SshChannel2 channel, CancellationToken token) {
			await this.server.OnChannelEofAsync(this.ConnectionId, channel.GetLabel()).ConfigureAwait(false);
		}

		protected internal override async Task SendKeyExchangeAsync(string channelId, string channelType, byte[] data, bool[] accepted, CancellationToken token) {
			await this.server.OnChannelOpenRequestAsync(this.ConnectionId, channelId, channelType, data, accepted).ConfigureAwait(false);
		}

		/// <summary>
		/// The id is rebuilt as ConnectionId.N, with N read from GetLocalWindow, which holds the
		/// slot number given to SetLocalWindow when the channel was created.
		/// </summary>
		protected internal override async Task OnChannelClosedAsync(SshChannel2 channel, CancellationToken token) {
			await this.server.OnChannelReadyToSendAsync(this.ConnectionId, this.ConnectionId + "." + channel.GetLocalWindow().ToString()).ConfigureAwait(false);
		}

		/// <summary>
		/// port is an array so the host can write back the port it bound; count is passed through
		/// unchanged.
		/// </summary>
		public virtual async Task BindPortForwardAsync(string address, int count, int[] port, bool[] accepted) {
			await this.server.OnTunnelRequestedAsync(this.ConnectionId, count, address, port, accepted).ConfigureAwait(false);
		}

		public virtual async Task UnbindPortForwardAsync(string address, int port) {
			await this.server.OnTunnelClosedAsync(this.ConnectionId, address, port).ConfigureAwait(false);
		}

		/// <summary>
		/// Cloning a live connection is refused: ErrorUnsupported is always thrown.
		/// </summary>
		public object Clone() {
			throw new SshException(ErrorUnsupported, "Clone is not supported by SSHConnection.");
		}
	}
}
