/*
 * Writes session log messages filtered by a numeric level threshold, and derives session keys by
 * repeatedly hashing the shared secret together with the exchange hash. The Log helpers all pass
 * through SendServiceMessageAsync, which drops any message whose level is above LogLevelThreshold.
 * SendLogAsync also hands the message to SendBannerAsync whatever its level. DeriveKeyAsync builds
 * each hash input in a Packet and grows the key block by block until the requested length is
 * filled. ProcessPendingAsync drains queued work under the IsCompressionActive flag and then
 * clears PendingItems.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace FileTransfer
{
    using System.Collections.Concurrent;
    using System.Threading.Tasks;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    internal abstract partial class SshSessionBase : SshConnectionBase
    {
        /// <summary>
        /// Calls SendNewKeysAsync only when no exchange hash exists yet, then returns whatever
        /// ExchangeHash holds after that call.
        /// </summary>
        private async Task<byte[]> GetExchangeHashAsync()
        {
            if (ExchangeHash == null)
            {
                await SendNewKeysAsync().ConfigureAwait(false);
            }
            return ExchangeHash;
        }

        private async Task ProcessPendingAsync()
        {
            if (!IsReady())
            {
                return;
            }
            if (!IsCompressionActive)
            {
                // The flag is set before any await, so a nested call that arrives while draining
                // skips the loop and only waits.
                IsCompressionActive = true;
                while (IsAuthenticated || IsHandshakeDone)
                {
                    await ProcessNextAsync().ConfigureAwait(false);
                }
            }
            await CallBaseWaitAsync().ConfigureAwait(false);
            // The flag is reset only after the base wait completes, and PendingItems is cleared
            // whether or not this call drained the queue.
            IsCompressionActive = false;
            CollectionHelper.Clear(PendingItems);
        }

        internal async Task SendServiceMessageAsync(int level, string message, string category)
        {
            // Lower numbers are more important here: a level-3 message is written only when the
            // threshold is 3 or higher.
            if (level <= LogLevelThreshold)
            {
                await WriteLogAsync(level, message, category, GetCancellationToken()).ConfigureAwait(false);
            }
        }

        private async Task LogVerboseAsync(string message, string category)
        {
            await SendServiceMessageAsync(3, message, category).ConfigureAwait(false);
        }

        private async Task LogInfoAsync(string message)
        {
            await SendServiceMessageAsync(1, message, InfoCategory).ConfigureAwait(false);
        }

        private async Task LogAlgorithmsAsync(string[] keyExchangeAlgorithms, string[] hostKeyAlgorithms, string[] encryptionAlgorithms, string[] macAlgorithms, string[] compressionAlgorithms, bool isLocal)
        {
            if (LogLevelThreshold >= 2)
            {
                string text = (isLocal) ? "Local Algorithms: " : "Remote Algorithms: ";
                text += "\r\n    Key exchange algorithms: \r\n        " + StringHelper.Join(keyExchangeAlgorithms, ",\r\n        ");
                text += "\r\n    Server host key algorithms: \r\n        " + StringHelper.Join(hostKeyAlgorithms, ",\r\n        ");
                text += "\r\n    Encryption algorithms: \r\n        " + StringHelper.Join(encryptionAlgorithms, ",\r\n        ");
                text += "\r\n    MAC algorithms: \r\n        " + StringHelper.Join(macAlgorithms, ",\r\n        ");
                text += "\r\n    Compression algorithms: \r\n        " + StringHelper.Join(compressionAlgorithms, ",\r\n        ");
                if (isLocal)
                {
                    // Only the local list adds the signature algorithms, which are parsed from the
                    // comma-separated GetAlgorithmsServerKey string.
                    string[] signatureAlgorithms = StringHelper.Split(GetAlgorithmsServerKey(), ",");
                    text += "\r\n    Public key signature algorithms: \r\n        " + StringHelper.Join(signatureAlgorithms, ",\r\n        ");
                }
                await SendLogAsync(2, text).ConfigureAwait(false);
            }
        }

        private async Task LogPacketAsync(Packet packet, bool isClient)
        {
            // Packets are logged at the threshold level itself, and a threshold of exactly 3 asks
            // FormatPacketLog for the verbose form.
            if (LogLevelThreshold > 1)
                await WriteLogAsync(LogLevelThreshold, FormatPacketLog(packet, isClient, LogLevelThreshold == 3), InfoCategory, GetCancellationToken()).ConfigureAwait(false);
        }

        private async Task LogAndNotifyAsync(string message)
        {
            await SendLogAsync(1, message).ConfigureAwait(false);
        }

        internal async Task SendLogAsync(int level, string message)
        {
            await SendServiceMessageAsync(level, message, InfoCategory).ConfigureAwait(false);
            // The banner goes out even when the level filter suppressed the log entry.
            await SendBannerAsync(message, GetCancellationToken()).ConfigureAwait(false);
        }

        private async Task LogDebugAsync(string message, string category)
        {
            await SendServiceMessageAsync(2, message, category).ConfigureAwait(false);
        }

        // Calculates the key according to section 7.2 of rfc4253 for a given character, using the key exchange's hash algorithm.
        private async Task<byte[]> DeriveKeyAsync(char kind, int length)
        {
            // Under a restricted license, non-ECDH groups get their key from ReadUntilAsync
            // instead of the hash chain below.
            if (LicenseChecker.IsRestricted && !SshAlgorithmLists.IsEcdhKex(GroupName))
                return await ReadUntilAsync(kind, length);

            try
            {
                byte[] key = new byte[length];
                byte[] hash = await ReadDataAsync().ConfigureAwait(false);
                // ML-KEM groups use EmptySecretB as the shared secret, while all other groups use
                // ExchangeHash2's bytes; either is written as an mpint.
                byte[] secret = (SshAlgorithmLists.IsMlKemKex(GroupName)) ? EmptySecretB : ExchangeHash2.ToByteArray();
                Packet writer = new Packet();
                writer.WriteMpint(secret);
                writer.WriteRaw(hash);
                writer.WriteByte((byte)kind);
                writer.WriteRaw(ExchangeHash);
                byte[] digest = DhEngine.ComputeHash(writer.ToArray());
                // Example: with a 32-byte digest and a requested length of 20, 20 bytes are copied
                // and the loop below is skipped.
                int filled = Math.Min(digest.Length, length);
                Array.Copy(digest, 0, key, 0, filled);

                // Each round hashes the secret, the hash and every key byte produced so far. With
                // a 32-byte digest and a length of 40, the second round copies 8 bytes and filled
                // jumps to 64, which ends the loop.
                while (filled < key.Length)
                {
                    writer = new Packet();
                    writer.WriteMpint(secret);
                    writer.WriteRaw(hash);
                    writer.WriteRange(key, 0, filled);

                    digest = DhEngine.ComputeHash(writer.ToArray());
                    Array.Copy(digest, 0, key, filled, Math.Min(length - filled, digest.Length));
                    filled += digest.Length;
                }

                return key;
            }
            catch (CryptographicException ex)
            {
                // Cryptographic failures are rethrown as SshException with the ErrorMac code, and
                // the message names the key letter.
                string message = "Failed to calculate key '" + kind.ToString() + "': " + SshException.GetMessage(ex);
                throw new SshException(ErrorMac, message);
            }
        }
    }
}
