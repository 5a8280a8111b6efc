global using CachedSession = FileTransfer.CertificateCacheEntry;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// What ServerHandshake's parts call and do not declare: its settings and state, the handshake
	/// message and record writers, logging, the server's reply to a ClientHello (SendIdentityAsync)
	/// and the ISshSession side. Phases (connectionPhase): 2 waiting for a ClientHello,
	/// ExtendedOptionId (10) connected, _mhC (20) closed.
	/// </summary>
	internal partial class ServerHandshake
	{
		private const int ExtendedOptionId = 10;
		private const int _mhC = 20;
		private const int WaitingForHelloPhase = 2;
		/// <summary>Handshake type of ServerKeyExchange.</summary>
		private const int ServerKeyExchangeType = 12;
		private const short Ssl3Version = 768;
		private const int RandomLength = 32;
		/// <summary>Length of a TLS 1.2 pre-master secret.</summary>
		private const int PreMasterSecretLength = 48;
		private const int Tls13OnlyMode = 1;
		private const int HandshakeErrorCode = HandshakeAlerts.ErrorHandshake;
		private const int ProtocolVersionErrorCode = HandshakeAlerts.ErrorProtocolVersion;
		private const int RenegotiationErrorCode = HandshakeAlerts.ErrorRenegotiation;
		/// <summary>Bits of EnabledProtocols: SSL 3.0, TLS 1.0, 1.1, 1.2, 1.3.</summary>
		private const int Ssl3Bits = 0x30, Tls10Bits = 0xC0, Tls11Bits = 0x300, Tls12Bits = 0xC00, Tls13Bits = 0x3000;
		/// <summary>The ec_point_formats a client offers: uncompressed only.</summary>
		private static readonly int[] KnownCodes = { 0 };
		/// <summary>The named groups FIPS mode allows.</summary>
		private static readonly List<string> AllowedGroups = new List<string> { "secp256r1", "secp384r1", "secp521r1", "ffdhe2048", "ffdhe3072", "ffdhe4096", "ffdhe6144", "ffdhe8192" };

		/// <summary>The state of the handshake under way.</summary>
		private ConnectionState handshakeState;
		/// <summary>The state of the session agreed last.</summary>
		private ConnectionState sessionState;
		private CertificateHandle certificate;
		/// <summary>The handshake messages so far, as they enter the transcript hash.</summary>
		private AeadCiphers.DataEventArgs packetBuffer = new AeadCiphers.DataEventArgs();
		private int connectionPhase = WaitingForHelloPhase;
		private int enabledProtocols = Tls12Bits | Tls13Bits;
		private int protocolMode;
		private bool renegotiationEnabled = true;
		/// <summary>The client's cipher suites, as offered in its ClientHello.</summary>
		private int[] portCodes = TlsKeyDerivation.AllSuiteIds();
		/// <summary>The named groups enabled, by name.</summary>
		private string peerIds = "x25519,secp256r1,secp384r1,secp521r1,x448,ffdhe2048,ffdhe3072,ffdhe4096";
		/// <summary>The server name a client sends (server_name); an IP address is not sent.</summary>
		private string serverName = "";
		/// <summary>The TLS 1.2 signature algorithms a client offers, "hash-signature" names ("sha256-rsa").</summary>
		private string signatureAlgorithms = "sha256-rsa,sha384-rsa,sha512-rsa,sha256-ecdsa,sha384-ecdsa,sha512-ecdsa,sha1-rsa,sha1-ecdsa";
		/// <summary>The TLS 1.3 signature schemes the server signs with, by name.</summary>
		private string signatureOptions = "rsa_pss_rsae_sha256,rsa_pss_rsae_sha384,rsa_pss_rsae_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
		/// <summary>The application protocols (ALPN) a client offers, comma-separated.</summary>
		private string applicationProtocols = "";
		/// <summary>The application protocol the server chose.</summary>
		private string selectedApplicationProtocol = "";
		private TlsFeatures features = new TlsFeatures();
		/// <summary>Whether the extended master secret was agreed.</summary>
		private bool extendedMasterSecretAgreed;
		/// <summary>Whether secure renegotiation (renegotiation_info) is in use.</summary>
		private bool secureRenegotiation;
		/// <summary>The renegotiation_info value expected from the peer.</summary>
		private byte[] expectedRenegotiationInfo = LicenseChecker.DefaultValue;
		private byte[] serverVerifyData = LicenseChecker.DefaultValue;
		private bool hasExtraPayload;
		/// <summary>The body of a quic_transport_parameters extension (57).</summary>
		private byte[] extraPayload;
		/// <summary>Extensions written as they are at the end of a ClientHello.</summary>
		private byte[] extraData;
		/// <summary>The ticket a client resumes with.</summary>
		private SessionTicket peerIdentity = new SessionTicket();
		private bool ticketsEnabled = true;
		/// <summary>Tickets this server issued, by identity in hex.</summary>
		private readonly Dictionary<string, SessionTicket> tickets = new Dictionary<string, SessionTicket>();
		private SecurityOptions sessionCache;
		/// <summary>Enabled cipher suites by name, empty for all.</summary>
		private string cipherSuiteOptions = "";
		/// <summary>Whether the server's order of suites wins over the client's.</summary>
		private bool cipherSuiteFlags;
		/// <summary>Whether only FIPS-approved suites are agreed.</summary>
		private bool cipherSuiteFilter = LicenseChecker.IsLimited;
		/// <summary>Bits of the finite-field DH group of a TLS 1.2 DHE exchange.</summary>
		private int dhGroupBits = 2048;
		private bool isTls13;
		private int pskIndex = -1;
		private SessionTicket resumedTicket;
		private byte[] pskKeyExchangeMode = LicenseChecker.DefaultValue;
		private byte[] clientPskMode = LicenseChecker.DefaultValue;
		private bool pskAccepted;
		private bool earlyDataAccepted;
		private ClientHelloMessage currentClientHello;
		private bool isResumption;
		private byte[] resumptionMasterSecret;
		private byte[] ticketNonce;
		private byte[] clientHandshakeTrafficSecret;
		private byte[] serverHandshakeTrafficSecret;
		/// <summary>Keeps the client's session id in the ServerHello instead of a new one.</summary>
		private bool keepClientSessionId;
		/// <summary>Set when a renegotiation handshake has started; writes then do not wait for it.</summary>
		private bool renegotiationStarted;
		/// <summary>The signature algorithm of this server's TLS 1.2 key exchange ("sha256-rsa").</summary>
		private string keyExchangeSignatureAlgorithm = "";
		/// <summary>Where secrets are written in the NSS key log format; empty for none.</summary>
		private string keyLogFile = "";
		private bool verboseLogging;
		private readonly TlsPrfFunction prf = new TlsPrfFunction();
		private readonly SemaphoreSlim closeLock = new SemaphoreSlim(1, 1);
		private readonly object prefixLock = new object();
		/// <summary>Bytes sent in front of the next record (set by the transport; none by default).</summary>
		private byte[] recordPrefix;
		private IAsyncStreamWriter stream;
		/// <summary>The transport the records go over; once closed (_mhC), writes go to it in the clear.</summary>
		private StreamHandoff handoff;
		private readonly AeadCiphers.DataEventArgs receivedData = new AeadCiphers.DataEventArgs();
		private int timeout;
		private object context;
		private object sessionData;
		private string userName = "";
		private string passphrase = "";
		private bool compression;
		private bool keepAlive;
		private bool agentForwarding;
		internal Func<string, Task> logHandler;
		internal Func<string, string, int[], string[], string[], string[], Task> connectionRequestHandler;

		private string supportedGroups { get { return peerIds; } }
		private ClientHelloMessage clientHelloMessage { get { return currentClientHello; } }

		/// <summary>The settings a TLS connection has on or off.</summary>
		internal class TlsFeatures
		{
			/// <summary>Whether the extended master secret (RFC 7627) is offered and accepted.</summary>
			public bool extendedMasterSecret = true;
		}

		/// <summary>Writes to the transport stream as they are, for the handoff after the TLS layer is closed.</summary>
		internal class StreamHandoff
		{
			private readonly IAsyncStreamWriter target;

			public StreamHandoff(IAsyncStreamWriter target) { this.target = target; }

			public Task WriteChunkAsync(byte[] buffer, int offset, int count, int timeout, int flags) { return target.WriteChunkAsync(buffer, offset, count, timeout, flags); }

			public void SetBlocking(bool blocking) { target.SetBlocking(blocking); }
		}

		// ---- protocol versions ----

		private bool IsSsl3Enabled() { return (enabledProtocols & Ssl3Bits) != 0; }
		private bool IsTls10Enabled() { return (enabledProtocols & Tls10Bits) != 0; }
		private bool IsTls11Enabled() { return (enabledProtocols & Tls11Bits) != 0; }
		private bool IsTls12Enabled() { return (enabledProtocols & Tls12Bits) != 0; }
		private bool IsTls13Enabled() { return (enabledProtocols & Tls13Bits) != 0; }

		/// <summary>The lowest version enabled.</summary>
		private short LowestEnabledVersion()
		{
			if (IsSsl3Enabled()) return 768;
			if (IsTls10Enabled()) return 769;
			if (IsTls11Enabled()) return 770;
			if (IsTls12Enabled()) return 771;
			return 772;
		}

		private static string VersionName(short version)
		{
			switch (version)
			{
				case 768: return "SSL 3.0";
				case 769: return "TLS 1.0";
				case 770: return "TLS 1.1";
				case 771: return "TLS 1.2";
				case 772: return "TLS 1.3";
				default: return "0x" + version.ToString("X4");
			}
		}

		private string DescribeVersion(short version) { return "Negotiated protocol: " + VersionName(version); }
		private bool RenegotiationEnabled() { return renegotiationEnabled; }
		private bool TicketsEnabled() { return ticketsEnabled; }
		/// <summary>Whether the handshake is still under way (neither connected nor closed).</summary>
		private bool IsHandshaking() { return connectionPhase != ExtendedOptionId && connectionPhase != _mhC; }
		/// <summary>This end sends the ClientHello.</summary>
		private bool IsClient() { return handshakeState != null && !handshakeState.isServer; }

		/// <summary>A name to send as server_name: not empty and not an IP address.</summary>
		private static bool IsSendableServerName(string hostName)
		{
			IPAddress address;
			return !string.IsNullOrEmpty(hostName) && !IPAddress.TryParse(hostName, out address);
		}

		private static bool IsNamedCurveGroup(int group) { return group >= 23 && group <= 25; }
		private static bool IsEcdhGroup(int group) { return group == 29 || group == 30; }
		private static bool IsPqGroup(int group) { return (group >= 512 && group <= 514) || group == 4588; }

		/// <summary>"hash-signature" names ("sha256-rsa") as TLS 1.2 SignatureAndHashAlgorithm pairs; unknown names are left out.</summary>
		private static byte[] EncodeSignatureAlgorithms(string names)
		{
			string[] hashes = { "md5", "sha1", "sha224", "sha256", "sha384", "sha512" };
			string[] signatures = { "rsa", "dsa", "ecdsa" };
			Packet result = new Packet();
			foreach (string name in StringHelper.SplitList(names, ",", true, true))
			{
				string[] parts = name.ToLowerInvariant().Split('-');
				int hash = parts.Length == 2 ? Array.IndexOf(hashes, parts[0]) : -1;
				int signature = parts.Length == 2 ? Array.IndexOf(signatures, parts[1]) : -1;
				if (hash >= 0 && signature >= 0)
				{
					result.WriteByte(hash + 1);
					result.WriteByte(signature + 1);
				}
			}
			return result.ToArray();
		}

		// ---- logging ----

		private async Task LogAsync(string message)
		{
			if (logHandler != null)
			{
				await logHandler(message).ConfigureAwait(false);
			}
		}

		private async Task DebugLogAsync(string message)
		{
			if (verboseLogging)
			{
				await LogAsync(message).ConfigureAwait(false);
			}
		}

		private async Task LogBytesAsync(string label, byte[] data)
		{
			if (verboseLogging)
			{
				await LogAsync(label + ": " + (data == null ? "null" : Convert.ToHexString(data))).ConfigureAwait(false);
			}
		}

		private Task DumpAsync(string label, byte[] data) { return LogBytesAsync(label, data); }

		/// <summary>Appends a secret to the key log file as "LABEL client_random secret" in hex.</summary>
		private void WriteKeyLog(string label, byte[] clientRandom, byte[] secret)
		{
			File.AppendAllText(keyLogFile, label + " " + Convert.ToHexString(clientRandom).ToLowerInvariant() + " " + Convert.ToHexString(secret).ToLowerInvariant() + "\n");
		}

		private string DescribeClientHello() { return "ClientHello received"; }

		private string DescribeCipherSuites(int[] suites)
		{
			StringBuilder text = new StringBuilder("Client cipher suites:");
			foreach (int suite in suites)
			{
				text.Append(' ').Append(TlsKeyDerivation.CipherSuiteName(suite));
			}
			return text.ToString();
		}

		// ---- messages and records ----

		/// <summary>A handshake message of the type with its 4-byte header; the length is filled in by SetMessageLength.</summary>
		private Packet NewHandshakeMessage(int type)
		{
			Packet message = new Packet();
			message.WriteByte(type);
			message.WriteByte(0);
			message.WriteUInt16(0);
			return message;
		}

		/// <summary>Fills in the 3-byte length of a message made by NewHandshakeMessage.</summary>
		private void SetMessageLength(Packet message)
		{
			int length = message.GetLength() - 4;
			byte[] buffer = message.GetBuffer();
			buffer[1] = (byte)(length >> 16);
			buffer[2] = (byte)(length >> 8);
			buffer[3] = (byte)length;
		}

		/// <summary>Seals the message as one record of the content type through the write state and sends it.</summary>
		private async Task SendSealedRecordAsync(int contentType, short version, Packet message)
		{
			byte[] data = message.ToArray();
			RecordState state = handshakeState != null ? handshakeState.WriteState : new RecordState();
			byte[] record = state.SealRecord(contentType, version == 0 ? (short)0x0301 : version, data, 0, data.Length);
			await SendRecordAsync(record, 0, record.Length).ConfigureAwait(false);
		}

		/// <summary>Sends the bytes of the packet to the transport.</summary>
		private async Task WriteToTransportAsync(Packet packet)
		{
			byte[] data = packet.ToArray();
			await stream.WriteChunkAsync(data, 0, data.Length, timeout, 0).ConfigureAwait(false);
		}

		/// <summary>Application data as records of at most 16 KB through the write state.</summary>
		private async Task SendApplicationDataAsync(byte[] buffer, int offset, int count, int options)
		{
			while (count > 0)
			{
				int size = Math.Min(count, 16384);
				byte[] record = handshakeState.WriteState.SealRecord(23, handshakeState.negotiatedVersion, buffer, offset, size);
				await SendRecordAsync(record, 0, record.Length).ConfigureAwait(false);
				offset += size;
				count -= size;
			}
		}

		/// <summary>Waits a little for the handshake under way.</summary>
		private Task WaitForHandshakeAsync() { return Task.Delay(10); }

		/// <summary>Passes the failure to the transport stream as its status.</summary>
		private async Task ReportFailureAsync(Exception error)
		{
			if (stream != null)
			{
				await stream.ApplyStatusAsync(error as SshException ?? new SshException(error)).ConfigureAwait(false);
			}
		}

		/// <summary>Sends an alert: level 1 warning or 2 fatal, and its description.</summary>
		private async Task ProcessCodeAsync(int level, int description)
		{
			Packet alert = new Packet();
			alert.WriteByte(level);
			alert.WriteByte(description);
			await SendSealedRecordAsync(21, handshakeState != null ? handshakeState.negotiatedVersion : (short)0x0303, alert).ConfigureAwait(false);
		}

		/// <summary>Sends a fatal alert of the description and fails the handshake.</summary>
		private async Task FailAsync(int description, string message)
		{
			await ProcessCodeAsync(2, description).ConfigureAwait(false);
			throw new SshException(HandshakeErrorCode, message);
		}

		/// <summary>A message that this phase does not expect: unexpected_message, and failure.</summary>
		private Task LookupAsync(string messageName)
		{
			return FailAsync(10, "Unexpected " + messageName + " message.");
		}

		private Task<short> ReadClientHelloAsync(ClientHelloMessage clientHello, bool excludeTls13) { return NegotiateVersionAsync(clientHello, excludeTls13); }
		private Task SendHandshakeAsync(ConnectionState session, int cipherSuite, int namedGroup) { return SendHelloRetryRequestAsync(session, cipherSuite, namedGroup); }

		/// <summary>The message of a record (its 5-byte and 4-byte headers read) on the path before TLS 1.3: a ClientHello is answered, any other type is unexpected here.</summary>
		private async Task HandleMessageAsync(HandshakeRecord buffer, int length)
		{
			int type = buffer.GetBuffer()[buffer.GetLength() - 4];
			if (type != 1)
			{
				await LookupAsync("handshake type " + type).ConfigureAwait(false);
			}
			await HandleClientHelloAsync(buffer).ConfigureAwait(false);
		}

		/// <summary>
		/// Reads a list behind a lengthSize-byte length of itemSize-byte values into values. The bytes
		/// read, the length field's included, should equal what the list takes.
		/// </summary>
		private static int ReadList(Packet reader, int lengthSize, int itemSize, AlgorithmList values)
		{
			int length = lengthSize == 1 ? reader.ReadByteValue() : reader.ReadUInt16();
			int read = 0;
			while (read + itemSize <= length)
			{
				values.Add(itemSize == 1 ? reader.ReadByteValue() : reader.ReadUInt16());
				read += itemSize;
			}
			return lengthSize + read;
		}

		/// <summary>
		/// Reads entries of a typeSize-byte type and a lengthSize-byte length and body to the end of
		/// the reader into types and bodies: the bytes read. blockLengthSize is the size of the block
		/// length in front of them, which the caller has read.
		/// </summary>
		private static int ReadEntries(Packet reader, int typeSize, int lengthSize, int blockLengthSize, AlgorithmList types, AlgorithmList bodies)
		{
			int read = 0;
			while (reader.GetRemaining() >= typeSize + lengthSize)
			{
				int type = typeSize == 1 ? reader.ReadByteValue() : reader.ReadUInt16();
				int length = lengthSize == 1 ? reader.ReadByteValue() : reader.ReadUInt16();
				types.Add(type);
				bodies.Add(reader.ReadRaw(length));
				read += typeSize + lengthSize + length;
			}
			return read;
		}

		// ---- sessions ----

		private Task<ConnectionState> CreateConnectionStateAsync()
		{
			ConnectionState state = new ConnectionState();
			state.isServer = true;
			state.certificate = certificate;
			return Task.FromResult(state);
		}

		/// <summary>A fresh 32-byte session id.</summary>
		private static byte[] NewSessionId() { return RandomNumberGenerator.GetBytes(32); }

		/// <summary>The cached session of this id that can be resumed, or null.</summary>
		private CachedSession FindSession(byte[] sessionId)
		{
			if (sessionCache == null || sessionId == null || sessionId.Length == 0)
			{
				return null;
			}
			CachedSession session = sessionCache.Lookup(sessionId);
			return session != null && session.CanResume() ? session : null;
		}

		/// <summary>
		/// The ticket of the first offered identity this server issued whose binder checks, its index
		/// in indexOut[0]; null (and -1) when none does. transcript is the ClientHello up to and
		/// with its binders.
		/// </summary>
		private async Task<SessionTicket> ResolvePskAsync(byte[] pskData, byte[] transcript, int[] indexOut)
		{
			indexOut[0] = -1;
			Packet reader = new Packet(pskData);
			int identitiesEnd = reader.ReadUInt16() + 2;
			List<byte[]> identities = new List<byte[]>();
			while (reader.GetPosition() + 2 <= identitiesEnd)
			{
				identities.Add(reader.ReadRaw(reader.ReadUInt16()));
				reader.ReadRaw(4);
			}
			reader.ReadUInt16();
			for (int i = 0; i < identities.Count; i++)
			{
				byte[] binder = reader.ReadRaw(reader.ReadByteValue());
				SessionTicket ticket;
				if (!tickets.TryGetValue(Convert.ToHexString(identities[i]), out ticket))
				{
					continue;
				}
				TlsKeyDerivation suite = TlsKeyDerivation.SelectCipherSuite(new int[] { ticket.CipherSuite }, certificate, null, "", false, false, true, 772);
				if (suite == null)
				{
					continue;
				}
				byte[] expected = await CalculatePskBinderAsync(transcript, suite, ticket.ResumptionSecret, ticket.Nonce).ConfigureAwait(false);
				if (CryptographicOperations.FixedTimeEquals(expected, binder))
				{
					indexOut[0] = i;
					TlsExtension modes = currentClientHello.extensions.Get(45);
					ticket.KeyExchangeMode = modes != null ? modes.Data : LicenseChecker.DefaultValue;
					return ticket;
				}
			}
			return null;
		}

		/// <summary>Tells connectionRequestHandler the offered suites and schemes; it may change the certificate settings in the arrays.</summary>
		private async Task FireConnectionRequestAsync(string suites, string schemes, int[] storeType, string[] store, string[] storePassword, string[] subject)
		{
			if (connectionRequestHandler != null)
			{
				await connectionRequestHandler(suites, schemes, storeType, store, storePassword, subject).ConfigureAwait(false);
			}
		}

		// ---- keys and signatures ----

		/// <summary>
		/// Takes the TLS 1.2 pre-master secret and makes the master secret and record keys from it;
		/// with the extended master secret agreed, over the transcript so far (RFC 7627).
		/// </summary>
		private Task ApplyPreMasterSecretAsync(byte[] preMasterSecret)
		{
			handshakeState.PreMasterSecret = preMasterSecret;
			handshakeState.extendedMasterSecret = extendedMasterSecretAgreed;
			handshakeState.sessionHash = handshakeState.HashTranscript(packetBuffer.ToArray());
			ApplyConfig(handshakeState);
			return Task.CompletedTask;
		}

		/// <summary>Wipes a secret that is no longer needed.</summary>
		private void WipeSecret(byte[] secret) { CryptographicOperations.ZeroMemory(secret); }

		/// <summary>The SSL 3.0 Finished hashes: MD5 and SHA-1 of master + pad2 + inner hash of handshake + sender + master + pad1.</summary>
		private static byte[] Ssl3FinishedHash(byte[] sender, byte[] masterSecret, byte[] handshakeMessages)
		{
			byte[] md5 = Ssl3Hash(MD5.HashData, 48, sender, masterSecret, handshakeMessages);
			byte[] sha1 = Ssl3Hash(SHA1.HashData, 40, sender, masterSecret, handshakeMessages);
			return AeadCiphers.BufferHelper.Concat(md5, sha1);
		}

		private static byte[] Ssl3Hash(Func<byte[], byte[]> hash, int padLength, byte[] sender, byte[] masterSecret, byte[] handshakeMessages)
		{
			MemoryStream inner = new MemoryStream();
			inner.Write(handshakeMessages);
			inner.Write(sender);
			inner.Write(masterSecret);
			inner.Write(Fill(0x36, padLength));
			MemoryStream outer = new MemoryStream();
			outer.Write(masterSecret);
			outer.Write(Fill(0x5C, padLength));
			outer.Write(hash(inner.ToArray()));
			return hash(outer.ToArray());
		}

		private static byte[] Fill(byte value, int count)
		{
			byte[] result = new byte[count];
			Array.Fill(result, value);
			return result;
		}

		/// <summary>
		/// The certificate key's signature of data for a TLS 1.2 or older ServerKeyExchange: PKCS #1
		/// v1.5 for RSA ("MD5SHA1" signs the joined MD5 and SHA-1 hashes without DigestInfo), DER for
		/// DSA and ECDSA.
		/// </summary>
		private byte[] SignKeyExchange(byte[] data, string hashName)
		{
			if (hashName != "MD5SHA1")
			{
				return AeadCiphers.CertSigner.SignWithCertificate(handshakeState.certificate, data, hashName, false, true, 0);
			}
			byte[] hash = new byte[36];
			Buffer.BlockCopy(MD5.HashData(data), 0, hash, 0, 16);
			Buffer.BlockCopy(SHA1.HashData(data), 0, hash, 16, 20);
			Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding encoding = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(new Org.BouncyCastle.Crypto.Engines.RsaBlindedEngine());
			encoding.Init(true, Org.BouncyCastle.Security.DotNetUtilities.GetRsaKeyPair(handshakeState.certificate.GetKeyHandle().RsaParameters).Private);
			return encoding.ProcessBlock(hash, 0, hash.Length);
		}

		/// <summary>The "hash-signature" name of the certificate key's signature with the hash.</summary>
		private string SignatureAlgorithmName(CertificateHandle signer, string hashName, bool isClient)
		{
			string signature = signer.GetKeyType() == 3 ? "ecdsa" : signer.GetKeyType() == 2 ? "dsa" : "rsa";
			return hashName.ToLowerInvariant() + "-" + signature;
		}

		/// <summary>A TLS 1.3 signature of data with a signature scheme: RSA-PSS, ECDSA (DER) or EdDSA.</summary>
		private byte[] SignWithScheme(int scheme, byte[] data)
		{
			switch (scheme)
			{
				case 0x0804: return AeadCiphers.CertSigner.SignWithCertificate(certificate, data, "SHA256", true, true, 0);
				case 0x0805: return AeadCiphers.CertSigner.SignWithCertificate(certificate, data, "SHA384", true, true, 0);
				case 0x0806: return AeadCiphers.CertSigner.SignWithCertificate(certificate, data, "SHA512", true, true, 0);
				case 0x0403: return AeadCiphers.CertSigner.SignWithCertificate(certificate, data, "SHA256", false, true, 0);
				case 0x0503: return AeadCiphers.CertSigner.SignWithCertificate(certificate, data, "SHA384", false, true, 0);
				case 0x0603: return AeadCiphers.CertSigner.SignWithCertificate(certificate, data, "SHA512", false, true, 0);
				default: return AeadCiphers.CertSigner.SignWithCertificate(certificate, data, "", false, true, 0);
			}
		}

		// ---- the server's reply ----

		/// <summary>The certificate chain, server certificate first, as DER.</summary>
		private List<byte[]> CertificateChain()
		{
			List<byte[]> chain = new List<byte[]>();
			if (certificate == null)
			{
				return chain;
			}
			chain.Add(certificate.GetEncoded());
			foreach (CertificateHandle issuer in certificate.GetChain() ?? new CertificateHandle[0])
			{
				if (issuer != null && issuer.IsX509()) chain.Add(issuer.GetEncoded());
			}
			return chain;
		}

		private async Task SendCertificateAsync(bool tls13)
		{
			Packet message = NewHandshakeMessage(11);
			if (tls13)
			{
				message.WriteByte(0);
			}
			Packet list = new Packet();
			foreach (byte[] der in CertificateChain())
			{
				list.WriteByte(der.Length >> 16);
				list.WriteUInt16(der.Length & 0xFFFF);
				list.WriteBytes(der);
				if (tls13)
				{
					list.WriteUInt16(0);
				}
			}
			message.WriteByte(list.GetLength() >> 16);
			message.WriteUInt16(list.GetLength() & 0xFFFF);
			message.WriteBytes(list.ToArray());
			await SendHandshakeRecordAsync(message).ConfigureAwait(false);
			await LogAsync("Certificate message sent").ConfigureAwait(false);
		}

		/// <summary>TLS 1.3 CertificateVerify: the agreed scheme's signature over the transcript hash (RFC 8446 section 4.4.3).</summary>
		private async Task SendCertificateVerifyAsync()
		{
			byte[] context = Encoding.ASCII.GetBytes("TLS 1.3, server CertificateVerify");
			byte[] hash = handshakeState.HashTranscript(packetBuffer.ToArray());
			byte[] content = new byte[64 + context.Length + 1 + hash.Length];
			Array.Fill(content, (byte)0x20, 0, 64);
			Buffer.BlockCopy(context, 0, content, 64, context.Length);
			Buffer.BlockCopy(hash, 0, content, 65 + context.Length, hash.Length);
			byte[] signature = SignWithScheme(handshakeState.ourSignatureScheme, content);
			Packet message = NewHandshakeMessage(15);
			message.WriteUInt16(handshakeState.ourSignatureScheme);
			message.WriteUInt16(signature.Length);
			message.WriteBytes(signature);
			await SendHandshakeRecordAsync(message).ConfigureAwait(false);
			await LogAsync("CertificateVerify message sent").ConfigureAwait(false);
		}

		private async Task SendChangeCipherSpecAsync()
		{
			Packet message = new Packet();
			message.WriteByte(1);
			await SendSealedRecordAsync(20, handshakeState.negotiatedVersion, message).ConfigureAwait(false);
		}

		/// <summary>
		/// Answers the ClientHello. TLS 1.3: ServerHello with the key share (and the PSK taken), the
		/// handshake keys, EncryptedExtensions, Certificate and CertificateVerify (not when resuming),
		/// Finished. Before it, a cached session is resumed with ServerHello, ChangeCipherSpec and
		/// Finished; otherwise ServerHello, Certificate (not for anonymous suites), ServerKeyExchange
		/// for (EC)DHE and ServerHelloDone follow.
		/// </summary>
		private async Task SendIdentityAsync(CachedSession cachedSession)
		{
			TlsKeyDerivation suite = handshakeState.WriteState.CipherSuite;
			Packet hello = NewHandshakeMessage(2);
			Packet extensions = new Packet();
			if (isTls13)
			{
				hello.WriteUInt16(771);
				byte[] share = handshakeState.KeyExchange.GetPublicKey();
				extensions.WriteUInt16(43);
				extensions.WriteUInt16(2);
				extensions.WriteUInt16(772);
				extensions.WriteUInt16(51);
				extensions.WriteUInt16(share.Length + 4);
				extensions.WriteUInt16(handshakeState.KeyExchange.GetGroup());
				extensions.WriteUInt16(share.Length);
				extensions.WriteBytes(share);
				if (pskAccepted)
				{
					extensions.WriteUInt16(41);
					extensions.WriteUInt16(2);
					extensions.WriteUInt16(pskIndex);
				}
			}
			else
			{
				hello.WriteInt16(handshakeState.negotiatedVersion);
				if (secureRenegotiation)
				{
					extensions.WriteUInt16(65281);
					extensions.WriteUInt16(expectedRenegotiationInfo.Length + 1);
					extensions.WriteByte(expectedRenegotiationInfo.Length);
					extensions.WriteBytes(expectedRenegotiationInfo);
				}
				if (extendedMasterSecretAgreed)
				{
					extensions.WriteBytes(new byte[] { 0, 23, 0, 0 });
				}
				if (suite.IsEcdhKeyExchange())
				{
					extensions.WriteBytes(new byte[] { 0, 11, 0, 2, 1, 0 });
				}
			}
			hello.WriteBytes(handshakeState.ServerRandom);
			hello.WriteByte(handshakeState.sessionId.Length);
			hello.WriteBytes(handshakeState.sessionId);
			hello.WriteUInt16(suite.GetId());
			hello.WriteByte(handshakeState.WriteState.GetCompression());
			if (extensions.GetLength() > 0)
			{
				hello.WriteUInt16(extensions.GetLength());
				hello.WriteBytes(extensions.ToArray());
			}
			await SendHandshakeRecordAsync(hello).ConfigureAwait(false);
			await LogAsync("ServerHello message sent").ConfigureAwait(false);

			if (isTls13)
			{
				isResumption = pskAccepted;
				resumptionMasterSecret = resumedTicket != null ? resumedTicket.ResumptionSecret : null;
				ticketNonce = resumedTicket != null ? resumedTicket.Nonce : null;
				await DeriveHandshakeKeysAsync(false).ConfigureAwait(false);
				await SendEncryptedExtensionsAsync().ConfigureAwait(false);
				if (!pskAccepted)
				{
					await SendCertificateAsync(true).ConfigureAwait(false);
					await SendCertificateVerifyAsync().ConfigureAwait(false);
				}
				await SendFinishedAsync(handshakeState).ConfigureAwait(false);
				return;
			}

			if (cachedSession != null)
			{
				handshakeState.MasterSecret = cachedSession.GetEncodedData();
				handshakeState.ComputeKeyBlock(handshakeState.MasterSecret, handshakeState.ServerClientRandom);
				handshakeState.AssignKeyBlock(handshakeState.ClientServerRandom, handshakeState.ServerClientRandom);
				await SendChangeCipherSpecAsync().ConfigureAwait(false);
				handshakeState.WriteState.Activate();
				await SendFinishedAsync(handshakeState).ConfigureAwait(false);
				return;
			}

			if (!suite.IsAnonymous())
			{
				await SendCertificateAsync(false).ConfigureAwait(false);
			}
			if (suite.GetKeyExchange() == TlsKeyDerivation.KeyExchangeDheRsa || suite.GetKeyExchange() == TlsKeyDerivation.KeyExchangeDheDss || suite.GetKeyExchange() == TlsKeyDerivation.KeyExchangeDhAnon)
			{
				await SendDhServerKeyExchangeAsync().ConfigureAwait(false);
			}
			else if (suite.IsEcdhKeyExchange() && !suite.IsStaticEcdh())
			{
				await SendEcdhServerKeyExchangeAsync().ConfigureAwait(false);
			}
			await SendHandshakeRecordAsync(NewHandshakeMessage(14)).ConfigureAwait(false);
			await LogAsync("ServerHelloDone message sent").ConfigureAwait(false);
		}

		// ---- ICancellationProvider and ISshSession ----

		public CancellationToken GetCancellationToken()
		{
			ICancellationProvider provider = context as ICancellationProvider;
			return provider != null ? provider.GetCancellationToken() : CancellationToken.None;
		}

		/// <summary>Whether the handshake has ended in a connection.</summary>
		public bool IsAuthenticated() { return connectionPhase == ExtendedOptionId; }

		/// <summary>Application data received and not yet read: up to count bytes into data, the count read.</summary>
		public int ReadBytes(byte[] data, int offset, int count)
		{
			lock (receivedData)
			{
				int read = Math.Min(count, receivedData.GetRemaining());
				receivedData.ReadBytes(data, offset, read);
				return read;
			}
		}

		public Task SendBytesAsync(byte[] buffer, int offset, int count) { return WriteRecordAsync(buffer, offset, count, 0); }

		public async Task SendPacketAsync(byte[] buffer, int offset, int count, int timeout)
		{
			this.timeout = timeout;
			await WriteRecordAsync(buffer, offset, count, 0).ConfigureAwait(false);
		}

		public object GetSessionData() { return sessionData ?? sessionState; }
		public object GetSessionState() { return handshakeState; }

		/// <summary>The agreed version, cipher suite, application protocol and user of the connection.</summary>
		public Hashtable GetSessionProperties()
		{
			Hashtable properties = new Hashtable();
			if (handshakeState != null)
			{
				properties["Protocol"] = VersionName(handshakeState.negotiatedVersion);
				properties["CipherSuite"] = handshakeState.WriteState.CipherSuite != null ? handshakeState.WriteState.CipherSuite.ToString() : "";
			}
			properties["ApplicationProtocol"] = selectedApplicationProtocol;
			properties["UserName"] = userName;
			return properties;
		}

		/// <summary>Takes the transport stream the records go over and waits for a ClientHello.</summary>
		public Task AttachStreamAsync(IAsyncStreamWriter context)
		{
			stream = context;
			handoff = new StreamHandoff(context);
			connectionPhase = WaitingForHelloPhase;
			return Task.CompletedTask;
		}

		public void SetUserName(string value) { userName = value ?? ""; }
		public void SetHostName(string value) { serverName = value ?? ""; }
		public void SetCompression(bool value) { compression = value; }
		public void SetDefaultFile(CertificateHandle value) { certificate = value; }
		public void SetSessionData(object value) { sessionData = value; }
		public void SetTimeout(int value) { timeout = value; }

		/// <summary>Takes the session cache sessions are resumed from.</summary>
		public void ApplyOptions(SecurityOptions value) { sessionCache = value; }

		public void SetKeepAlive(bool value) { keepAlive = value; }

		/// <summary>Strict mode agrees TLS 1.3 only.</summary>
		public void SetStrictMode(bool value) { protocolMode = value ? Tls13OnlyMode : 0; }

		public void SetPassphrase(string value) { passphrase = value ?? ""; }
		public void SetContext(object value) { context = value; }

		/// <summary>Sends close_notify once and completes the transport stream.</summary>
		public async Task DisconnectAsync()
		{
			await LockedSendAsync().ConfigureAwait(false);
			if (stream != null)
			{
				await stream.CompleteAsync().ConfigureAwait(false);
			}
		}

		public void SetAgentForwarding(bool value) { agentForwarding = value; }
	}
}
