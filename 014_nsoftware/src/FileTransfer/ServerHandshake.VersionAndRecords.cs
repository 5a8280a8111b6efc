/*
 * Implements the server side of the handshake's version choice and keyed checks, and sends
 * outgoing records. PSK binders and Finished verify data are derived from the handshake transcript
 * with the negotiated hash, by a different path for SSL 3.0, TLS 1.3 and the PRF-based versions.
 * Version choice either takes the highest enabled version at or below the client's single version,
 * or scans the client's supported-versions list. Sends and writes report any failure through
 * ReportFailureAsync and surface it as an SshException. Both also check the shared connectionPhase
 * and handoff fields: in phase _mhC with a handoff present, writes go to the handoff.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer
{
    /// <summary>
    ///   <strong>For Internal Use Only</strong>
    /// </summary>
    internal partial class ServerHandshake : ICancellationProvider, ISshSession
    {
        private async Task<byte[]> CalculatePskBinderAsync(byte[] clientHello, TlsKeyDerivation cipher, byte[] resumptionSecret, byte[] nonce)
        {
            await LogBytesAsync("CalcPSKBinder ClientHello", clientHello).ConfigureAwait(false);
            await LogBytesAsync("CalcPSKBinder Cipher", StringHelper.ToBytes(cipher.ToString())).ConfigureAwait(false);
            await LogBytesAsync("CalcPSKBinder ResumptionSecret", resumptionSecret).ConfigureAwait(false);
            await LogBytesAsync("CalcPSKBinder Nonce", nonce).ConfigureAwait(false);

            // Drops the trailing 3 + hash-length bytes so the binder being computed is not part of
            // the data it covers; with a 32-byte hash, 35 bytes are removed.
            Packet truncatedHello = new Packet(clientHello, 0, clientHello.Length - (3 + cipher.HashLength()));
            // The PSK is expanded from the resumption secret and the ticket nonce, then extracted
            // into the early secret from which the binder key comes.
            byte[] psk = TlsKeyDerivation.ExpandLabel(cipher.GetHashId(), resumptionSecret, TlsKeyConstants.ResumptionLabel, nonce, cipher.HashLength(), TlsKeyConstants.Tls13Mode);
            byte[] earlySecret = TlsKeyDerivation.Extract(cipher.GetHashId(), new byte[cipher.HashLength()], psk);
            byte[] binderKey = TlsKeyDerivation.DeriveSecret(cipher.GetHashId(), earlySecret, TlsKeyConstants.ResumptionBinderLabel, CipherTransform.ComputeHash(cipher.GetHashName(), LicenseChecker._gtC), TlsKeyConstants.Tls13Mode);
            byte[] transcriptHash = CipherTransform.ComputeHash(cipher.GetHashName(), truncatedHello.ToArray());
            byte[] finishedKey = TlsKeyDerivation.ExpandLabel(cipher.GetHashId(), binderKey, TlsKeyConstants.FinishedLabel, LicenseChecker._gtC, cipher.HashLength(), TlsKeyConstants.Tls13Mode);

            // The binder is an HMAC, keyed with the finished key, over the hash of the truncated
            // hello.
            CipherTransform hmac = new CipherTransform();
            hmac.InitHmac(TlsKeyDerivation.HashName(cipher.GetHashId()), finishedKey);
            hmac.HashUpdate(transcriptHash, true);
            return hmac.GetHashValue();
        }

        private async Task<byte[]> CalculateVerifyDataAsync(ConnectionState context, byte[] payload, bool isServer)
        {
            byte[] masterSecret = context.MasterSecret;
            byte[] handshakeData = GetPayloadBytes();
            await LogBytesAsync("masterSecret", masterSecret).ConfigureAwait(false);
            await LogBytesAsync("data for hsMessages", handshakeData).ConfigureAwait(false);

            // SSL 3.0 uses its own Finished hash over the master secret and the handshake bytes,
            // with no transcript hash.
            if (context.IsSsl3())
            {
                return Ssl3FinishedHash(payload, masterSecret, handshakeData);
            }

            // TLS 1.3 ignores the master secret and payload; isServer picks which side's finished
            // MAC key signs the transcript hash.
            if (context.IsTls13())
            {
                byte[] handshakeHash = context.HashTranscript(handshakeData);
                await LogBytesAsync("hash", handshakeHash).ConfigureAwait(false);
                TlsKeyDerivation hmacCipher = context.FinishedMacSuite(isServer);
                await LogBytesAsync("cipher hmac base key", hmacCipher.GetMacKey()).ConfigureAwait(false);
                return hmacCipher.ComputeHmac(handshakeHash);
            }

            byte[] hash = context.HashTranscript(handshakeData);
            // Uses the write state's suite when one is set, otherwise the read state's, so the PRF
            // hash is known before the write side has switched suites.
            TlsKeyDerivation suite = context.WriteState.CipherSuite;
            if (suite == null)
            {
                suite = context.ReadState.CipherSuite;
            }
            return prf.ComputeVerifyData(masterSecret, payload, hash, suite.GetPrfHashName());
        }

        private async Task<short> SelectVersionAsync(short clientVersion)
        {
            if (clientVersion < Ssl3Version)
            {
                throw new SshException(HandshakeErrorCode, "SSL 2.0 not supported");
            }
            // TLS 1.3 being enabled also allows 771, since this path never returns a higher value.
            // Returns the highest enabled version not above the client's; a client at 771 with
            // only TLS 1.0 enabled gets 769.
            if ((IsTls12Enabled() || IsTls13Enabled()) && clientVersion >= 771)
            {
                return 771;
            }
            if (IsTls11Enabled() && clientVersion >= 770)
            {
                return 770;
            }
            if (IsTls10Enabled() && clientVersion >= 769)
            {
                return 769;
            }
            if (IsSsl3Enabled() && clientVersion >= Ssl3Version)
            {
                return Ssl3Version;
            }

            // Reached only when no enabled version is at or below the client's version.
            await ProcessCodeAsync(2, 40).ConfigureAwait(false);
            throw new SshException(ProtocolVersionErrorCode, string.Concat("Client wants ", VersionName(clientVersion), " protocol, but the lowest enabled protocol is ", VersionName(LowestEnabledVersion())));
        }

        private async Task<short> NegotiateVersionAsync(ClientHelloMessage clientHello, bool excludeTls13)
        {
            if (clientHello.clientVersion < Ssl3Version)
            {
                throw new SshException(HandshakeErrorCode, "SSL 2.0 not supported");
            }

            int[] versions = clientHello.GetSupportedVersions();
            string versionList = "";
            // Scans in the client's list order, so the first entry that is enabled here wins, not
            // the highest.
            for (int i = 0; i < versions.Length; i++)
            {
                int version = versions[i];
                // excludeTls13 rejects 772 even when TLS 1.3 is enabled. Rejected entries are
                // collected by name for the error message.
                if (!excludeTls13 && version == 772 && IsTls13Enabled() || (version == 771 && IsTls12Enabled() || (version == 770 && IsTls11Enabled() || (version == 769 && IsTls10Enabled() || version == Ssl3Version && IsSsl3Enabled()))))
                {
                    return (short)version;
                }
                if (versionList.Length > 0)
                {
                    versionList += ",";
                }
                versionList += VersionName((short)version);
            }

            await ProcessCodeAsync(2, 40).ConfigureAwait(false);
            throw new SshException(ProtocolVersionErrorCode, string.Concat("Negotiate SSL version failed: client wants ", versionList));
        }

        private async Task SendRecordAsync(byte[] buffer, int offset, int count)
        {
            // An empty write sends nothing and leaves the handoff's blocking mode untouched.
            if (count == 0)
            {
                return;
            }

            Exception error = null;
            Packet packet = null;
            // The prefix and data are copied into one packet under prefixLock, so the prefix in
            // use cannot change partway through building it.
            lock (prefixLock)
            {
                int prefixLength = recordPrefix != null ? recordPrefix.Length : 0;
                packet = new Packet(prefixLength + count);
                if (prefixLength > 0)
                {
                    packet.WriteBytes(recordPrefix);
                }
                packet.WriteRaw(buffer, offset, count);
            }

            try
            {
                await WriteToTransportAsync(packet).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // The failure is reported before it is rethrown; any non-SshException is wrapped.
            if (error != null)
            {
                await ReportFailureAsync(error).ConfigureAwait(false);
                if (error is SshException)
                {
                    throw (SshException)error;
                }
                throw new SshException(error);
            }

            // Only after a successful send in phase _mhC is the handoff switched to blocking.
            if (connectionPhase == _mhC && handoff != null)
            {
                handoff.SetBlocking(true);
            }
        }

        private async Task WriteRecordAsync(byte[] buffer, int offset, int count, int options)
        {
            // In phase _mhC with a handoff, data bypasses the handshake wait and goes straight to
            // the handoff.
            if (connectionPhase == _mhC && handoff != null)
            {
                await handoff.WriteChunkAsync(buffer, offset, count, options, count).ConfigureAwait(false);
                return;
            }

            // Application data waits for the handshake to finish, unless a renegotiation has
            // already started.
            while (IsHandshaking() && !renegotiationStarted)
            {
                await WaitForHandshakeAsync().ConfigureAwait(false);
            }

            try
            {
                await SendApplicationDataAsync(buffer, offset, count, options).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await ReportFailureAsync(ex).ConfigureAwait(false);
                if (ex is SshException)
                {
                    throw;
                }
                throw new SshException(ex);
            }
        }

        private async Task LogSeparatorAsync(string suffix)
        {
            // Separator lines are written only when verbose logging is on.
            if (verboseLogging)
            {
                await LogAsync("==" + suffix).ConfigureAwait(false);
            }
        }
    }
}
