/*
 * Checks the server's key-exchange reply during the SSH handshake and sends terminal size changes
 * on an open channel. VerifyKexReplyAsync decides whether to accept the server host key, or on a
 * re-key confirms that it has not changed. It then reads the server's share for the chosen
 * exchange group and checks the host-key signature over the exchange data. Only after that does it
 * send its reply and, on the first exchange only, continue to service setup.
 */
using System;
using System.Collections;
using System.Threading.Tasks;

namespace FileTransfer {
	internal partial class SshSession3 : SshSessionBase {
		/// <summary>
		/// Builds an SSH channel request (message 98) of type "window-change" with want-reply
		/// always false. The wantReply argument only chooses which pair of fields carries the
		/// values: false puts columns and attempt in the first two fields, true puts them in the
		/// last two, and the unused pair is zero.
		/// </summary>
		private async Task UpdateTerminalSizeAsync(SshChannel2 channel, bool wantReply, int columns, int attempt) {
			// This value is used only in the log messages.
			int channelId = channel.GetLocalWindow();
			await SendMessageAsync("Attempting to update terminal size for channel [" + channelId.ToString() + "].").ConfigureAwait(continueOnCapturedContext: false);
			Packet packet = ToPacket(98);
			packet.WriteUInt32(channel.GetRecipientChannel());
			packet.WriteString("window-change");
			packet.WriteBoolean(false);
			packet.WriteUInt32(wantReply ? 0 : columns);
			packet.WriteUInt32(wantReply ? 0 : attempt);
			packet.WriteUInt32(wantReply ? columns : 0);
			packet.WriteUInt32(wantReply ? attempt : 0);
			await SendPacketInternalAsync(packet).ConfigureAwait(continueOnCapturedContext: false);
			await SendMessageAsync("Successfully update terminal size for channel [" + channelId.ToString() + "].").ConfigureAwait(continueOnCapturedContext: false);
		}

		private async Task VerifyKexReplyAsync(Packet response) {
			await SendMessageAsync("Verifying server's Diffie-Hellman key exchange response.").ConfigureAwait(continueOnCapturedContext: false);
			byte[] hostKeyBlob = response.ReadBytes();
			SetHostKey(hostKeyBlob);
			byte[] caKey = LicenseChecker.EmptyBytes;
			bool caValid = false;
			string hostKeyName = "";
			string hostKeyFormat = "";
			CertificateHandle hostKeyInfo = null;
			// For the OpenSSH RSA certificate type, the blob is parsed into extensions, which
			// supply the bare host key, a CA key and a "Result" flag used for CA acceptance below.
			if (StringHelper.EqualsIgnoreCase(ClientVersion, "ssh-rsa-cert-v01@openssh.com"))
			{
				Hashtable extensions = await ParseExtensionsAsync(hostKeyBlob).ConfigureAwait(continueOnCapturedContext: false);
				hostKeyInfo = new CertificateHandle(10, (byte[])CollectionHelper.GetValue(extensions, "HostKey"), "", "");
				caKey = (byte[])CollectionHelper.GetValue(extensions, "CAKey");
				caValid = StringHelper.EqualsIgnoreCase("true", (string)CollectionHelper.GetValue(extensions, "Result"));
			}
			else
			{
				if (IsX509HostKeyAlgorithm(ClientVersion))
				{
					hostKeyInfo = new CertificateHandle(hostKeyBlob);
					hostKeyName = hostKeyInfo.GetName();
					hostKeyFormat = hostKeyInfo.GetIssuer();
				}
				else
				{
					hostKeyInfo = new CertificateHandle(10, hostKeyBlob, "", "");
				}
			}
			// A null hostCertificate means this is the first exchange and the key must be
			// accepted. Otherwise this is a re-key and the key must match the one already stored.
			if (hostCertificate == null)
			{
				hostCertificate = hostKeyInfo;
				// The decision is kept in a one-element array so that UploadChunkAsync can change
				// it, and the value is read back afterwards. It starts as certificateEnabled and
				// is overridden when a pinned certificate and the received key both expose key
				// material.
				bool[] accepted = new bool[1] { certificateEnabled };
				if (certificate != null)
				{
					KeyMaterial expectedKey = certificate.GetKeyMaterial();
					KeyMaterial receivedKey = hostCertificate.GetKeyMaterial();
					if (expectedKey != null && receivedKey != null)
					{
						accepted[0] = expectedKey.Equals(receivedKey);
					}
				}
				// When minLogLevel is 0 the fingerprint stays colon-separated hex. Otherwise the
				// colons are removed and the bytes are Base64-encoded, for example "ab:cd" becomes
				// bytes AB CD and then "q80=".
				string fingerprint = ((minLogLevel == 0) ? hostCertificate.GetFingerprint(GetSignatureHashAlgorithm()) : StringHelper.EncodeBase64(StringHelper.HexToBytes(hostCertificate.GetFingerprint(GetSignatureHashAlgorithm()).Replace(":", ""))));
				if (clientVersion != null && clientVersion.Length > 0)
				{
					// A comma-separated list of trusted fingerprints. Each entry may match in hex
					// or Base64 form, and the loop stops at the first match.
					string[] trustedFingerprints = StringHelper.Split(clientVersion, ",", true, false);
					if (trustedFingerprints != null && trustedFingerprints.Length > 0)
					{
						for (int i = 0; !accepted[0] && i < trustedFingerprints.Length; i++)
						{
							if (StringHelper.EqualsIgnoreCase(trustedFingerprints[i], hostCertificate.GetFingerprint(GetSignatureHashAlgorithm())) || StringHelper.EqualsIgnoreCase(trustedFingerprints[i], StringHelper.EncodeBase64(StringHelper.HexToBytes(hostCertificate.GetFingerprint(GetSignatureHashAlgorithm()).Replace(":", "")))))
							{
								accepted[0] = true;
							}
						}
						if (!accepted[0])
						{
							// If nothing matched with the configured hash, the other two hash
							// names are tried in order. The configured hash is skipped, and the
							// search stops at the first match.
							string[] hashNames = new string[3] { "SHA256", "SHA1", "MD5" };
							for (int h = 0; h < hashNames.Length; h++)
							{
								if (!StringHelper.EqualsIgnoreCase(hashNames[h], GetSignatureHashAlgorithm()))
								{
									for (int j = 0; !accepted[0] && j < trustedFingerprints.Length; j++)
									{
										if (StringHelper.EqualsIgnoreCase(trustedFingerprints[j], hostCertificate.GetFingerprint(hashNames[h])) || StringHelper.EqualsIgnoreCase(trustedFingerprints[j], StringHelper.EncodeBase64(StringHelper.HexToBytes(hostCertificate.GetFingerprint(hashNames[h]).Replace(":", "")))))
										{
											accepted[0] = true;
										}
									}
									if (accepted[0])
									{
										break;
									}
								}
							}
						}
					}
				}
				// CA acceptance needs all of the following: a "true" Result, a non-empty CA key,
				// and a signatureAlgorithm whose decoded key equals the CA key byte for byte.
				if (!accepted[0] && caValid && caKey.Length != 0 && !StringHelper.IsNullOrEmpty(signatureAlgorithm) && StringHelper.BytesEqual(caKey, DecodeKeyLine(signatureAlgorithm, null)))
				{
					accepted[0] = true;
				}
				string certificateStatus = "";
				if (IsX509HostKeyAlgorithm(ClientVersion))
				{
					string[] certificateNames = new string[1];
					string[] certificateErrors = new string[1];
					uint verifyResult = 0u;
					try
					{
						verifyResult = await CertificateBuilder.VerifyHostKeyAsync(hostCertificate, "", "", "", 0, certificateNames, certificateErrors).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Exception)
					{
						verifyResult = uint.MaxValue;
					}
					// When the X.509 host key algorithm is in use, this result replaces every
					// earlier decision (pinned key, fingerprint list, CA match). If
					// VerifyHostKeyAsync throws, the key is rejected.
					accepted[0] = verifyResult == 0;
					if (!StringHelper.IsNullOrEmpty(certificateErrors[0]))
					{
						certificateStatus = certificateErrors[0];
					}
					certificateErrors = null;
				}
				// The host key is exposed through serverHostKey only while UploadChunkAsync runs.
				serverHostKey = hostCertificate;
				await UploadChunkAsync(hostKeyBlob, fingerprint, ClientVersion, hostKeyName, hostKeyFormat, certificateStatus, accepted).ConfigureAwait(continueOnCapturedContext: false);
				serverHostKey = null;
				if (!accepted[0])
				{
					throw new SshException(ErrorNotConnected, "Server's host key has been rejected by user.");
				}
			}
			else
			{
				await SendMessageAsync("Verifying that server's host key matches original.").ConfigureAwait(continueOnCapturedContext: false);
				// If either side has no key material, keysMatch stays false and the re-key fails.
				KeyMaterial receivedKey = hostKeyInfo.GetKeyMaterial();
				KeyMaterial originalKey = hostCertificate.GetKeyMaterial();
				bool keysMatch = false;
				if (receivedKey != null && originalKey != null)
				{
					keysMatch = receivedKey.Equals(originalKey);
				}
				if (!keysMatch)
				{
					throw new SshException(ErrorNotConnected, "Server's host key was different during key renegotiation.");
				}
				await SendMessageAsync("Verified server's host key matched original.").ConfigureAwait(continueOnCapturedContext: false);
			}
			// The server's share is read according to the exchange group. ECDH takes the raw
			// point, and classic Diffie-Hellman takes a positive big integer built with sign 1.
			if (SshAlgorithmLists.IsEcdhKex(GroupName))
			{
				SetHostKeyBytes(response.ReadBytes());
			}
			else if (SshAlgorithmLists.IsMlKemKex(GroupName))
			{
				// The hybrid blob is split into its first 1088 bytes (ciphertext) and the next 32
				// bytes (ECDH key). A shorter blob makes Array.Copy throw.
				EmptySecretA = response.ReadBytes();
				byte[] cipherText = new byte[1088];
				byte[] ecdhKey = new byte[32];
				Array.Copy(EmptySecretA, 0, cipherText, 0, 1088);
				Array.Copy(EmptySecretA, 1088, ecdhKey, 0, 32);
				SetHostKeyBytes(ecdhKey);
				try
				{
					// If decapsulation fails, ChallengeData is left empty instead of the exception
					// being raised.
					ChallengeData = CipherTransform.Decapsulate(EmptyIvB, cipherText);
				}
				catch (Exception)
				{
					ChallengeData = LicenseChecker.EmptyBytes;
				}
			}
			else
			{
				SetOutboundHandler(new BigNumber(1, response.ReadBytes()));
			}
			byte[] signature = response.ReadBytes();
			await SendNewKeysAsync().ConfigureAwait(continueOnCapturedContext: false);
			// A certificate-type host key is checked here as a plain "ssh-rsa" signature.
			string algorithm = (ClientVersion.Equals("ssh-rsa-cert-v01@openssh.com") ? "ssh-rsa" : ClientVersion);
			CertificateHandle hostKey = hostCertificate;
			byte[] exchangeData = await ReadDataAsync().ConfigureAwait(continueOnCapturedContext: false);
			// The signature is checked against the host key that was accepted or stored before,
			// not the newly parsed one.
			if (!VerifySignature(hostKey, algorithm, signature, exchangeData))
			{
				throw new SshException(ErrorAlreadyConnected, "Cannot verify server host key.");
			}
			await SendMessageAsync("Diffie-Hellman key exchange complete. Calculating key sets.").ConfigureAwait(continueOnCapturedContext: false);
			await SendKexReplyAsync().ConfigureAwait(continueOnCapturedContext: false);
			// During re-keying, the service request has already been made, so it is skipped.
			if (!IsRekeying)
			{
				await HandleServiceAsync().ConfigureAwait(continueOnCapturedContext: false);
			}
		}
	}
}
