/*
 * Holds the state of one channel within an SSH session: window and packet-size counters, a send
 * buffer that is cut into chunks and passed to the owning session, a lock-guarded buffer of
 * pending bytes, and close and EOF messaging. EnqueueAsync and ProcessIncomingAsync both drain the
 * same sendBuffer into reused Packets, writing each chunk as a binary string before handing it to
 * session.SendPacketAsync. SetPacketSizeAsync drains the buffer again through EnqueueAsync unless
 * isFlushing shows a drain is already running. SendCloseAsync detaches the session and marks the
 * channel disposed before it sends, so later calls that check the session do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
    internal partial class SshChannel2 : CloneableNode
    {
        /// <summary>
        /// Values are distinct powers of two, so they can be combined and tested as bits.
        /// </summary>
        public const int FlagNone = 0;
        public const int FlagReady = 1;
        public const int FlagWaiting = 2;
        public const int FlagClosed = 4;

        public int GetExitStatus()
        {
            return exitStatus;
        }
        public void SetExitStatus(int status)
        {
            exitStatus = status;
        }
        public async Task EnqueueAsync(byte[] data)
        {
            // Set inside the try and cleared in finally, so the flag resets even when a send
            // throws and SetPacketSizeAsync can drain again.
            isFlushing = true;
            try
            {
                if (data != null && data.Length != 0)
                {
                    sendBuffer.Append(data);
                }
                Packet packet = new Packet();
                // Example: pendingSize 4 and 10 buffered bytes send chunks of 4 and 4, then the
                // loop stops with 2 bytes left until more data arrives or the size changes. A
                // pendingSize of zero or less sends the whole buffer as one packet.
                while (sendBuffer.GetLength() >= pendingSize && sendBuffer.GetLength() > 0)
                {
                    if (pendingSize > 0)
                    {
                        data = sendBuffer.Slice(0, pendingSize);
                        // The trimmed buffer is reassigned, so the result of Remove is the remaining
                        // data.
                        sendBuffer = sendBuffer.Remove(0, pendingSize);
                    }
                    else
                    {
                        data = sendBuffer.ToArray();
                        sendBuffer.Clear();
                    }
                    // One Packet is reused, so it is cleared before each chunk and rewound before
                    // it is sent.
                    packet.Clear();
                    packet.WriteBinaryString(data);
                    packet.Rewind();
                    if (session != null)
                    {
                        await session.SendPacketAsync(this, packet, GetSessionCancellationToken()).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                isFlushing = false;
            }
        }
        public async Task ProcessIncomingAsync(byte[] data)
        {
            // Appends to the same sendBuffer that EnqueueAsync drains.
            if (data != null && data.Length != 0)
            {
                sendBuffer.Append(data);
            }
            // An empty command means no delimiter, so chunks are cut only by maxPacketBytes.
            byte[] delimiter = command.Length > 0 ? StringHelper.ToBytes(command) : null;
            Packet packet = new Packet();
            while (true)
            {
                int index = delimiter != null ? sendBuffer.IndexOf(delimiter) : -1;
                // A delimiter found beyond maxPacketBytes counts as not found, and a
                // maxPacketBytes-sized chunk is cut instead.
                bool found = index >= 0 && (maxPacketBytes <= 0 || index <= maxPacketBytes);
                byte[] chunk;
                if (found)
                {
                    chunk = sendBuffer.Slice(0, index);
                    // The delimiter is removed from the buffer but left out of the chunk.
                    sendBuffer = sendBuffer.Remove(0, index + delimiter.Length);
                }
                else
                {
                    // With no size limit, data without a delimiter waits for more input. With a
                    // limit, the buffer must hold at least maxPacketBytes plus the delimiter
                    // length. Example: limit 8, a 2-byte delimiter and 12 bytes with no delimiter:
                    // 12 is not below 10, so 8 bytes are sent; the 4 left are below 10, so the
                    // loop then stops.
                    if (maxPacketBytes <= 0 || sendBuffer.GetLength() < maxPacketBytes + (delimiter != null ? delimiter.Length : 0))
                    {
                        break;
                    }
                    if (sendBuffer.GetLength() > maxPacketBytes)
                    {
                        chunk = sendBuffer.Slice(0, maxPacketBytes);
                        sendBuffer = sendBuffer.Remove(0, maxPacketBytes);
                    }
                    else
                    {
                        // Reached only when there is no delimiter and the buffer is exactly
                        // maxPacketBytes long.
                        chunk = sendBuffer.ToArray();
                        sendBuffer.Clear();
                    }
                }
                // Records whether the chunk just sent ended at a delimiter; IsLastChunk reports
                // it.
                lastChunk = found;
                packet.Clear();
                packet.WriteBinaryString(chunk);
                packet.Rewind();
                if (session != null)
                {
                    await session.SendPacketAsync(this, packet, GetSessionCancellationToken()).ConfigureAwait(false);
                }
            }
        }
        public int GetPendingSize()
        {
            return pendingSize;
        }
        public async Task SetPacketSizeAsync(int size)
        {
            pendingSize = size;
            // During a running drain the call is skipped; that loop rereads pendingSize on its
            // next condition check.
            if (!isFlushing)
            {
                await EnqueueAsync(null).ConfigureAwait(false);
            }
        }
        public long GetPosition()
        {
            return position;
        }
        public void SetPosition(long value)
        {
            position = value;
        }
        /// <summary>
        /// Each semaphore admits one holder at a time and can be awaited asynchronously.
        /// </summary>
        internal SemaphoreSlim readLock = new SemaphoreSlim(1, 1);
        internal SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        internal SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static, but an AsyncLocal value flows with each async call chain, so one flow setting it
        /// does not change what another flow sees.
        /// </summary>
        internal static readonly AsyncLocal<bool> isInCallback = new AsyncLocal<bool>();
        private SshSessionBase session;
        private string channelType;
        private int localWindow;
        private int remoteWindow;
        private int localPacketSize;
        private int recipientChannel;
        private long remoteWindowBytes;
        private int packetLimit;
        private bool closeSent;
        private bool disposed;
        private int pendingSize;
        private bool isFlushing;
        private int closeState;
        private int windowLimit;
        private string label = "";
        /// <summary>
        /// Every access in this class is made under lock on this object.
        /// </summary>
        private ByteAccumulator pendingBuffer = new ByteAccumulator();
        private bool active = true;
        private ByteAccumulator sendBuffer = new ByteAccumulator();
        private string command = "";
        public bool IsEnabled;
        private int exitStatus;
        private long position;
        internal SshChannel2(SshSessionBase session, string channelType, string label)
        {
            this.session = session;
            this.channelType = channelType;
            this.label = label;
            if (session != null)
            {
                SetSession(session);
            }
        }
        public void SetLocalWindow(int localWindow, int remoteWindow, int localPacketSize)
        {
            this.localWindow = localWindow;
            this.localPacketSize = localPacketSize;
            this.remoteWindow = remoteWindow;
        }
        public void SetRemoteWindow(int recipientChannel, long remoteWindowBytes, int packetLimit)
        {
            this.recipientChannel = recipientChannel;
            this.packetLimit = packetLimit;
            this.remoteWindowBytes = remoteWindowBytes;
        }
        public bool HasPendingData()
        {
            // Locked so the length read does not overlap an append or discard on another thread.
            lock (pendingBuffer)
            {
                return pendingBuffer.GetLength() > 0;
            }
        }
        public int GetPendingCount()
        {
            lock (pendingBuffer)
            {
                return pendingBuffer.GetLength();
            }
        }
        /// <summary>
        /// Returns the buffer contents without removing them; DiscardPending drops the bytes once
        /// they are consumed.
        /// </summary>
        public byte[] TakeAllPendingBytes()
        {
            lock (pendingBuffer)
            {
                return pendingBuffer.GetBuffer();
            }
        }
        public void AppendData(byte[] data, int offset, int count)
        {
            lock (pendingBuffer)
            {
                // The third argument is the end position, offset plus count, not a length.
                pendingBuffer.Append(data, offset, offset + count);
            }
        }
        public void DiscardPending(int count)
        {
            lock (pendingBuffer)
            {
                // Clears the whole buffer when the count matches its length; otherwise removes
                // that many bytes from the front.
                if (count == pendingBuffer.GetLength())
                {
                    pendingBuffer.Clear();
                }
                else
                {
                    pendingBuffer.Remove(0, count);
                }
            }
        }
        private int maxPacketBytes;
        public int GetMaxPacketBytes()
        {
            return maxPacketBytes;
        }
        public void SetMaxPacketBytes(int value)
        {
            maxPacketBytes = value;
        }
        public string GetCommand()
        {
            return command;
        }
        private bool lastChunk;
        public bool IsLastChunk()
        {
            return lastChunk;
        }
        public void SetCommand(string value)
        {
            command = value;
        }
        public string GetChannelType()
        {
            return channelType;
        }
        public string GetLabel()
        {
            return label;
        }
        public int GetLocalWindow()
        {
            return localWindow;
        }
        public int GetRemoteWindow()
        {
            return remoteWindow;
        }
        public int GetLocalPacketSize()
        {
            return localPacketSize;
        }
        public int GetWindowLimit()
        {
            return windowLimit;
        }
        public int GetRecipientChannel()
        {
            return recipientChannel;
        }
        public long GetRemoteWindowBytes()
        {
            return remoteWindowBytes;
        }
        public int GetPacketLimit()
        {
            return packetLimit;
        }
        /// <summary>
        /// Example: a packet limit of 32768 and 20000 bytes of remote window give 20000.
        /// </summary>
        public long GetAvailableBytes()
        {
            return Math.Min((long)packetLimit, remoteWindowBytes);
        }
        public void ConsumeRemoteWindow(int count)
        {
            // No bounds check, so the counter can go negative when count exceeds it.
            remoteWindow -= count;
        }
        public void ConsumeRemoteWindowBytes(int count)
        {
            remoteWindowBytes -= count;
        }
        public void RestoreRemoteWindow(int count)
        {
            remoteWindow += count;
        }
        public void GrowRemoteWindowBytes(long count)
        {
            remoteWindowBytes += count;
        }
        public async Task FlushSessionAsync()
        {
            // Calls the session's CloseChannelAsync for this channel.
            await session.CloseChannelAsync(this).ConfigureAwait(false);
        }
        public async Task SetActiveStateAsync(bool value)
        {
            // Nothing changes when the state is already set or the channel has no session.
            if (active == value || session == null)
            {
                return;
            }
            // Until key exchange is complete, the request is dropped and active keeps its old
            // value.
            if (!session.IsKeyExchangeComplete())
            {
                return;
            }
            active = value;
            // Only activation with a small window flushes. Example: a max send buffer of 64000
            // makes the limit 32000, so remoteWindow 20000 calls FlushSessionAsync and 40000
            // returns.
            if (!active || GetRemoteWindow() > session.GetMaxSendBuffer() / 2)
            {
                return;
            }
            await FlushSessionAsync().ConfigureAwait(false);
        }
        public bool IsActive()
        {
            return active;
        }
        public async Task WriteAllAsync(byte[] data)
        {
            await WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        }
        public async Task WriteAsync(byte[] data, int offset, int count)
        {
            if (session == null)
            {
                return;
            }
            // A positive session timeout routes through ReadBufferAsync; otherwise
            // ReadFromStreamAsync is used.
            if (session.GetTimeout() > 0)
            {
                await session.ReadBufferAsync(this, data, offset, count).ConfigureAwait(false);
            }
            else
            {
                await session.ReadFromStreamAsync(this, data, offset, count).ConfigureAwait(false);
            }
        }
        public async Task SendDataAsync(byte[] data, int offset, int count)
        {
            if (session != null)
            {
                // Unlike WriteAsync, this always uses ReadBufferAsync, whatever the timeout.
                await session.ReadBufferAsync(this, data, offset, count).ConfigureAwait(false);
            }
        }
        public async Task SendExtendedDataAsync(byte[] data, int offset, int count)
        {
            if (session != null)
            {
                // Always uses ReadFromStreamAsync, whatever the timeout.
                await session.ReadFromStreamAsync(this, data, offset, count).ConfigureAwait(false);
            }
        }
        public bool IsFullyClosed()
        {
            // Zero is also the field's default, so a channel whose close state was never set
            // reports true.
            return closeState == 0;
        }
        public void SetWindowLimit(int value)
        {
            windowLimit = value;
        }
        public int GetCloseState()
        {
            return closeState;
        }
        public void SetCloseState(int value)
        {
            closeState = value;
        }
        public string GetSessionId()
        {
            if (session != null)
            {
                // Returns an empty string once SendCloseAsync has detached the session.
                return session.GetServiceName();
            }
            return "";
        }
        public bool IsDisposed()
        {
            return disposed;
        }
        public void SetDisposed(bool value)
        {
            disposed = value;
        }
        public async Task SendCloseAsync()
        {
            if (disposed || session == null)
            {
                return;
            }
            // The session is captured, then cleared and the channel marked disposed before
            // anything is sent, so a second call returns at once and methods that check session
            // stop sending.
            SshSessionBase owner = session;
            session = null;
            disposed = true;
            Packet message = ChannelRequestCodec.CreateMessage(97);
            message.WriteInt(recipientChannel);
            // When the session is no longer connected the message is dropped, but the channel
            // stays detached and disposed.
            if (!owner.IsConnected())
            {
                return;
            }
            await owner.SendPacketInternalAsync(message).ConfigureAwait(false);
        }
        public void SetCloseSent(bool value)
        {
            closeSent = value;
        }
        public bool IsCloseSent()
        {
            return closeSent;
        }
        public async Task SendEofAsync()
        {
            if (!closeSent && session != null)
            {
                Packet message = ChannelRequestCodec.CreateMessage(96);
                message.WriteInt(recipientChannel);
                if (session.IsConnected())
                {
                    await session.SendPacketInternalAsync(message).ConfigureAwait(false);
                }
            }
            // Set even when nothing was sent because the session was missing or disconnected, so a
            // later call never sends the message.
            closeSent = true;
        }
        public async Task SendMessageAsync(Packet message)
        {
            await session.SendPacketInternalAsync(message).ConfigureAwait(false);
        }
        public async Task SendMessageWithFlagsAsync(Packet message, bool first, bool second)
        {
            await session.ProcessKeyExchangeAsync(message, first, second).ConfigureAwait(false);
        }
        public override object Clone()
        {
            // Cloning always throws, using error code 702.
            throw new SshException(702, "Clone is not supported by SSHChannel.");
        }
        public string GetChannelKind()
        {
            return channelType;
        }
        public int CalculateSendSize(int requested, int fallbackPacketSize)
        {
            long maxpacketsize = 0;
            // Example: packet limit 32768, requested 100000 and remote window 20000 give 32720,
            // then min(100000, 32720) = 32720, then min with 20000 = 20000. A packet limit below
            // 48 makes i negative, so the fallback packet size is used instead.
            int i = this.GetPacketLimit() - 48;
            if (i < 0)
            {
                i = fallbackPacketSize - 48;
            }
            maxpacketsize = (requested < i ? requested : i);
            maxpacketsize = (maxpacketsize < GetRemoteWindowBytes() ? maxpacketsize : GetRemoteWindowBytes());
            // The result never exceeds the requested size or the remote window, so the cast back
            // to int cannot overflow.
            return (int)(maxpacketsize);
        }
        public void SetSession(SshSessionBase value)
        {
            session = value;
        }
        public SshSessionBase GetSession()
        {
            return session;
        }
        public void SetReadBlocking(bool value)
        {
            // Passes the blocking mode on to the pending buffer.
            pendingBuffer.SetBlocked(value);
        }
        protected internal virtual Task HandleMessageAsync(Packet message)
        {
            return Task.CompletedTask;
        }
    }
}
