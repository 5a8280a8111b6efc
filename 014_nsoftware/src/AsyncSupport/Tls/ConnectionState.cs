using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace FileTransfer
{
	/// <summary>
	/// One direction of a TLS connection: its cipher suite, compression, keys and record sequence
	/// number. Until Activate records go out in the clear; after it they are sealed with the keys.
	/// </summary>
	internal class RecordState
	{
		private TlsKeyDerivation suite;
		private int compression;
		private bool active;
		private long sequence;
		internal byte[] key = LicenseChecker.DefaultValue;
		internal byte[] iv = LicenseChecker.DefaultValue;
		internal byte[] macKey = LicenseChecker.DefaultValue;
		/// <summary>The version whose record format applies: 772 seals TLS 1.3 records, all of which carry 0x0303.</summary>
		internal short version;

		public TlsKeyDerivation CipherSuite { get { return suite; } }
		public void SetCipherSuite(TlsKeyDerivation value) { suite = value; }
		public void SetCompression(int method) { compression = method; }
		public int GetCompression() { return compression; }
		public bool IsActive() { return active; }

		/// <summary>Starts sealing records with the keys set, from sequence number 0.</summary>
		public void Activate()
		{
			active = true;
			sequence = 0;
		}

		/// <summary>
		/// A whole record (5-byte header and fragment) of the content. Sealed, a TLS 1.3 record hides
		/// its type as application data (23); a TLS 1.2 AEAD record carries the explicit nonce or, for
		/// ChaCha20-Poly1305, none; a CBC record its MAC, padding and, from TLS 1.1, an explicit IV.
		/// </summary>
		public byte[] SealRecord(int contentType, short recordVersion, byte[] data, int offset, int count)
		{
			byte[] fragment;
			int outerType = contentType;
			if (!active)
			{
				fragment = data.AsSpan(offset, count).ToArray();
			}
			else if (version == 772)
			{
				byte[] inner = new byte[count + 1];
				Buffer.BlockCopy(data, offset, inner, 0, count);
				inner[count] = (byte)contentType;
				outerType = 23;
				byte[] header = Header(23, 0x0303, inner.Length + 16);
				fragment = Aead(NonceFromIv(), header, inner);
			}
			else if (suite.GetCipher() == TlsKeyDerivation.CipherAesCbc)
			{
				fragment = SealCbc(contentType, recordVersion, data, offset, count);
			}
			else
			{
				byte[] additional = new byte[13];
				WriteSequence(additional);
				Buffer.BlockCopy(Header(contentType, recordVersion, count), 0, additional, 8, 5);
				byte[] plain = data.AsSpan(offset, count).ToArray();
				if (suite.GetCipher() == TlsKeyDerivation.CipherAesGcm)
				{
					byte[] nonce = new byte[12];
					Buffer.BlockCopy(iv, 0, nonce, 0, 4);
					WriteSequence(nonce.AsSpan(4));
					byte[] sealedData = Aead(nonce, additional, plain);
					fragment = new byte[8 + sealedData.Length];
					Buffer.BlockCopy(nonce, 4, fragment, 0, 8);
					Buffer.BlockCopy(sealedData, 0, fragment, 8, sealedData.Length);
				}
				else
				{
					fragment = Aead(NonceFromIv(), additional, plain);
				}
			}
			if (active)
			{
				sequence++;
			}
			byte[] record = new byte[5 + fragment.Length];
			Buffer.BlockCopy(Header(outerType, version == 772 ? (short)0x0303 : recordVersion, fragment.Length), 0, record, 0, 5);
			Buffer.BlockCopy(fragment, 0, record, 5, fragment.Length);
			return record;
		}

		private static byte[] Header(int type, int recordVersion, int length)
		{
			return new byte[] { (byte)type, (byte)(recordVersion >> 8), (byte)recordVersion, (byte)(length >> 8), (byte)length };
		}

		private void WriteSequence(Span<byte> target)
		{
			for (int i = 0; i < 8; i++)
			{
				target[i] = (byte)(sequence >> (56 - 8 * i));
			}
		}

		/// <summary>The per-record nonce of TLS 1.3 and ChaCha20-Poly1305: the IV xor the sequence number.</summary>
		private byte[] NonceFromIv()
		{
			byte[] nonce = (byte[])iv.Clone();
			for (int i = 0; i < 8; i++)
			{
				nonce[nonce.Length - 1 - i] ^= (byte)(sequence >> (8 * i));
			}
			return nonce;
		}

		/// <summary>Ciphertext followed by the 16-byte tag.</summary>
		private byte[] Aead(byte[] nonce, byte[] additional, byte[] plain)
		{
			byte[] output = new byte[plain.Length + 16];
			Span<byte> tag = output.AsSpan(plain.Length);
			if (suite.GetCipher() == TlsKeyDerivation.CipherChaCha20Poly1305)
			{
				using (ChaCha20Poly1305 cipher = new ChaCha20Poly1305(key))
				{
					cipher.Encrypt(nonce, plain, output.AsSpan(0, plain.Length), tag, additional);
				}
			}
			else
			{
				using (System.Security.Cryptography.AesGcm cipher = new System.Security.Cryptography.AesGcm(key, 16))
				{
					cipher.Encrypt(nonce, plain, output.AsSpan(0, plain.Length), tag, additional);
				}
			}
			return output;
		}

		/// <summary>MAC-then-encrypt (RFC 5246 section 6.2.3.2); TLS 1.0 chains the IV from the last record.</summary>
		private byte[] SealCbc(int contentType, short recordVersion, byte[] data, int offset, int count)
		{
			if (recordVersion < 769)
			{
				throw new SshException(HandshakeAlerts.ErrorProtocolVersion, "SSL 3.0 records are not supported.");
			}
			byte[] macInput = new byte[13 + count];
			WriteSequence(macInput);
			Buffer.BlockCopy(Header(contentType, recordVersion, count), 0, macInput, 8, 5);
			Buffer.BlockCopy(data, offset, macInput, 13, count);
			byte[] mac = CryptographicOperations.HmacData(suite.GetMacHashId() == TlsKeyDerivation.HashSha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256, macKey, macInput);
			int padding = 16 - (count + mac.Length) % 16;
			byte[] plain = new byte[count + mac.Length + padding];
			Buffer.BlockCopy(data, offset, plain, 0, count);
			Buffer.BlockCopy(mac, 0, plain, count, mac.Length);
			for (int i = count + mac.Length; i < plain.Length; i++)
			{
				plain[i] = (byte)(padding - 1);
			}
			bool explicitIv = recordVersion >= 770;
			byte[] recordIv = explicitIv ? RandomNumberGenerator.GetBytes(16) : iv;
			byte[] encrypted;
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				encrypted = aes.EncryptCbc(plain, recordIv, PaddingMode.None);
			}
			if (!explicitIv)
			{
				iv = encrypted.AsSpan(encrypted.Length - 16).ToArray();
				return encrypted;
			}
			byte[] fragment = new byte[16 + encrypted.Length];
			Buffer.BlockCopy(recordIv, 0, fragment, 0, 16);
			Buffer.BlockCopy(encrypted, 0, fragment, 16, encrypted.Length);
			return fragment;
		}

		internal void CopyFrom(RecordState other)
		{
			suite = other.suite;
			compression = other.compression;
			active = other.active;
			sequence = other.sequence;
			key = other.key;
			iv = other.iv;
			macKey = other.macKey;
			version = other.version;
		}
	}

	/// <summary>
	/// The security state of one TLS connection being negotiated or in use: versions, randoms,
	/// session id, certificate, key exchange, secrets and the read and write record states. The
	/// server reads what the client writes, so a server's read state takes the client's keys.
	/// </summary>
	internal class ConnectionState
	{
		private static readonly byte[] ClientFinishedLabel = Encoding.ASCII.GetBytes("client finished");
		private static readonly byte[] ServerFinishedLabel = Encoding.ASCII.GetBytes("server finished");
		private static readonly byte[] MasterSecretLabel = Encoding.ASCII.GetBytes("master secret");
		private static readonly byte[] ExtendedMasterSecretLabel = Encoding.ASCII.GetBytes("extended master secret");
		private static readonly byte[] KeyExpansionLabel = Encoding.ASCII.GetBytes("key expansion");

		/// <summary>Whether this end is the server.</summary>
		public bool isServer;
		/// <summary>The version the client offered (legacy_version).</summary>
		public short clientVersion;
		/// <summary>The version agreed.</summary>
		public short negotiatedVersion;
		public byte[] ClientRandom = LicenseChecker.DefaultValue;
		/// <summary>The server random; a new state gets a fresh one.</summary>
		public byte[] ServerRandom = RandomNumberGenerator.GetBytes(32);
		public byte[] sessionId = LicenseChecker.DefaultValue;
		public CertificateHandle certificate;
		public ExtensionSet KeyExchange;
		public RecordState ReadState = new RecordState();
		public RecordState WriteState = new RecordState();
		public bool helloRetrySent;
		public byte[] MasterSecret = LicenseChecker.DefaultValue;
		/// <summary>The TLS 1.2 pre-master secret.</summary>
		public byte[] PreMasterSecret = LicenseChecker.DefaultValue;
		/// <summary>Hash of the TLS 1.2 ServerKeyExchange signature: 0 SHA-1, 1 SHA-256, 2 SHA-384.</summary>
		public int ServerKeyExchangeHash = 1;
		public int peerSignatureScheme;
		public int ourSignatureScheme;
		public byte[] PreSharedKey;
		public byte[] ClientEarlyKey;
		public byte[] ClientEarlyIv;
		public byte[] ClientHandshakeKey;
		public byte[] ClientHandshakeIv;
		public byte[] ClientFinishedKey;
		private byte[] serverFinishedKey;
		private byte[] keyBlock = LicenseChecker.DefaultValue;
		/// <summary>Whether the master secret is the extended one (RFC 7627), made over sessionHash.</summary>
		public bool extendedMasterSecret;
		public byte[] sessionHash = LicenseChecker.DefaultValue;

		public byte[] clientRandom { get { return ClientRandom; } set { ClientRandom = value; } }
		public ExtensionSet keyShare { get { return KeyExchange; } set { KeyExchange = value; } }
		public RecordState readState { get { return ReadState; } }
		public RecordState writeState { get { return WriteState; } }

		/// <summary>client_random + server_random, the seed of the master secret.</summary>
		public byte[] ClientServerRandom { get { return AeadCiphers.BufferHelper.Concat(ClientRandom, ServerRandom); } }
		/// <summary>server_random + client_random, the seed of the key block.</summary>
		public byte[] ServerClientRandom { get { return AeadCiphers.BufferHelper.Concat(ServerRandom, ClientRandom); } }

		/// <summary>Whether the TLS 1.3 handshake applies to the version.</summary>
		public static bool IsSupportedVersion(short version) { return version >= 772; }

		/// <summary>An unsigned big-endian integer without leading zero bytes.</summary>
		public static byte[] TrimLeadingZeros(byte[] value)
		{
			int start = 0;
			while (start < value.Length - 1 && value[start] == 0) start++;
			return value.AsSpan(start).ToArray();
		}

		public bool IsSsl3() { return negotiatedVersion == 768; }
		public bool IsTls13() { return negotiatedVersion == 772; }
		/// <summary>TLS 1.2: the ServerKeyExchange names its signature's hash and algorithm.</summary>
		public bool IsTls12OrLater() { return negotiatedVersion >= 771; }
		/// <summary>From TLS 1.0 the encrypted pre-master secret carries a 2-byte length.</summary>
		public bool IsTls10OrLater() { return negotiatedVersion > 768; }

		private TlsKeyDerivation Suite() { return WriteState.CipherSuite ?? ReadState.CipherSuite; }

		/// <summary>Hash of the handshake transcript: the suite's hash from TLS 1.2, MD5 and SHA-1 joined below it.</summary>
		public byte[] HashTranscript(byte[] transcript)
		{
			if (negotiatedVersion < 771)
			{
				return AeadCiphers.BufferHelper.Concat(MD5.HashData(transcript), SHA1.HashData(transcript));
			}
			return AeadCiphers.CryptoEngine.ComputeHash(Suite().GetHashName(), transcript);
		}

		public byte[] ComputeHash(byte[] transcript) { return HashTranscript(transcript); }

		/// <summary>The Finished label of a side: "SRVR"/"CLNT" in SSL 3.0, "server finished"/"client finished" after.</summary>
		public byte[] FinishedLabel(bool server)
		{
			if (IsSsl3())
			{
				return Encoding.ASCII.GetBytes(server ? "SRVR" : "CLNT");
			}
			return server ? ServerFinishedLabel : ClientFinishedLabel;
		}

		/// <summary>The suite keyed with a side's TLS 1.3 finished key, for its Finished HMAC.</summary>
		public TlsKeyDerivation FinishedMacSuite(bool server)
		{
			return Suite().WithMacKey(server ? serverFinishedKey : ClientFinishedKey);
		}

		/// <summary>Readies both record states for the agreed version once their suites are set.</summary>
		public void Prepare()
		{
			foreach (RecordState state in new RecordState[] { ReadState, WriteState })
			{
				state.version = negotiatedVersion;
				if (state.CipherSuite != null && negotiatedVersion < 771)
				{
					state.CipherSuite.prfHashName = "MD5SHA1";
				}
			}
		}

		/// <summary>TLS 1.3 record states use the agreed version's record format from here on.</summary>
		public void InitializeCiphers() { Prepare(); }

		/// <summary>
		/// The TLS 1.2 master secret from the pre-master secret and client + server random, or, when
		/// extended, from the session hash in place of the randoms.
		/// </summary>
		public void ComputeMasterSecret(byte[] preMasterSecret, byte[] seed)
		{
			if (extendedMasterSecret)
			{
				MasterSecret = TlsPrfFunction.Compute(preMasterSecret, ExtendedMasterSecretLabel, sessionHash, Suite().GetPrfHashName(), 48);
				return;
			}
			MasterSecret = TlsPrfFunction.Compute(preMasterSecret, MasterSecretLabel, seed, Suite().GetPrfHashName(), 48);
		}

		/// <summary>The TLS 1.2 key block from the master secret and server + client random.</summary>
		public void ComputeKeyBlock(byte[] masterSecret, byte[] seed)
		{
			TlsKeyDerivation suite = Suite();
			int length = 2 * (suite.MacLength() + suite.KeyLength() + suite.IvLength());
			keyBlock = TlsPrfFunction.Compute(masterSecret, KeyExpansionLabel, seed, suite.GetPrfHashName(), length);
		}

		/// <summary>
		/// Hands the key block out: client MAC key, server MAC key, client key, server key, client
		/// IV, server IV. The randoms are folded in only by export suites, of which none is offered.
		/// </summary>
		public void AssignKeyBlock(byte[] clientServerRandom, byte[] serverClientRandom)
		{
			TlsKeyDerivation suite = Suite();
			int macLength = suite.MacLength();
			int keyLength = suite.KeyLength();
			int ivLength = suite.IvLength();
			int position = 0;
			byte[] clientMac = Take(ref position, macLength);
			byte[] serverMac = Take(ref position, macLength);
			byte[] clientKey = Take(ref position, keyLength);
			byte[] serverKey = Take(ref position, keyLength);
			byte[] clientIv = Take(ref position, ivLength);
			byte[] serverIv = Take(ref position, ivLength);
			RecordState client = isServer ? ReadState : WriteState;
			RecordState server = isServer ? WriteState : ReadState;
			client.macKey = clientMac;
			client.key = clientKey;
			client.iv = clientIv;
			server.macKey = serverMac;
			server.key = serverKey;
			server.iv = serverIv;
		}

		private byte[] Take(ref int position, int count)
		{
			byte[] part = keyBlock.AsSpan(position, count).ToArray();
			position += count;
			return part;
		}

		public void SetClientKeys(byte[] key, byte[] iv)
		{
			RecordState client = isServer ? ReadState : WriteState;
			client.key = key;
			client.iv = iv;
		}

		public void SetServerKeys(byte[] key, byte[] iv)
		{
			RecordState server = isServer ? WriteState : ReadState;
			server.key = key;
			server.iv = iv;
		}

		public void SetIvs(byte[] clientIv, byte[] serverIv)
		{
			(isServer ? ReadState : WriteState).iv = clientIv;
			(isServer ? WriteState : ReadState).iv = serverIv;
		}

		public void SetFinishedKeys(byte[] clientKey, byte[] serverKey)
		{
			ClientFinishedKey = clientKey;
			serverFinishedKey = serverKey;
		}

		/// <summary>The pre-master secret encrypted to the server certificate's RSA key (PKCS #1 v1.5).</summary>
		public byte[] EncryptPreMasterSecret(byte[] preMasterSecret)
		{
			PreMasterSecret = preMasterSecret;
			using (RSA rsa = certificate.GetX509().GetRSAPublicKey())
			{
				return rsa.Encrypt(preMasterSecret, RSAEncryptionPadding.Pkcs1);
			}
		}

		/// <summary>Takes over another state's values, the record states' included.</summary>
		public void CopyFrom(ConnectionState other)
		{
			isServer = other.isServer;
			clientVersion = other.clientVersion;
			negotiatedVersion = other.negotiatedVersion;
			ClientRandom = other.ClientRandom;
			ServerRandom = other.ServerRandom;
			sessionId = other.sessionId;
			certificate = other.certificate;
			KeyExchange = other.KeyExchange;
			ReadState.CopyFrom(other.ReadState);
			WriteState.CopyFrom(other.WriteState);
			helloRetrySent = other.helloRetrySent;
			MasterSecret = other.MasterSecret;
			PreMasterSecret = other.PreMasterSecret;
			ServerKeyExchangeHash = other.ServerKeyExchangeHash;
			peerSignatureScheme = other.peerSignatureScheme;
			ourSignatureScheme = other.ourSignatureScheme;
			PreSharedKey = other.PreSharedKey;
			ClientEarlyKey = other.ClientEarlyKey;
			ClientEarlyIv = other.ClientEarlyIv;
			ClientHandshakeKey = other.ClientHandshakeKey;
			ClientHandshakeIv = other.ClientHandshakeIv;
			ClientFinishedKey = other.ClientFinishedKey;
			serverFinishedKey = other.serverFinishedKey;
			keyBlock = other.keyBlock;
			extendedMasterSecret = other.extendedMasterSecret;
			sessionHash = other.sessionHash;
		}
	}
}
