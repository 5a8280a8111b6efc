/*
 * Builds and sends the server-side and client-side handshake messages of a TLS-style exchange:
 * Diffie-Hellman and elliptic-curve key-exchange parameters, encrypted extensions, the encrypted
 * pre-master secret, Finished, and HelloRetryRequest. Each sender fills a Packet from
 * NewHandshakeMessage and hands it to SendHandshakeRecordAsync. That method sets the length,
 * copies the bytes into packetBuffer and seals the record. The senders read and write shared
 * handshakeState, and some leave results in fields such as keyExchangeSignatureAlgorithm and the
 * verify-data fields. LockedSendAsync separately guards a one-time ProcessCodeAsync call with
 * closeLock.
 */
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class ServerHandshake : ICancellationProvider, ISshSession
	{
		private async Task LockedSendAsync()
		{
			// The unlocked check is a fast path; the check is repeated under closeLock because
			// another caller may have set the phase while this one waited, so ProcessCodeAsync(1,
			// 0) runs at most once.
			if (this.connectionPhase == _mhC)
			{
				return;
			}
			await this.closeLock.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
			try
			{
				if (this.connectionPhase != _mhC)
				{
					await this.ProcessCodeAsync(1, 0).ConfigureAwait(continueOnCapturedContext: false);
					this.connectionPhase = _mhC;
				}
			}
			finally
			{
				this.closeLock.Release();
			}
		}

		private async Task SendDhServerKeyExchangeAsync()
		{
			ExtensionSet keyExchange = ExtensionSet.CreateFiniteField();
			// The DH group is sized from the cipher suite's minimum bit count and dhGroupBits
			// before any values are read from it.
			keyExchange.InitializeDhGroup(this.handshakeState.ReadState.CipherSuite.MinDhBits(), this.dhGroupBits, false);
			byte[] prime = ConnectionState.TrimLeadingZeros(keyExchange.GetPrime());
			byte[] generator = keyExchange.GetGenerator();
			byte[] publicValue = ConnectionState.TrimLeadingZeros(keyExchange.GetPublicKey());
			// The extra 6 bytes hold the three 2-byte length prefixes; for a 256-byte prime,
			// 1-byte generator and 256-byte public value the capacity is 519.
			Packet parameters = new Packet(prime.Length + generator.Length + publicValue.Length + 6);
			parameters.WriteUInt16(prime.Length);
			parameters.WriteBytes(prime);
			parameters.WriteUInt16(generator.Length);
			parameters.WriteBytes(generator);
			parameters.WriteUInt16(publicValue.Length);
			parameters.WriteBytes(publicValue);
			byte[] serverParams = parameters.ToArray();
			Packet message = this.NewHandshakeMessage(ServerKeyExchangeType);
			message.WriteBytes(serverParams);
			// Anonymous suites send the parameters unsigned. Otherwise the hash starts as MD5SHA1
			// for RSA and SHA1 for DSA, and under IsTls12OrLater() it starts as sha1 and is raised
			// only for RSA.
			if (!this.handshakeState.ReadState.CipherSuite.IsAnonymous())
			{
				bool isRsa = this.handshakeState.ReadState.CipherSuite.IsRsaAuthenticated();
				string hashName = isRsa ? "MD5SHA1" : "SHA1";
				if (this.handshakeState.IsTls12OrLater())
				{
					string hashAlgorithm = "sha1";
					// ServerKeyExchangeHash 1 gives sha256 and 2 gives sha384. Any other value, or
					// any DSA suite, keeps sha1, so the label becomes for example "sha256-rsa" or
					// "sha1-dsa".
					if (isRsa && this.handshakeState.ServerKeyExchangeHash == 1)
					{
						hashAlgorithm = "sha256";
						hashName = "SHA256";
					}
					if (isRsa && this.handshakeState.ServerKeyExchangeHash == 2)
					{
						hashAlgorithm = "sha384";
						hashName = "SHA384";
					}
					// The algorithm label is written only when IsTls12OrLater() holds; otherwise the
					// signature follows the parameters directly.
					message.WriteBytes(EncodeSignatureAlgorithms(hashAlgorithm + (isRsa ? "-rsa" : "-dsa")));
				}
				// Only the encoded parameter bytes in serverParams are passed for signing,
				// together with the chosen hash name.
				byte[] signature = this.SignKeyExchange(serverParams, hashName);
				message.WriteUInt16(signature.Length);
				message.WriteBytes(signature);
				this.keyExchangeSignatureAlgorithm = this.SignatureAlgorithmName(this.handshakeState.certificate, hashName, false);
			}
			// Stores the key-exchange object on handshakeState; SendEcdhServerKeyExchangeAsync reads it
			// back from the same field.
			this.handshakeState.KeyExchange = keyExchange;
			await this.SendHandshakeRecordAsync(message).ConfigureAwait(continueOnCapturedContext: false);
			await this.LogAsync("ServerKeyExchange message with Diffie-Hellman keys sent").ConfigureAwait(continueOnCapturedContext: false);
		}

		private async Task SendEcdhServerKeyExchangeAsync()
		{
			HandshakeTranscript keyExchange = (HandshakeTranscript)(object)this.handshakeState.KeyExchange;
			// The key pair is generated here, so the public key sent below is fresh for this
			// message.
			keyExchange.GenerateKeyPair();
			byte[] publicKey = keyExchange.GetPublicKey();
			Packet parameters = new Packet();
			// The parameters are a leading byte 3, the 2-byte group, then the public key with a
			// single-byte length, so a public key over 255 bytes would not fit its prefix.
			parameters.WriteByte(3);
			parameters.WriteUInt16(keyExchange.GetGroup());
			parameters.WriteByte(publicKey.Length);
			parameters.WriteBytes(publicKey);
			byte[] serverParams = parameters.ToArray();
			Packet message = this.NewHandshakeMessage(ServerKeyExchangeType);
			message.WriteBytes(serverParams);
			if (!this.handshakeState.ReadState.CipherSuite.IsAnonymous())
			{
				// MD5SHA1 is kept only when IsTls12OrLater() is false; otherwise the wHc value selects the
				// hash, with SHA-1 as the default.
				string hashName = "MD5SHA1";
				if (this.handshakeState.IsTls12OrLater())
				{
					int hashAlgorithm;
					int signatureAlgorithm;
					if (this.handshakeState.ServerKeyExchangeHash == 1)
					{
						hashAlgorithm = 4;
						hashName = "sha256";
					}
					else if (this.handshakeState.ServerKeyExchangeHash == 2)
					{
						hashAlgorithm = 5;
						hashName = "sha384";
					}
					else
					{
						hashAlgorithm = 2;
						hashName = "sha1";
					}
					// Suites whose GetKeyExchange() is 11 write signature byte 3 and all others
					// write 1. That byte follows the hash byte (4, 5 or 2), which matches the hash
					// name chosen alongside it.
					if (this.handshakeState.ReadState.CipherSuite.GetKeyExchange() == 11)
					{
						signatureAlgorithm = 3;
					}
					else
					{
						signatureAlgorithm = 1;
					}
					message.WriteByte(hashAlgorithm);
					message.WriteByte(signatureAlgorithm);
				}
				byte[] signature = this.SignKeyExchange(serverParams, hashName);
				message.WriteUInt16(signature.Length);
				message.WriteBytes(signature);
				this.keyExchangeSignatureAlgorithm = this.SignatureAlgorithmName(this.handshakeState.certificate, hashName, false);
			}
			await this.SendHandshakeRecordAsync(message).ConfigureAwait(continueOnCapturedContext: false);
			await this.LogAsync("ServerKeyExchange message with Elliptic Curve Diffie-Hellman keys sent").ConfigureAwait(continueOnCapturedContext: false);
		}

		private async Task SendEncryptedExtensionsAsync()
		{
			// The extension list may be empty, and it is still encoded and sent. Only accepted
			// early data adds extension 42.
			Packet message = this.NewHandshakeMessage(8);
			ExtensionList extensions = new ExtensionList();
			if (this.earlyDataAccepted)
			{
				extensions.Add(new TlsExtension(42, LicenseChecker._gtC));
			}
			message.WriteBytes(extensions.Encode());
			await this.SendHandshakeRecordAsync(message).ConfigureAwait(continueOnCapturedContext: false);
			await this.LogAsync("Encrypted Extensions message sent").ConfigureAwait(continueOnCapturedContext: false);
		}

		private async Task SendClientKeyExchangeAsync()
		{
			// The buffer holds PreMasterSecretLength random bytes before its first two are
			// replaced by the version.
			byte[] premasterSecret = CipherTransform.RandomBytes(PreMasterSecretLength);
			// The first two bytes of the secret are overwritten with clientVersion, high byte first; for
			// 0x0303 they become 3 and 3.
			premasterSecret[0] = (byte)(this.handshakeState.clientVersion >> 8);
			premasterSecret[1] = (byte)(this.handshakeState.clientVersion & 255);
			Packet message = this.NewHandshakeMessage(16);
			// Encryption uses handshakeState, so the version bytes must be in place before this
			// call.
			byte[] encrypted = this.handshakeState.EncryptPreMasterSecret(premasterSecret);
			// The 2-byte length prefix on the encrypted secret is written only when IsTls10OrLater() holds.
			if (this.handshakeState.IsTls10OrLater())
			{
				message.WriteUInt16(encrypted.Length);
			}
			message.WriteBytes(encrypted);
			await this.SendHandshakeRecordAsync(message).ConfigureAwait(continueOnCapturedContext: false);
			await this.LogAsync("ClientKeyExchange message with encrypted pre-master-secret sent").ConfigureAwait(continueOnCapturedContext: false);
			await this.ApplyPreMasterSecretAsync(premasterSecret).ConfigureAwait(continueOnCapturedContext: false);
			// WipeSecret runs only after the secret has been sent and passed to ApplyPreMasterSecretAsync, since both still
			// need its bytes.
			this.WipeSecret(premasterSecret);
		}

		private async Task SendFinishedAsync(ConnectionState session)
		{
			byte[] finishedLabel = session.FinishedLabel(true);
			Packet writer = this.NewHandshakeMessage(_mhC);
			if (this.IsClient())
			{
				// The computed verify data is both sent and kept. A client keeps it in
				// expectedRenegotiationInfo and a server keeps it in serverVerifyData.
				this.expectedRenegotiationInfo = await this.CalculateVerifyDataAsync(session, finishedLabel, true).ConfigureAwait(continueOnCapturedContext: false);
				writer.WriteBytes(this.expectedRenegotiationInfo);
			}
			else
			{
				this.serverVerifyData = await this.CalculateVerifyDataAsync(session, finishedLabel, true).ConfigureAwait(continueOnCapturedContext: false);
				writer.WriteBytes(this.serverVerifyData);
			}
			await this.SendHandshakeRecordAsync(writer).ConfigureAwait(continueOnCapturedContext: false);
			await this.LogAsync("Finished message sent").ConfigureAwait(continueOnCapturedContext: false);
		}

		private async Task SendHandshakeRecordAsync(Packet message)
		{
			// The length must be set before the bytes are copied into packetBuffer, so the copy
			// matches what is sent. Record type 22 carries the negotiated version.
			this.SetMessageLength(message);
			this.packetBuffer.WriteRaw(message.GetBuffer());
			await this.SendSealedRecordAsync(22, this.handshakeState.negotiatedVersion, message).ConfigureAwait(continueOnCapturedContext: false);
		}

		private async Task SendHelloRetryRequestAsync(ConnectionState session, int cipherSuite, int namedGroup)
		{
			Packet message = this.NewHandshakeMessage(2);
			// 771 is 0x0303, written as the 2-byte version field ahead of the fixed random.
			message.WriteUInt16(771);
			message.WriteBytes(TlsKeyConstants.HelloRetryRequestRandom);
			// The session id is echoed with a single-byte length, so it must not exceed 255 bytes.
			message.WriteByte(session.sessionId.Length);
			message.WriteBytes(session.sessionId);
			message.WriteUInt16(cipherSuite);
			message.WriteByte(session.ReadState.GetCompression());
			Packet extensions = new Packet();
			// Each extension is written as a 2-byte type, a 2-byte length of 2 and a 2-byte value.
			// The two extensions total 12 bytes, which the length prefix written below records.
			extensions.WriteUInt16(51);
			extensions.WriteUInt16(2);
			extensions.WriteUInt16(namedGroup);
			extensions.WriteUInt16(43);
			extensions.WriteUInt16(2);
			extensions.WriteInt16(session.negotiatedVersion);
			message.WriteUInt16(extensions.GetLength());
			message.WriteBytes(extensions.ToArray());
			await this.SendHandshakeRecordAsync(message).ConfigureAwait(continueOnCapturedContext: false);
			await this.LogAsync("HelloRetryRequest message sent").ConfigureAwait(continueOnCapturedContext: false);
			// The flag is set only after the send completes, so if sending throws, helloRetrySent
			// stays false.
			session.helloRetrySent = true;
		}
	}
}
