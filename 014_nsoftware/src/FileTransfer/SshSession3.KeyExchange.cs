/*
 * Drives the client side of SSH key exchange and channel service start-up. For each negotiated
 * group name it picks a hash algorithm and a key pair, covering classic Diffie-Hellman group
 * exchange, NIST curves or curve25519, and a hybrid ML-KEM 768 plus curve25519 method. It then
 * writes the public value into a message and passes that message to ReadPacketInternalAsync. The
 * new-keys step applies keys through ConfigureInbound and ConfigureOutbound, using session members
 * shared across the partial class such as GroupName, DhEngine and ActiveKeyExchange.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace FileTransfer
{
    internal partial class SshSession3 : SshSessionBase
    {
        /// <summary>
        /// Performs the Diffie-Hellman group exchange with the prime and generator sent by the server.
        /// </summary>
        private async Task DhGroupExchangeRequestAsync(Packet packet)
        {
            // The server's reply carries the prime first and the generator second, so these two
            // reads must stay in this order.
            Prime = new BigNumber(1, packet.ReadBytes());
            Generator = new BigNumber(1, packet.ReadBytes());
            // The prime's bit length sizes the generated key pair and is also reported in the log
            // message below.
            int bits = Prime.BitLength();
            try
            {
                // Only this one group-exchange name selects SHA-256; every other group name
                // reaching this method hashes with SHA1.
                if (GroupName.Equals(SshAlgorithmLists.DhGroupExchangeSha256Kex))
                {
                    DhEngine.SetHashAlgorithm("SHA256");
                }
                else
                {
                    DhEngine.SetHashAlgorithm("SHA1");
                }
                // Element 0 of the returned pair becomes PublicValue and element 1 goes to
                // SetInboundHandler.
                BigNumber[] keys = CipherTransform.GenerateDhKeyPair(Generator, Prime, bits);
                PublicValue = keys[0];
                SetInboundHandler(keys[1]);
            }
            catch (CryptographicException ex)
            {
                // Any cryptographic failure while choosing the hash or generating keys surfaces as
                // SshException code 1034 with the captured error text.
                string message = "Cannot set diffie-hellman group: " + SshException.CaptureErrors(ex);
                throw new SshException(1034, message);
            }
            await SendMessageAsync("Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of " + bits.ToString() + " bits.").ConfigureAwait(false);
            // Message 32 is the group-exchange init, carrying the bytes of SendMacKey.
            packet = ToPacket(32);
            packet.WriteBytes(SendMacKey.ToByteArray());
            await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Applies the server keys after the new key packet was received.
        /// </summary>
        private async Task ReceiveNewKeysAsync()
        {
            await SendMessageAsync("Received new key packet from server. Setting server keys.").ConfigureAwait(false);
            // Outbound configuration is applied only once the server's new-keys message has
            // arrived.
            ConfigureOutbound(ServiceName, ExchangeF, ExchangeK, Password, PrivateKeyData, HostName);
        }

        /// <summary>
        /// Sends the new key packet and applies the client keys.
        /// </summary>
        private async Task SendNewKeysPacketAsync()
        {
            await SendMessageAsync("Sending new key packet to server. Setting client keys.").ConfigureAwait(false);
            // Message 21 is new-keys, and it is passed on before ConfigureInbound switches the
            // client keys.
            await ReadPacketInternalAsync(ToPacket(21), true).ConfigureAwait(false);
            ConfigureInbound(LocalIdentity, SignatureBlob, HostKeyBlob, UserName, IvClientToServer, BannerText);
        }

        /// <summary>
        /// Performs the Diffie-Hellman Group Exchange Sha256 key exchange.
        /// </summary>
        private async Task DhGroupKeyExchangeAsync()
        {
            await SendMessageAsync("Sending Diffie-Hellman Group key exchange initialization request.").ConfigureAwait(false);
            // The limit applies only when LicenseChecker.LimitDhKeySize is set: an InitialWindow
            // of 8192 throws 1034, while 4096 passes.
            if (LicenseChecker.LimitDhKeySize && InitialWindow > 4096)
            {
                throw new SshException(1034, "The DH key size should less than or equal to 4096 bits.");
            }
            Packet packet = ToPacket(34);
            // Message 34 carries the minimum group size (fixed at 1024), then the preferred size
            // (InitialWindow), then the maximum size (MaxWindow), in that order.
            packet.WriteUInt32(1024);
            packet.WriteUInt32(InitialWindow);
            packet.WriteUInt32(MaxWindow);
            await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs the ECDH key exchange
        /// </summary>
        private async Task EcdhKeyExchangeAsync()
        {
            await SendMessageAsync("Sending ECDH key exchange initialization request.").ConfigureAwait(false);
            try
            {
                Packet packet = ToPacket(30);
                // The group name picks a curve index and its hash; for example,
                // "ecdh-sha2-nistp384" gives index 1 with SHA384. If no branch matches,
                // ActiveKeyExchange keeps whatever value it held before.
                if (GroupName.Equals("ecdh-sha2-nistp256") || GroupName.Equals(SshAlgorithmLists.GssNistp256Sha256OidKex))
                {
                    ActiveKeyExchange = CipherTransform.CreateKeyExchange(0);
                    DhEngine.SetHashAlgorithm("SHA256");
                }
                else if (GroupName.Equals("ecdh-sha2-nistp384"))
                {
                    ActiveKeyExchange = CipherTransform.CreateKeyExchange(1);
                    DhEngine.SetHashAlgorithm("SHA384");
                }
                else if (GroupName.Equals("ecdh-sha2-nistp521"))
                {
                    ActiveKeyExchange = CipherTransform.CreateKeyExchange(2);
                    DhEngine.SetHashAlgorithm("SHA512");
                }
                else if (GroupName.Equals("curve25519-sha256") || GroupName.Equals("curve25519-sha256@libssh.org") || GroupName.Equals(SshAlgorithmLists.GssCurve25519Sha256OidKex))
                {
                    ActiveKeyExchange = CipherTransform.CreateKeyExchange(5);
                    DhEngine.SetHashAlgorithm("SHA256");
                }
                byte[] publicKey;
                // Curve25519 methods take the raw PublicKey property, while the NIST curves take
                // the encoding from GetPublicKey(false).
                if (GroupName.Equals("curve25519-sha256") || GroupName.Equals("curve25519-sha256@libssh.org") || GroupName.Equals(SshAlgorithmLists.GssCurve25519Sha256OidKex))
                {
                    publicKey = ActiveKeyExchange.PublicKey;
                }
                else
                {
                    publicKey = ActiveKeyExchange.GetPublicKey(false);
                }
                SetSessionIdentifier(publicKey);
                // GSS methods only record the session identifier here; the packet is built but
                // never passed on.
                if (!SshAlgorithmLists.IsGssKex(GroupName))
                {
                    packet.WriteBytes(publicKey);
                    await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
                }
            }
            catch (CryptographicException ex)
            {
                // Crypto failures in the ECDH setup are reported with ErrorProtocol rather than
                // 1034.
                throw new SshException(ErrorProtocol, SshException.CaptureErrors(ex));
            }
        }

        /// <summary>
        /// Performs the Post Quantum Traditional key exchange.
        /// </summary>
        private async Task PostQuantumKeyExchangeAsync()
        {
            await SendMessageAsync("Sending Post-Quantum Traditional key exchange initialization request.").ConfigureAwait(false);
            try
            {
                Packet packet = ToPacket(30);
                // Only this name generates fresh keys; any other name reuses the earlier EmptyIvA
                // and ActiveKeyExchange values.
                if (GroupName.Equals("mlkem768x25519-sha256"))
                {
                    ActiveKeyExchange = CipherTransform.CreateKeyExchange(5);
                    DhEngine.SetHashAlgorithm("SHA256");
                    byte[][] keyPair = CipherTransform.GenerateMlKemKeyPair(768);
                    EmptyIvB = keyPair[0];
                    EmptyIvA = keyPair[1];
                }
                // The payload is EmptyIvA followed by the curve public key. For example, a
                // 1184-byte EmptyIvA and a 32-byte key give 1216 bytes, with the key starting at
                // offset 1184.
                EmptyMacB = new byte[EmptyIvA.Length + ActiveKeyExchange.PublicKey.Length];
                Array.Copy(EmptyIvA, 0, EmptyMacB, 0, EmptyIvA.Length);
                Array.Copy(ActiveKeyExchange.PublicKey, 0, EmptyMacB, EmptyIvA.Length, ActiveKeyExchange.PublicKey.Length);
                // The session identifier is set from the curve public key alone, not from the
                // combined payload.
                SetSessionIdentifier(ActiveKeyExchange.PublicKey);
                packet.WriteBytes(EmptyMacB);
                await ReadPacketInternalAsync(packet, true).ConfigureAwait(false);
            }
            catch (CryptographicException ex)
            {
                throw new SshException(ErrorProtocol, SshException.CaptureErrors(ex));
            }
        }

        /// <summary>
        /// Resets the session and requests the connection service again.
        /// </summary>
        private async Task ReconnectAsync()
        {
            // The steps run in a fixed order: session data and host certificate are cleared and
            // the state reset, then transport starts. Authentication for "ssh-connection" follows,
            // and MarkReady runs only after every earlier await succeeds.
            ClearSession();
            hostCertificate = null;
            SetState(LicenseChecker.InitialState);
            await StartTransportAsync(true).ConfigureAwait(false);
            // Base flags are set only when they are not already present.
            if (!HasBaseFlags())
            {
                await SetBaseFlagsAsync(true, true).ConfigureAwait(false);
            }
            await ResetBaseAsync().ConfigureAwait(false);
            await SendAuthRequestAsync("ssh-connection").ConfigureAwait(false);
            MarkReady();
        }

        /// <summary>
        /// Starts an SSH service.
        /// </summary>
        /// <remarks>
        /// Starts the service indicated by <paramref name="service"/> on <paramref name="channel"/>. 
        /// The <paramref name="subsystem"/> parameter is sent as the argument of the request; when <paramref name="service"/> is "subsystem" it names the subsystem.
        /// </remarks>
        private async Task StartServiceAsync(string service, string subsystem, SshChannel2 channel)
        {
            string serviceLabel = "";
            // The subsystem name prefixes the label only for the "subsystem" service; for example,
            // "subsystem" with "sftp" yields the label "sftp subsystem".
            if (StringHelper.EqualsIgnoreCase(service, "subsystem") && subsystem != null && subsystem.Length > 0)
            {
                serviceLabel = string.Concat(serviceLabel, subsystem, " ");
            }
            serviceLabel += service;
            // This value is used only in the log text.
            int channelId = channel.GetLocalWindow();
            await SendMessageAsync(string.Concat(new string[] { "Attempting to start service \"", serviceLabel, "\" on channel [", channelId.ToString(), "]." })).ConfigureAwait(false);
            // Message 98 is a channel request: recipient channel, then request type, then
            // want-reply set to true, then the optional argument.
            Packet packet = ToPacket(98);
            packet.WriteUInt32(channel.GetRecipientChannel());
            packet.WriteString(service);
            packet.WriteBoolean(true);
            if (subsystem != null && subsystem.Length > 0)
            {
                packet.WriteEncodedString(subsystem, GetEncoding());
            }
            // The wait accepts either StateUnknown or 100. A reply of 100 (channel failure) throws
            // ErrorTimeout, and any other accepted reply counts as success.
            Packet reply = await ReadPayloadAsync(packet, new byte[] { StateUnknown, 100 }).ConfigureAwait(false);
            if (ReadMessageType(reply) == 100)
            {
                string message = string.Concat("Channel request failed: could not start \"", serviceLabel, "\".");
                throw new SshException(ErrorTimeout, message);
            }
            await SendMessageAsync(string.Concat(new string[] { "Successfully started service \"", serviceLabel, "\" on channel [", channelId.ToString(), "]." })).ConfigureAwait(false);
        }
    }
}
