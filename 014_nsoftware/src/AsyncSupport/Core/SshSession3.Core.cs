using System;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The part of the client session (the sync half's SshClientSession) that is not in the tree:
	/// its construction, the event sinks, and the twenty members SshSessionBase leaves abstract.
	/// The abstract members come in the same order as the sync session's and each does what its
	/// sync twin does; where SshSession3 already holds the body under another name (the event
	/// helpers of SshSession3.Events, the new-keys steps of SshSession3.KeyExchange), the override runs it.
	/// </summary>
	internal partial class SshSession3
	{
		/// <summary>The component's channel and connection events (FireSSHChannel*, FireError).</summary>
		private ISshChannelEvents errorSink;
		/// <summary>The component's SSH events (FireLog, FireSSHStatus, FireSSHServerAuthentication, ...).</summary>
		private IAsyncComponent logSink;

		#region constants of the client session
		public new const int ErrorNotConnected = 1030;
		public new const int ErrorAlreadyConnected = 1031;
		public const int ErrorAuthentication = 1032;
		public const int ErrorTimeout = 1033;
		public const int ErrorChannelClosed = 1037;
		/// <summary>SSH_MSG_CHANNEL_SUCCESS.</summary>
		private const byte StateUnknown = 99;
		private const byte MsgUserAuthRequest = 50;
		private const byte MsgUserAuthFailure = 51;
		private const byte MsgUserAuthSuccess = 52;
		private const byte MsgUserAuthInfoRequest = 60;
		private const byte MsgUserAuthInfoResponse = 61;
		private const int AuthModeNone = 0;
		private const int AuthModeMultiFactor = 1;
		private const int AuthModePassword = 2;
		private const int AuthModePublicKey = 3;
		private const int AuthModeKeyboard = 4;
		#endregion

		#region state (the sync SshClientSession's, under the names the bodies use)
		private string clientVersion = "";           // acceptedFingerprints
		private string signatureAlgorithm = "";      // caServerKey
		private string kexAlgorithm = "";            // signedCert
		private string username = "";
		private string password = "";
		private string encryptionAlgorithm = "";     // passwordPrompt
		private int authMode = AuthModePublicKey;
		private bool useCompression = true;          // useNone
		private bool allowRekey = true;              // doNotRepeatAuthMethods
		private bool verifyHostKey = true;           // kerberosDelegation
		private int retryLimit = 5;                  // retryInterval
		private bool enableFallback = true;          // connectAndLogin
		private int minLogLevel = 1;                 // fingerprintEncoding
		private string fingerprintHashAlgorithm = "SHA256";
		private bool useAgentAuth = true;            // waitForChannelClose
		private CertificateHandle certificate;       // trustedHostKey
		private bool certificateEnabled;             // acceptAnyHostKey
		private CertificateHandle hostCertificate;   // serverHostKey
		private bool useAgent;                       // disableKeyboardInteractive
		private string pendingPassword;              // kerberosRealm
		private bool compressionEnabled;             // allowRejectedSignature
		private int gssapiMechanisms;
		private int authState;                       // autoReconnect
		private int windowLimit;                     // maxRetryCount
		private CertificateHandle serverHostKey;     // currentHostKey
		private long totalBytes;                     // nextRetryTime
		private int bytesReceived;                   // retryAttempt
		private bool disconnecting;                  // reconnectEnabled
		private bool closing;                        // reconnecting
		private int retryCount;                      // pageantAuth
		private bool rekeyPending;                   // fallbackKeyboardAuth
		private bool paused;                         // forceDisconnect
		private bool sessionActive;                  // waitForServerDisconnect
		protected internal bool loggingOff;
		private bool isServer;                       // tryAllAuthMethods
		private bool keepAlive;                      // fallbackPasswordAuth
		private string servicePrincipal = "";
		#endregion

		public SshSession3(object component, object owner) : base(component, owner)
		{
			AttachSinks(component);
			ResetState();
		}

		/// <summary>ResetDefaults: the client's settings back to their defaults.</summary>
		private void ResetState()
		{
			certificate = null;
			certificateEnabled = false;
			clientVersion = "";
			signatureAlgorithm = "";
			kexAlgorithm = "";
			username = "";
			password = "";
			hostCertificate = null;
			encryptionAlgorithm = "";
			authMode = AuthModePublicKey;
			useCompression = true;
			allowRekey = true;
			useAgent = false;
			pendingPassword = null;
			verifyHostKey = true;
			compressionEnabled = false;
			gssapiMechanisms = 0;
			authState = 0;
			windowLimit = 0;
			retryLimit = 5;
			totalBytes = 0;
			bytesReceived = 0;
			disconnecting = false;
			closing = false;
			SetRemoteVersion("SSH-2.0-RaldaRix Client 2026");
			InitialWindow = 2048;
		}

		#region settings of the client
		public string GetUsername() { return username; }
		public void SetUsername(string value) { username = value ?? ""; }
		public string GetPassword() { return password; }
		public void SetPassword(string value) { password = value ?? ""; }
		public int GetAuthMode() { return authMode; }
		public void SetAuthMode(int value) { authMode = value; }
		public int GetWindowLimit() { return windowLimit; }
		public void SetWindowLimit(int value) { windowLimit = value; }
		public int GetRetryLimit() { return retryLimit; }
		public void SetRetryLimit(int value) { retryLimit = value; }
		public int GetAuthState() { return authState; }
		public void SetAuthState(int value) { authState = value; }
		public CertificateHandle GetTrustedHostKey() { return certificate; }
		public void SetTrustedHostKey(CertificateHandle value) { certificate = value; }
		public bool IsCertificateEnabled() { return certificateEnabled; }
		public void SetCertificateEnabled(bool value) { certificateEnabled = value; }
		public string GetSignatureAlgorithm() { return signatureAlgorithm; }
		public void SetSignatureAlgorithm(string value) { signatureAlgorithm = value ?? ""; }
		public string GetSignatureHashAlgorithm() { return fingerprintHashAlgorithm; }
		public void SetSignatureHashAlgorithm(string value) { fingerprintHashAlgorithm = value ?? "SHA256"; }
		public int GetMaxChannels() { return gssapiMechanisms; }
		public void SetMaxChannels(int value) { gssapiMechanisms = value; }
		/// <summary>The server's version string (ServerSSHVersion).</summary>
		public string GetServerIdentity() { return GetServiceName(); }
		/// <summary>The Kerberos service principal; empty means "host/&lt;remote host&gt;@realm".</summary>
		public string GetServicePrincipal() { return servicePrincipal; }
		public void SetServicePrincipal(string value) { servicePrincipal = value ?? ""; }
		protected internal override string GetConfiguredPrincipal() { return GetServicePrincipal(); }
		private static int CompareNoCase(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
		#endregion

		#region connection, reconnection and log-off (StartSession, SetConnected, ResetKeyState)
		/// <summary>StartSession: connects (and logs in, unless ConnectAndLogin is off).</summary>
		internal new Task ReceiveLoopAsync() { return ConnectSequenceAsync(); }

		/// <summary>SetLoginOnConnect.</summary>
		private Task ConnectBaseAsync(bool loginOnConnect) { enableFallback = loginOnConnect; return Task.CompletedTask; }

		/// <summary>
		/// SetConnected: connecting fails when already connected and authenticated, and runs
		/// ResetKeyState; disconnecting closes every channel, sends a log-off disconnect and,
		/// when asked to, waits for the channels and for the server to close.
		/// </summary>
		public override async Task SetBlockingAsync(bool connect)
		{
			if (connect)
			{
				if (IsConnected() && IsTracing)
				{
					throw new SshException(104, "Already connected. If you want to reconnect, close the current connection first.");
				}
				try
				{
					await NegotiateAsync().ConfigureAwait(false);
					disconnecting = true;
					return;
				}
				catch (Exception exception)
				{
					await SetBaseFlagAsync(false).ConfigureAwait(false);
					if (exception is SshException)
					{
						// The key-length error is retried with a new connect.
						if (((SshException)exception).GetCode() == 1200)
						{
							await SetBlockingAsync(true).ConfigureAwait(false);
							return;
						}
						throw new SshException(exception);
					}
					throw new SshException(exception, 1036, "SSH connection failed: " + SshException.GetMessage(exception));
				}
			}
			if (!IsConnected())
			{
				return;
			}
			if (!IsTracing)
			{
				await SetBaseFlagAsync(false).ConfigureAwait(false);
				return;
			}
			disconnecting = false;
			loggingOff = true;
			try
			{
				if (paused)
				{
					await SetBaseFlagAsync(false).ConfigureAwait(false);
					return;
				}
				foreach (object key in new ArrayList(Properties.Keys))
				{
					// A failure on one channel is ignored so the rest still close.
					try
					{
						await SendCommandAsync((string)key).ConfigureAwait(false);
					}
					catch (Exception) { }
				}
				await DisconnectWithReasonAsync(11, "logoff").ConfigureAwait(false);
				try
				{
					if (useAgentAuth)
					{
						while (IsConnected() && Properties.Count > 0)
						{
							await WaitForDataAsync().ConfigureAwait(false);
						}
					}
				}
				finally
				{
					Properties.Clear();
					if (sessionActive)
					{
						while (IsConnected())
						{
							await WaitForDataAsync().ConfigureAwait(false);
						}
					}
					else
					{
						await SetBaseFlagAsync(false).ConfigureAwait(false);
					}
				}
			}
			finally
			{
				loggingOff = false;
			}
		}

		/// <summary>The connection's own SetConnected.</summary>
		private Task SetBaseFlagAsync(bool connect) { return base.SetBlockingAsync(connect); }

		/// <summary>ResetKeyState: a fresh connection, key exchange and user authentication.</summary>
		protected internal override Task NegotiateAsync() { return ReconnectAsync(); }

		/// <summary>The client engines' ResetKeyState; the default is the client's.</summary>
		protected internal new virtual Task CloseAsync() { return NegotiateAsync(); }

		private void ClearSession() { ResetConnection(); }
		private void SetState(byte[] template) { SetReceiveBuffer(template); }
		private Task StartTransportAsync(bool blocking) { SetBlockingMode(blocking); return Task.CompletedTask; }
		private bool HasBaseFlags() { return IsConnected(); }
		private Task SetBaseFlagsAsync(bool resolve, bool wait) { return OpenConnectionAsync(); }
		private Task ResetBaseAsync() { return base.NegotiateAsync(); }
		private void MarkReady() { AeadCiphers.ThreadWaiter.NotifyAll(stateLock); }

		/// <summary>Logoff (the components' SSHLogoff).</summary>
		public override async Task ResetAsync()
		{
			OnLog(1, "Starting SSH client logoff", InfoCategory);
			await SetBlockingAsync(false).ConfigureAwait(false);
		}

		/// <summary>ResetSessionState.</summary>
		public override Task ConnectAsync() { return InitializeAsync(); }
		private Task StopBaseAsync() { return base.ConnectAsync(); }

		/// <summary>OnKeepAliveTick: with automatic reconnect, a failed tick resets the connection and reconnects.</summary>
		internal override async Task ReadAsync(int ticks)
		{
			await ProcessPacketAsync(ticks).ConfigureAwait(false);
			if (!closing && disconnecting && GetAuthState() > 0)
			{
				await ReadLoopAsync().ConfigureAwait(false);
			}
		}

		private Task DelayBaseAsync(int ticks) { return base.ReadAsync(ticks); }

		private void CompleteDisconnect()
		{
			ResetConnection();
		}

		/// <summary>ConnectToHost: the ReconnectAttempt notification; a handler may cancel the attempt.</summary>
		protected internal virtual Task SendKexInitAsync(string host, int port, int attempt, int remaining, int maxRetries, int interval, int reconnectType, int remotePort, bool[] cancel)
		{
			return Task.CompletedTask;
		}

		protected internal virtual void OnDebugMessage() { }
		protected internal virtual void OnChannelEvent(int code, string message, int attempt, int remaining) { }
		#endregion

		#region configuration
		/// <summary>GetOrSetConfig of the client.</summary>
		protected internal override Task<string> RequestPromptAsync(OptionReader reader) { return ApplyOptionAsync(reader); }
		private Task<string> GetBaseStatusAsync(OptionReader reader) { return base.RequestPromptAsync(reader); }

		/// <summary>ResizeTerminal: "UpdateTerminalSize".</summary>
		internal Task ResizeTerminalAsync(SshChannel2 channel, int width, int height, bool inPixels)
		{
			return UpdateTerminalSizeAsync(channel, inPixels, width, height);
		}

		/// <summary>OpenTerminalChannel: a pseudo-terminal ("pty-req") on the channel.</summary>
		internal async Task OpenTerminalChannelAsync(SshChannel2 channel, string terminal, int width, int height, bool inPixels, string modes)
		{
			int channelId = channel.GetLocalWindow();
			await SendMessageAsync("Attempting to open " + terminal + " terminal for channel [" + channelId.ToString() + "].").ConfigureAwait(false);
			Packet request = ToPacket(98);
			request.WriteUInt32(channel.GetRecipientChannel());
			request.WriteString("pty-req");
			request.WriteBoolean(true);
			request.WriteString(terminal);
			request.WriteUInt32(inPixels ? 0 : width);
			request.WriteUInt32(inPixels ? 0 : height);
			request.WriteUInt32(inPixels ? width : 0);
			request.WriteUInt32(inPixels ? height : 0);
			request.WriteBlob(StringHelper.ToBytes(modes));
			Packet reply = await ReadPayloadAsync(request, new byte[] { StateUnknown, 100 }).ConfigureAwait(false);
			if (ReadMessageType(reply) == 100)
			{
				throw new SshException(ErrorTimeout, "Could not open " + terminal + " terminal for channel [" + channelId.ToString() + "].");
			}
			await SendMessageAsync("Successfully opened " + terminal + " terminal for channel [" + channelId.ToString() + "].").ConfigureAwait(false);
		}
		#endregion

		#region key exchange of the client (ReadKexInit, HandleMessage, HandleKexMessage)
		private void SetInboundHandler(BigNumber value) { SetPrivateValue(value); }
		private void SetSessionIdentifier(byte[] value) { SetSendKeys(value); }
		private void SetHostKeyBytes(byte[] value) { SetReceiveKeys(value); }
		private void SetOutboundHandler(BigNumber value) { SetReceiveCipher(value); }
		private Task HandleServiceAsync() { return ReadPacketAsync(); }
		/// <summary>OnServerAuthentication: the SSHServerAuthentication event (a session of a server forwards it).</summary>
		protected internal virtual Task UploadChunkAsync(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept)
		{
			return OnServerAuthenticationAsync(hostKey, fingerprint, keyAlgorithm, certSubject, certIssuer, status, accept);
		}

		/// <summary>After the algorithm lists are exchanged, the first client message of the chosen method.</summary>
		protected internal override async Task ProcessKexMessageAsync(Packet packet)
		{
			await base.ProcessKexMessageAsync(packet).ConfigureAwait(false);
			if (SshAlgorithmLists.IsGroupExchangeKex(GroupName))
			{
				await DhGroupKeyExchangeAsync().ConfigureAwait(false);
			}
			else if (SshAlgorithmLists.IsEcdhKex(GroupName))
			{
				await EcdhKeyExchangeAsync().ConfigureAwait(false);
			}
			else if (SshAlgorithmLists.IsGssKex(GroupName))
			{
				byte[] publicValue = LicenseChecker.EmptyBytes;
				if (SshAlgorithmLists.IsGssEllipticCurveKex(GroupName))
				{
					await EcdhKeyExchangeAsync().ConfigureAwait(false);
					publicValue = EmptyKeyB;
				}
				else
				{
					InitializeGroup();
					publicValue = SendMacKey.ToByteArray();
				}
				await AuthenticateAsync(pendingPassword, GetUsername(), GetPassword(), GetServicePrincipal(), false, verifyHostKey).ConfigureAwait(false);
				packet = ToPacket(30);
				packet.WriteBlob(ClientKexPayload);
				packet.WriteBlob(publicValue);
				await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
			}
			else if (SshAlgorithmLists.IsMlKemKex(GroupName))
			{
				await PostQuantumKeyExchangeAsync().ConfigureAwait(false);
			}
			else
			{
				InitializeGroup();
				await SendMessageAsync("Sending Diffie-Hellman key exchange initialization request.").ConfigureAwait(false);
				packet = ToPacket(30);
				packet.WriteBlob(SendMacKey.ToByteArray());
				await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
			}
		}

		/// <summary>HandleMessage: key-exchange messages until keys are in place, then the user-auth banner and debug lines.</summary>
		protected internal override async Task<bool> TryHandlePacketAsync(Packet packet)
		{
			if (State != 4)
			{
				return await HandleKexMessageAsync(packet).ConfigureAwait(false);
			}
			switch (ReadMessageType(packet))
			{
				case 53:
					await SendMessageAsync("Userauth banner: " + packet.ReadString("UTF-8")).ConfigureAwait(false);
					break;
				case 64:
					string message = "(" + packet.ReadInt() + "." + packet.ReadInt() + ") " + packet.ReadString("UTF-8");
					OnError(ErrorAuthentication, message);
					break;
				default:
					return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
			}
			return true;
		}

		/// <summary>The key-exchange messages by method, in the order State allows them.</summary>
		private async Task<bool> HandleKexMessageAsync(Packet packet)
		{
			if (SshAlgorithmLists.IsGroupExchangeKex(GroupName))
			{
				switch (ReadMessageType(packet))
				{
					case 31:
						if (State != 1)
						{
							throw new SshException(1038, "Received unexpected message SSH_MSG_KEX_DH_GEX_GROUP from server.");
						}
						await DhGroupExchangeRequestAsync(packet).ConfigureAwait(false);
						State = 2;
						break;
					case 33:
						if (State != 2)
						{
							throw new SshException(1038, "Received unexpected message SSH_MSG_KEX_DH_GEX_REPLY from server.");
						}
						await VerifyKexReplyAsync(packet).ConfigureAwait(false);
						State = 3;
						break;
					default:
						return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
				}
			}
			else if (SshAlgorithmLists.IsGssKex(GroupName))
			{
				switch (ReadMessageType(packet))
				{
					case 31:
						ServerKexPayload = packet.ReadBytes();
						await AuthenticateAsync(pendingPassword, GetUsername(), GetPassword(), GetServicePrincipal(), false, verifyHostKey).ConfigureAwait(false);
						packet = ToPacket(31);
						packet.WriteBlob(ClientKexPayload);
						await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
						break;
					case 33:
						HostKeyBlob = packet.ReadBytes();
						break;
					case 32:
						if (SshAlgorithmLists.IsGssEllipticCurveKex(GroupName))
						{
							SetReceiveKeys(packet.ReadBytes());
						}
						else
						{
							SetReceiveCipher(new BigNumber(1, packet.ReadBytes()));
						}
						byte[] mic = packet.ReadBytes();
						if (packet.ReadBoolean())
							ServerKexPayload = packet.ReadBytes();
						// The server's MIC over the exchange hash is what authenticates it in GSS
						// exchange; keys are derived only once it verifies.
						byte[] exchangeHash = await ReadDataAsync().ConfigureAwait(false);
						try
						{
							ExchangeState.VerifySignature(exchangeHash, mic);
						}
						catch (Exception)
						{
							throw new SshException(ErrorAlreadyConnected, "Cannot verify the server's GSSAPI MIC.");
						}
						State = 3;
						await DeriveKeysAsync().ConfigureAwait(false);
						if (IsRekeying)
							break;
						await ReadPacketAsync().ConfigureAwait(false);
						break;
					case 34:
						packet.ReadInt();
						packet.ReadInt();
						string message = packet.ReadString();
						packet.ReadString();
						throw new SshException(1038, "GSS Key exchange error: " + message);
					default:
						return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
				}
			}
			else
			{
				if (ReadMessageType(packet) == 31)
				{
					if (State != 1)
					{
						throw new SshException(1038, "Received unexpected message SSH_MSG_KEXDH_REPLY from server.");
					}
					await VerifyKexReplyAsync(packet).ConfigureAwait(false);
					State = 3;
				}
				else
				{
					return await base.TryHandlePacketAsync(packet).ConfigureAwait(false);
				}
			}
			return true;
		}

		/// <summary>ParseCaServerKey: the key of an authorized_keys-style line ("type base64 comment").</summary>
		private byte[] DecodeKeyLine(string key, string[] keyType)
		{
			try
			{
				if (StringHelper.IsNullOrEmpty(key))
				{
					return LicenseChecker.EmptyBytes;
				}
				string[] parts = StringHelper.SplitList(key, " ", true, false);
				if (parts.Length != 3)
				{
					return LicenseChecker.EmptyBytes;
				}
				if (keyType != null && keyType.Length != 0)
				{
					keyType[0] = parts[0];
				}
				return StringHelper.FromBase64(parts[1]);
			}
			catch (Exception)
			{
				return LicenseChecker.EmptyBytes;
			}
		}

		/// <summary>
		/// ParseSignedHostKey: an ssh-rsa-cert-v01 host key, its validity and its CA signature;
		/// the result holds the inner key ("HostKey"), the CA key ("CAKey") and "Result".
		/// </summary>
		private async Task<Hashtable> ParseExtensionsAsync(byte[] blob)
		{
			Hashtable result = new Hashtable();
			result["HostKey"] = blob;
			result["CAKey"] = LicenseChecker.EmptyBytes;
			result["Result"] = "True";
			try
			{
				Packet reader = new Packet(blob);
				reader.ReadString();
				reader.ReadBytes();
				byte[] exponent = reader.ReadBytes();
				byte[] modulus = reader.ReadBytes();
				reader.ReadRaw(8);
				reader.ReadInt();
				reader.ReadString();
				reader.ReadBytes();
				long validAfter = reader.ReadUInt64();
				long validBefore = reader.ReadUInt64();
				reader.ReadBytes();
				reader.ReadBytes();
				reader.ReadBytes();
				byte[] signatureKey = reader.ReadBytes();
				Packet keyReader = new Packet(signatureKey);
				keyReader.ReadString();
				byte[] caExponent = keyReader.ReadBytes();
				byte[] caModulus = keyReader.ReadBytes();
				long now = StringHelper.UnixTimeNow();
				if (now < validAfter || now > validBefore)
				{
					await SendMessageAsync("The server host key is expired.(valid after: " + FormatUnixTime(validAfter) + "  valid before: " + FormatUnixTime(validBefore) + ").").ConfigureAwait(false);
					result["Result"] = "False";
				}
				else
				{
					// Everything up to the signature key is the signed part; the next blob is the signature.
					int signedLength = reader.GetPosition();
					reader.Rewind();
					byte[] signedData = reader.ReadRaw(signedLength);
					Packet signatureReader = new Packet(reader.ReadBytes());
					string signatureType = signatureReader.ReadString();
					byte[] signature = signatureReader.ReadBytes();
					HashAlgorithmName hashName = StringHelper.EqualsIgnoreCase(signatureType, "rsa-sha2-512") ? HashAlgorithmName.SHA512 : (StringHelper.EqualsIgnoreCase(signatureType, "rsa-sha2-256") ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
					using (RSA rsa = RSA.Create())
					{
						RSAParameters parameters = new RSAParameters();
						parameters.Exponent = caExponent;
						parameters.Modulus = caModulus;
						rsa.ImportParameters(parameters);
						if (!rsa.VerifyData(signedData, signature, hashName, RSASignaturePadding.Pkcs1))
						{
							await SendMessageAsync("Failed to verify signed host key.").ConfigureAwait(false);
							result["Result"] = "False";
						}
					}
				}
				// The inner key is rebuilt as a plain ssh-rsa blob, to be compared and used like a host key.
				Packet hostKey = new Packet();
				hostKey.WriteString("ssh-rsa");
				hostKey.WriteBlob(exponent);
				hostKey.WriteBlob(modulus);
				result["HostKey"] = hostKey.ToArray();
				result["CAKey"] = signatureKey;
			}
			catch (Exception ex)
			{
				await SendMessageAsync("Failed to parse signed host key: " + SshException.GetMessage(ex)).ConfigureAwait(false);
				result["Result"] = "False";
			}
			return result;
		}

		private static string FormatUnixTime(long seconds)
		{
			return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
		}
		#endregion

		#region user authentication (AuthenticateUser)
		/// <summary>
		/// User authentication (RFC 4252) for the service, after the key exchange: "ssh-userauth"
		/// is requested, an optional "none" request learns the server's methods, then the method
		/// of the auth mode is tried (2 password, 3 public key, 4 keyboard-interactive; 1 goes
		/// through the methods the server still asks for). Keyboard-interactive prompts go to
		/// the SSHKeyboardInteractive event with the password as the default answer. Success
		/// marks the session authenticated and starts delayed (zlib@openssh.com) compression.
		/// </summary>
		private async Task SendAuthRequestAsync(string service)
		{
			await RequestSshServiceAsync("ssh-userauth").ConfigureAwait(false);
			string[] methods = null;
			if (useCompression || authMode == AuthModeNone)
			{
				Packet reply = await SendUserAuthAsync(NewUserAuth(service, "none")).ConfigureAwait(false);
				if (ReadMessageType(reply) == MsgUserAuthSuccess)
				{
					await CompleteAuthenticationAsync().ConfigureAwait(false);
					return;
				}
				methods = StringHelper.SplitList(reply.ReadString(), ",", true, true);
				if (authMode == AuthModeNone) throw AuthenticationFailed(methods);
			}
			for (int round = 0; round < 8; round++)
			{
				string method = ChooseMethod(methods);
				if (method == null) throw AuthenticationFailed(methods);
				await SendMessageAsync("Attempting \"" + method + "\" authentication for user \"" + GetUsername() + "\".").ConfigureAwait(false);
				Packet reply;
				if (method == "password")
				{
					Packet request = NewUserAuth(service, "password");
					request.WriteBoolean(false);
					request.WriteString(GetPassword());
					reply = await SendUserAuthAsync(request).ConfigureAwait(false);
					if (ReadMessageType(reply) == MsgUserAuthInfoRequest)
						throw new SshException(ErrorAuthentication, "Authentication failed: the server asks for a password change.");
				}
				else if (method == "keyboard-interactive")
				{
					reply = await KeyboardInteractiveAsync(service).ConfigureAwait(false);
				}
				else
				{
					reply = await PublicKeyAsync(service).ConfigureAwait(false);
				}
				if (ReadMessageType(reply) == MsgUserAuthSuccess)
				{
					await CompleteAuthenticationAsync().ConfigureAwait(false);
					return;
				}
				string[] remaining = StringHelper.SplitList(reply.ReadString(), ",", true, true);
				bool partial = reply.ReadBoolean();
				if (!partial || authMode != AuthModeMultiFactor) throw AuthenticationFailed(remaining);
				methods = remaining;
			}
			throw AuthenticationFailed(methods);
		}

		/// <summary>The method to try next: the one of the auth mode, or for multi-factor the first the server asks for that this session can do.</summary>
		private string ChooseMethod(string[] serverMethods)
		{
			switch (authMode)
			{
				case AuthModePassword: return "password";
				case AuthModePublicKey: return "publickey";
				case AuthModeKeyboard: return "keyboard-interactive";
				case AuthModeMultiFactor:
					if (serverMethods == null) return "password";
					foreach (string m in serverMethods)
					{
						if (m == "publickey" && GetHostCertificate() != null) return m;
						if (m == "password" || (m == "keyboard-interactive" && !useAgent)) return m;
					}
					return null;
				default:
					throw new SshException(BaseConnection.ErrorUnsupported, "The authentication mode " + authMode + " is not supported.");
			}
		}

		private Packet NewUserAuth(string service, string method)
		{
			Packet request = ToPacket(MsgUserAuthRequest);
			request.WriteString(GetUsername());
			request.WriteString(service);
			request.WriteString(method);
			return request;
		}

		private Task<Packet> SendUserAuthAsync(Packet request)
		{
			return ReadPayloadAsync(request, new byte[] { MsgUserAuthSuccess, MsgUserAuthFailure, MsgUserAuthInfoRequest });
		}

		private async Task<Packet> KeyboardInteractiveAsync(string service)
		{
			Packet request = NewUserAuth(service, "keyboard-interactive");
			request.WriteString("");
			request.WriteString("");
			Packet reply = await SendUserAuthAsync(request).ConfigureAwait(false);
			while (ReadMessageType(reply) == MsgUserAuthInfoRequest)
			{
				string name = reply.ReadString();
				string instruction = reply.ReadString();
				reply.ReadString();
				int count = reply.ReadInt32();
				Packet answer = ToPacket(MsgUserAuthInfoResponse);
				answer.WriteInt(count);
				for (int i = 0; i < count; i++)
				{
					string prompt = reply.ReadString();
					bool echo = reply.ReadBoolean();
					string[] response = new string[] { GetPassword() };
					await SubscribeAsync(name, instruction, prompt, response, echo).ConfigureAwait(false);
					answer.WriteString(response[0] ?? "");
				}
				reply = await SendUserAuthAsync(answer).ConfigureAwait(false);
			}
			return reply;
		}

		/// <summary>Public-key authentication with the SSHCert key, signed over the session id.</summary>
		private async Task<Packet> PublicKeyAsync(string service)
		{
			CertificateHandle key = GetHostCertificate();
			if (key == null) throw new SshException(ErrorAuthentication, "Public key authentication needs SSHCert.");
			string algorithm = SelectSignatureAlgorithm(key);
			byte[] blob = EncodeHostKey(key);
			Packet signed = new Packet();
			signed.WriteBlob(ExchangeHash);
			signed.WriteByte(MsgUserAuthRequest);
			signed.WriteString(GetUsername());
			signed.WriteString(service);
			signed.WriteString("publickey");
			signed.WriteBoolean(true);
			signed.WriteString(algorithm);
			signed.WriteBlob(blob);
			Packet request = NewUserAuth(service, "publickey");
			request.WriteBoolean(true);
			request.WriteString(algorithm);
			request.WriteBlob(blob);
			SignData(request, signed.ToArray(), algorithm);
			return await SendUserAuthAsync(request).ConfigureAwait(false);
		}

		/// <summary>
		/// The signature algorithm of the client key: RSA signs with rsa-sha2-256 or -512 when the
		/// server announced them (server-sig-algs), else ssh-rsa; DSA with ssh-dss; ECDSA with the
		/// key's own type; EdDSA with the key's own type too (ssh-ed25519 or ssh-ed448).
		/// </summary>
		private string SelectSignatureAlgorithm(CertificateHandle key)
		{
			string[] serverAlgorithms = ServerBanner.Length > 0 ? StringHelper.SplitList(ServerBanner, ",", true, true) : null;
			switch (GetSelectedKeyType())
			{
				case 1:
					if (serverAlgorithms != null)
					{
						if (Array.IndexOf(serverAlgorithms, "rsa-sha2-256") >= 0) return "rsa-sha2-256";
						if (Array.IndexOf(serverAlgorithms, "rsa-sha2-512") >= 0) return "rsa-sha2-512";
					}
					return "ssh-rsa";
				case 2:
					return "ssh-dss";
				case 3:
					return new Packet(EncodeHostKey(key)).ReadString();
				case 4:
					return new Packet(EncodeHostKey(key)).ReadString();
			}
			throw new SshException(ErrorAuthentication, "Cannot find a valid client signing algorithm.");
		}

		private async Task CompleteAuthenticationAsync()
		{
			IsTracing = true;
			await SendMessageAsync("User authentication succeeded.").ConfigureAwait(false);
			if ("zlib@openssh.com".Equals(HostName)) await ReceiveLoopAsync2().ConfigureAwait(false);
		}

		private SshException AuthenticationFailed(string[] methods)
		{
			string offered = methods == null ? "" : " The server accepts: " + string.Join(",", methods) + ".";
			return new SshException(ErrorAuthentication, "Authentication failed for user \"" + GetUsername() + "\"." + offered);
		}
		#endregion

		#region notifications of the connection, raised on the component
		/// <summary>AttachEvents/DetachEvents.</summary>
		protected internal override void OnSessionChanged(object component)
		{
			AttachSinks(component);
			base.OnSessionChanged(component);
		}

		public override void OnClosed()
		{
			errorSink = null;
			logSink = null;
			base.OnClosed();
		}

		/// <summary>Connected.</summary>
		public override async Task ReportWarningAsync(int code, string description)
		{
			await base.ReportWarningAsync(code, description).ConfigureAwait(false);
			if (errorSink != null)
			{
				await errorSink.FireConnected(code, description, GetCancellationToken()).ConfigureAwait(false);
			}
		}

		/// <summary>Disconnected: the session is no longer authenticated and its channels are gone.</summary>
		public override async Task ReportErrorAsync(int code, string description)
		{
			await base.ReportErrorAsync(code, description).ConfigureAwait(false);
			if (errorSink != null)
			{
				await errorSink.FireDisconnected(code, description, GetCancellationToken()).ConfigureAwait(false);
			}
			IsTracing = false;
			Properties.Clear();
		}

		/// <summary>ConnectionStatus.</summary>
		public override async Task ConnectAsync(string connectionEvent, int code, string description, string detail, CancellationToken cancellationToken)
		{
			if (errorSink != null)
			{
				await errorSink.FireConnectionStatus(connectionEvent, code, description, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>Error.</summary>
		public override async Task OnErrorWithTokenAsync(int code, string description, CancellationToken cancellationToken)
		{
			if (errorSink != null)
			{
				await errorSink.FireError(code, description, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>Log, awaited.</summary>
		public override async Task SendLogMessageAsync(int level, string message, string logType, CancellationToken cancellationToken)
		{
			if (logSink != null)
			{
				await logSink.FireLog(level, message, logType, cancellationToken).ConfigureAwait(false);
			}
		}
		#endregion

		private void AttachSinks(object component)
		{
			errorSink = component as ISshChannelEvents;
			logSink = component as IAsyncComponent;
		}

		// SetSharedKey/SetHostKey: the client's and the server's Diffie-Hellman public values.
		public override void SetPrivateValue(BigNumber value) { SendMacKey = value; }
		public override void SetReceiveCipher(BigNumber value) { ReceiveMacKey = value; }

		// SetServerPublicKey/SetPeerPublicValue: the client's and the server's ephemeral keys.
		public override void SetSendKeys(byte[] value) { EmptyKeyB = value; }
		public override void SetReceiveKeys(byte[] value) { EmptyKeyA = value; }

		// SetRemoteVersion/SetLocalVersion/GetLocalVersion: the version strings of the exchange hash.
		public override void SetLocalVersion(string value) { ExpectedBanner = value; }
		public override void SetRemoteBanner(string value) { LocalBanner = value; }
		public override string GetServiceName() { return LocalBanner; }

		// SetClientKexInit/SetServerKexInit: the KEXINIT payloads of both ends.
		public override void SetSessionId(byte[] value) { ClientKexInit = value; }
		public override void SetExchangeHash(byte[] value) { ServerKexInit = value; }

		/// <summary>ComputeKeyExchangeResult: the shared secret of the negotiated exchange.</summary>
		public override Task SendDisconnectAsync(CancellationToken cancellationToken)
		{
			return ComputeExchangeHashAsync(cancellationToken);
		}

		/// <summary>SendNewKeys: sends NEWKEYS and takes the client keys into use.</summary>
		protected internal override Task ReadPacketAsync()
		{
			return SendNewKeysPacketAsync();
		}

		/// <summary>HandleNewKeys: takes the server keys into use.</summary>
		protected internal override Task WritePacketAsync()
		{
			return ReceiveNewKeysAsync();
		}

		protected internal override string NegotiateAlgorithm(string[] clientList, string[] serverList)
		{
			return FindCommonAlgorithm(clientList, serverList);
		}

		/// <summary>NotifyChannelClosed: the client engines react through DispatchCoreAsync.</summary>
		protected internal override Task SendMessageAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
			return DispatchCoreAsync(channel, cancellationToken);
		}

		protected internal virtual async Task DispatchCoreAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
			if (errorSink != null)
			{
				await errorSink.FireSSHChannelClosed(channel.GetLocalWindow().ToString() ?? "", cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>NotifyChannelRequest: channel data; the client engines read it through InvokeWithResultAsync.</summary>
		protected internal override Task SendPacketAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken)
		{
			return InvokeWithResultAsync(channel, packet, cancellationToken);
		}

		protected internal virtual async Task InvokeWithResultAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken)
		{
			if (errorSink != null)
			{
				await errorSink.FireSSHChannelData(channel.GetLabel(), packet.ReadBytes(), channel.IsLastChunk(), cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>CheckChannelOpen: a channel the server asks to open is offered to the component.</summary>
		protected internal override async Task SendKeyExchangeAsync(string channelType, string channelId, byte[] data, bool[] accept, CancellationToken cancellationToken)
		{
			if (errorSink != null)
			{
				await errorSink.FireSSHChannelOpenRequest(channelId, channelType, data, accept, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>NotifyChannelOpened.</summary>
		protected internal override Task ReceiveMessageAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
			return FireChannelOpenedAsync(channel, cancellationToken);
		}

		/// <summary>NotifyChannelEvent: a channel request that may want a reply; the client engines answer through StreamItemAsync.</summary>
		protected internal override Task ProcessMessageAsync(SshChannel2 channel, string requestType, Packet packet, bool[] success, CancellationToken cancellationToken)
		{
			return StreamItemAsync(channel, requestType, packet, success, cancellationToken);
		}

		protected internal virtual Task StreamItemAsync(SshChannel2 channel, string requestType, Packet packet, bool[] success, CancellationToken cancellationToken)
		{
			return OnChannelRequestAsync(channel, requestType, packet, success, cancellationToken);
		}

		/// <summary>NotifyChannelNotice.</summary>
		protected internal override Task DispatchMessageAsync(SshChannel2 channel, string requestType, Packet packet, CancellationToken cancellationToken)
		{
			return OnChannelRequestedAsync(channel, requestType, packet, cancellationToken);
		}

		/// <summary>NotifyServiceRequest: a status line for the SSHStatus event.</summary>
		protected internal override Task SendBannerAsync(string message, CancellationToken cancellationToken)
		{
			return OnStatusAsync(message, cancellationToken);
		}

		/// <summary>OnChannelEof; the client engines react through HandleInvocationAsync.</summary>
		protected internal override Task OnChannelOpenedAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
			return HandleInvocationAsync(channel, cancellationToken);
		}

		protected internal virtual async Task HandleInvocationAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
			if (errorSink != null)
			{
				await errorSink.FireSSHChannelEOF(channel.GetLabel(), cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>OnChannelExtendedData; the client engines read stderr through HandleExtendedDataAsync.</summary>
		protected internal override Task OnChannelPacketAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken)
		{
			return HandleExtendedDataAsync(channel, packet, cancellationToken);
		}

		protected internal virtual Task HandleExtendedDataAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken)
		{
			return base.OnChannelPacketAsync(channel, packet, cancellationToken);
		}

		/// <summary>OnChannelReady.</summary>
		protected internal override Task OnChannelClosedAsync(SshChannel2 channel, CancellationToken cancellationToken)
		{
			return OnChannelReadyToSendAsync(channel, cancellationToken);
		}
	}
}
