/*
 * Keeps outgoing and incoming bytes in two accumulators and flushes them, with flow control
 * against one byte limit. SendAsync queues outgoing bytes and reports through WriteStateAsync
 * whether the queue is still under the limit. DeliverAsync queues incoming bytes and pauses
 * receiving once that queue passes the limit. PumpAsync then drains both queues: SendQueuedAsync
 * writes outgoing bytes through the base class, and ProcessIncomingAsync hands incoming bytes to
 * the subclass's WriteChunkAsync and resumes receiving. A single-permit semaphore keeps StartAsync
 * from overlapping a send write.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable CS1591

namespace FileTransfer
{
	/// <summary>
	/// Subclasses supply the two sinks: WriteStateAsync for the flow-control signal and
	/// WriteChunkAsync for incoming data.
	/// </summary>
	abstract class BatchedChannel : SshConnectionBase
	{
		public const int FlagOff = 0;

        public const int FlagOn = 1;

        /// <summary>
        /// 0x01000000 is 16,777,216 bytes, the starting threshold for both queues.
        /// </summary>
        public const int DefaultBufferLimit = 0x01000000;

        public const int DefaultTimeoutSeconds = 60;

        /// <summary>
        /// Set before the first await in SendQueuedAsync, so a second call made while a write is in
        /// progress returns at once.
        /// </summary>
        private bool sending = false;

        private int busyState = FlagOff;

        /// <summary>
        /// Called with true when the outgoing queue is below bufferLimit, after each enqueue and
        /// after each flush, and with false otherwise.
        /// </summary>
        protected internal abstract Task WriteStateAsync(bool value);

        /// <summary>
        /// Gets the whole incoming snapshot; on success that snapshot's full length is trimmed from
        /// the queue.
        /// </summary>
        protected internal abstract Task WriteChunkAsync(byte[] data);

        private ByteAccumulator incoming = new ByteAccumulator();

        private ByteAccumulator outgoing = new ByteAccumulator();

        private int bufferLimit = DefaultBufferLimit;

        private int timeoutSeconds = DefaultTimeoutSeconds;

        /// <summary>
        /// While false, SendQueuedAsync does nothing; code 135 clears it and StartAsync sets it
        /// again.
        /// </summary>
        private bool active = true;

        /// <summary>
        /// While false, ProcessIncomingAsync does nothing; code 135 clears it.
        /// </summary>
        private bool writable = true;

        /// <summary>
        /// One permit, shared by the send write and StartAsync.
        /// </summary>
        private SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public BatchedChannel(object owner, object options) : base(owner, options)
        {
        }

        public void SetBusy(bool value)
        {
            if (value)
                {
                busyState = FlagOn;
                }
            else
                {
                busyState = FlagOff;
                }
        }

        public bool IsBusy()
        {
            return busyState == FlagOn;
        }

        public void SetBufferLimit(int value)
        {
            bufferLimit = value;
        }

        public int GetBufferLimit()
        {
            return bufferLimit;
        }

        public override int GetTimeoutSeconds()
        {
            return timeoutSeconds;
        }

        public override void SetTimeoutSeconds(int value)
        {
            timeoutSeconds = value;
        }

        public bool IsWritable()
        {
            return writable;
        }

        public void SetWritable(bool value)
        {
            lock (stateLock) {writable = value;}
        }

        public bool IsActive()
        {
            return active;
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        private void EnqueueOutgoing(byte[] data)
        {
            lock (outgoing)
                {
                lock (outgoing)
			        {
                    outgoing.Append(data);
                    }
                }
        }

        private void EnqueueIncoming(byte[] data)
        {
            lock (incoming)
                {
                lock (incoming)
			        {
                    incoming.Append(data);
                    }
                }
        }

        /// <summary>
        /// Bytes trimmed from the incoming queue after code 135; the default of 0 leaves the whole
        /// snapshot buffered.
        /// </summary>
        protected internal virtual int GetFallbackCount()
        {
            return 0;
        }

        protected internal virtual async Task SendQueuedAsync()
        {
            if (sending)
                {
                return;
                }

            if (IsConnected() && active)
                {
                sending = true;
                byte[] data = null;

                lock (outgoing)
                    {
                    lock (outgoing)
			            {
                        // The snapshot is taken before waiting on sendLock, so bytes appended
                        // later wait for the next call.
                        data = outgoing.ToArray();
                        }
                    }

                // The trim count defaults to the snapshot length.
                int sent = data.Length;

                try
                    {
                    await sendLock.WaitAsync();

                    if (data != null && data.Length > 0)
                        {
                        await WriteBytesAsync(data).ConfigureAwait(false);
                        }
                    }
                catch (SshException ex)
                    {
                    // Error code 135 is the one case that is absorbed: sending stops for good and
                    // the trim count falls back to GetBytesWritten() instead of the batch length.
                    if (ex.GetCode() == 135)
                        {
                        active = false;
                        sent = GetBytesWritten();
                        }
                    else
                        {
                        throw;
                        }
                    }
                finally
                    {
                    sending = false;
                    sendLock.Release();
                    }

                lock (outgoing)
                    {
                    lock (outgoing)
			            {
                        // Only the front is removed, so later appends survive: a 100-byte snapshot
                        // plus 20 bytes appended during the write gives length 120, and Remove(0,
                        // 100) leaves those 20.
                        if (sent == outgoing.GetLength())
                            {
                            outgoing.Clear();
                            }
                        else
                            {
                            outgoing.Remove(0, sent);
                            }
                        }
                    }

                // The flag is recomputed from what remains after trimming, so a flush that drops
                // the queue below the limit reports true.
                await WriteStateAsync(outgoing.GetLength() < bufferLimit).ConfigureAwait(false);
                }
        }

        protected internal virtual async Task ProcessIncomingAsync()
        {
            byte[] chunk = null;
            int count = 0;

            if (writable)
                {
                try
                    {
                    lock (incoming)
                        {
                        lock (incoming)
			                {
                            chunk = incoming.ToArray();
                            // count is taken from the same snapshot that is written, so only bytes
                            // that were handed on are trimmed.
                            count = chunk.Length;
                            }
                        }

                    if (chunk != null && chunk.Length > 0)
                        {
                        await WriteChunkAsync(chunk).ConfigureAwait(false);
                        }
                    }
                catch (SshException ex)
                    {
                    if (ex.GetCode() == 135)
                        {
                        writable = false;
                        count = GetFallbackCount();
                        }
                    else
                        {
                        throw;
                        }
                    }

                lock (incoming)
                    {
                    lock (incoming)
			            {
                        incoming.Remove(0, count);
                        }
                    }

                // This is the reverse of DeliverAsync's pause, which fires above the limit; at
                // exactly bufferLimit bytes, neither fires.
                if (incoming.GetLength() < bufferLimit && IsConnected() && !IsReceiving())
                    {
                    await SetReceivingAsync(true).ConfigureAwait(false);
                    }
                }
        }

        /// <summary>
        /// The longer queue is handled first; with equal lengths, including both empty, incoming
        /// goes first.
        /// </summary>
        public async Task PumpAsync()
        {
            if (outgoing.GetLength() > incoming.GetLength())
                {
                await SendQueuedAsync().ConfigureAwait(false);
                await ProcessIncomingAsync().ConfigureAwait(false);
                }
            else
                {
                await ProcessIncomingAsync().ConfigureAwait(false);
                await SendQueuedAsync().ConfigureAwait(false);
                }
        }

        public async Task SendAsync(byte[] data)
        {
            // When neither connected nor connecting, the data is not queued and no state is
            // reported.
            if ((IsConnected() || IsConnecting()))
                {
                EnqueueOutgoing(data);

                await WriteStateAsync(outgoing.GetLength() < bufferLimit).ConfigureAwait(false);
                }
        }

        public bool IsOutgoingEmpty()
        {
            return (outgoing.GetLength() == 0);
        }

        public bool IsIncomingEmpty()
        {
            return (incoming.GetLength() == 0);
        }

        public override async Task DeliverAsync(byte[] data, bool isFinal)
        {
            // Bytes are queued before the limit check, so the chunk that crosses the limit is kept
            // and then pauses receiving.
            EnqueueIncoming(data);

            if (incoming.GetLength() > bufferLimit && IsConnected() && IsReceiving())
                {
                await SetReceivingAsync(false).ConfigureAwait(false);
                }

            await base.DeliverAsync(data, isFinal).ConfigureAwait(false);
        }

        public override async Task StartAsync()
        {
            // Waiting here lets an in-flight send write finish before the channel restarts.
            await sendLock.WaitAsync();
            try
                {
                // This re-enables sending after code 135 has stopped it.
                SetActive(true);

                await base.StartAsync().ConfigureAwait(false);
                }
            finally
                {
                sendLock.Release();
                }
        }

        internal override async Task WaitForDataAsync(int timeout)
        {
            await base.WaitForDataAsync(timeout).ConfigureAwait(false);
        }
	}
}
