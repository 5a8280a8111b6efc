/*
 * Sends a channel's pending bytes, paces keep-alive sends, resets session state before a new key
 * exchange, and waits for a packet of a wanted message type. FlushChannelAsync and
 * ParsePacketAsync each set a flag inside try and clear it in finally, so the flag is reset even
 * when a write or read throws. ParsePacketAsync also pulses stateLock on exit. SendKeepAliveAsync
 * uses IsCancelled as an in-progress flag and MaxBytes as the next due time. ReadMessageAsync
 * calls ParsePacketAsync with a single message type.
 */
namespace FileTransfer
{
    using System;
    using System.Threading.Tasks;

    internal abstract partial class SshSessionBase : SshConnectionBase
    {
        internal async Task FlushChannelAsync(SshChannel2 channel)
        {
            // isInCallback stays true for the whole flush, and the finally block clears it.
            SshChannel2.isInCallback.Value = true;
            try
            {
                int offset = 0;
                // The loop runs while offset is at most the pending count, so after everything is
                // written one more round runs with nothing remaining. It ends there if
                // CalculateSendSize returns zero or less. Example: 100 pending bytes sent in
                // 40-byte chunks writes 40, 40 and 20, leaving offset at 100.
                while (offset <= channel.GetPendingCount())
                {
                    int size = channel.CalculateSendSize(channel.GetPendingCount() - offset, MaxReceiveBuffer);
                    if (size <= 0)
                    {
                        break;
                    }
                    // Each chunk is read from offset in the buffer returned by
                    // TakeAllPendingBytes, and pending data is dropped only after the loop ends.
                    await WriteBufferAsync(channel, channel.TakeAllPendingBytes(), offset, size).ConfigureAwait(false);
                    offset += size;
                }
                // Discarding offset bytes removes exactly what was written. If nothing was
                // written, the pending data is left as it is.
                if (offset > 0)
                {
                    channel.DiscardPending(offset);
                }
            }
            finally
            {
                SshChannel2.isInCallback.Value = false;
            }
        }

        private async Task SendKeepAliveAsync()
        {
            // Returns early when a keep-alive run is already in progress or the due time in
            // MaxBytes has not yet passed.
            if (IsCancelled || CertificateModel.Clock.Now() <= MaxBytes)
            {
                return;
            }
            // The next due time is now plus the interval times ErrorProtocol. For example, an
            // interval of 30 and an ErrorProtocol of 1000 put it 30000 clock units ahead.
            MaxBytes = CertificateModel.Clock.Now() + (GetKeepAliveInterval() * ErrorProtocol);
            IsCancelled = true;
            // MaxPacketSize counts keep-alive attempts here, and nothing in this file resets it.
            MaxPacketSize = MaxPacketSize + 1;
            try
            {
                try
                {
                    // A count max of zero or less turns the limit off. With a max of 3, the fourth
                    // attempt reports error 1039 and closes the session.
                    if (GetKeepAliveCountMax() > 0 && MaxPacketSize > GetKeepAliveCountMax())
                    {
                        await OnErrorWithTokenAsync(1039, "SSH keep alive limit reached.", GetCancellationToken()).ConfigureAwait(false);
                        await CloseAsync(false, false).ConfigureAwait(false);
                    }
                    else
                    {
                        await AuthenticateAsync("Begin to send keepAlive packet", "KeepAlive").ConfigureAwait(false);
                        await CloseAsync(true).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are reported through the error callback instead of being thrown,
                    // and the finally block still clears the in-progress flag.
                    await OnErrorWithTokenAsync(SshException.ErrorCodeOf(ex), SshException.GetMessage(ex), GetCancellationToken()).ConfigureAwait(false);
                }
            }
            finally
            {
                IsCancelled = false;
            }
        }

        internal async Task ResetAndNegotiateAsync()
        {
            IsTracing = false;
            // When LicenseChecker._Kqf is set, MaxWindow is capped at 4096, and smaller values are
            // left unchanged.
            if (LicenseChecker._Kqf && MaxWindow > 4096)
            {
                MaxWindow = 4096;
            }
            PacketsIn = 0;
            PacketsOut = 0;
            IncomingPacket = null;
            PendingPacket = null;
            ReadBuffer = null;
            WriteBuffer = null;
            LastPacket = null;
            PendingReply = null;
            IsReadOnly = false;
            IsPaused = false;
            ChannelCount = 0;
            ChannelIndex = 0;
            WindowAdjusts = 0;
            SendKeyBuffer = LicenseChecker._gtC;
            SendIvBuffer = LicenseChecker._gtC;
            ReceiveKeyBuffer = LicenseChecker._gtC;
            HostKeyInfo = null;
            IdleTimer = null;
            IsHostKeyKnown = false;
            IsDisposed = false;
            PacketSequence = 0;
            ReceiveSequence = 0;
            SendSequence = 0;
            RekeyCounter = 0;
            // Read and write offsets restart at 8, not 0.
            ReadOffset = 8;
            WriteOffset = 8;
            Prime = null;
            Generator = null;
            PublicValue = null;
            SendMacKey = null;
            ReceiveMacKey = null;
            ExchangeHash2 = null;
            // A new CipherTransform replaces the old one, so no earlier exchange state carries
            // into the next negotiation.
            DhEngine = new CipherTransform();
            SessionId = null;
            ExchangeHash = null;
            ExpectedBanner = "";
            LocalBanner = "";
            ClientKexInit = null;
            ServerKexInit = null;
            HostKey = null;
            ReadTimeout = 0;
            Properties.Clear();
            HostKeyCollection.Clear();
            ConnectAttempts = 0;
            ServerBanner = "";
            IsAgentForwarded = false;
            BeginOperation();
            // Every field is reset before RunKeyExchangeAsync and then ReadKexInitAsync run. This
            // makes the exchange start from cleared keys, counters and buffers.
            await RunKeyExchangeAsync().ConfigureAwait(false);
            await ReadKexInitAsync().ConfigureAwait(false);
        }

        private async Task<Packet> ParsePacketAsync(byte[] pattern)
        {
            // IsHandshakeDone works as a still-waiting flag and stays true until a wanted packet
            // arrives.
            IsHandshakeDone = true;
            Packet packet = null;
            try
            {
                while (IsHandshakeDone)
                {
                    packet = await ReadNextPacketAsync().ConfigureAwait(false);
                    if (packet == null)
                    {
                        // A null read is skipped, and reading goes on.
                        continue;
                    }
                    for (int i = 0; i < pattern.Length && IsHandshakeDone; i++)
                    {
                        // The flag turns false at the first pattern byte that equals the packet's
                        // message type.
                        IsHandshakeDone = ReadMessageType(packet) != pattern[i];
                    }
                    // An empty pattern accepts the first non-null packet.
                    if (pattern.Length == 0)
                    {
                        IsHandshakeDone = false;
                    }
                    if (IsHandshakeDone)
                    {
                        // A packet that does not match is handed to TryHandlePacketAsync before
                        // the next read.
                        await TryHandlePacketAsync(packet).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                IsHandshakeDone = false;
                // Clearing the flag and pulsing stateLock in finally wakes waiters even when a
                // read throws.
                CollectionHelper.PulseAll(stateLock);
            }
            return packet;
        }

        protected internal async Task<Packet> ReadMessageAsync(byte messageType)
        {
            // Wraps the type in a one-element pattern and returns the first packet of that type.
            return await ParsePacketAsync(new byte[] { messageType }).ConfigureAwait(false);
        }
    }
}
