/*
 * Sends and receives SSH messages for the session. Incoming packets wait in HostKeyCollection and
 * are taken one at a time, while request helpers send a packet and then pass the expected message
 * type to ParsePacketAsync. Channel payloads go out in chunks that respect the remote window.
 * FlushOutputAsync drains OutgoingQueue under CloseLock, either writing it out directly or handing
 * it to ProcessDataAsync.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer
{
    internal abstract partial class SshSessionBase : SshConnectionBase
    {
        protected async Task<Packet> ReceivePacketAsync()
        {
            // Waits until at least one packet is queued, checking the connection after each wait
            // so a disconnect throws instead of looping forever.
            while (HostKeyCollection.Count == 0)
            {
                await WaitForDataAsync().ConfigureAwait(false);

                if (!IsConnected())
                    throw new SshException(ErrorKeyExchange, "Encountered error while waiting for packet: remote end disconnected.");
            }

            try
            {
                return (Packet)HostKeyCollection[0];
            }
            finally
            {
                // This runs in finally, so the head entry is removed even if the cast throws.
                HostKeyCollection.RemoveAt(0);
            }
        }

        protected async Task<Packet> ReadMessageOfTypeAsync(Packet packet, byte messageType)
        {
            return await ReadPayloadAsync(packet, new byte[] { messageType }).ConfigureAwait(false);
        }

        protected async Task RequestSshServiceAsync(string serviceName)
        {
            await SendMessageAsync("Requesting service: \"" + serviceName + "\".").ConfigureAwait(false);

            // SSH message 5 is a service request, and the reply expected below is 6, service
            // accept.
            Packet request = ToPacket(5);
            request.WriteString(serviceName);

            await ReadMessageOfTypeAsync(request, 6).ConfigureAwait(false);
            await SendMessageAsync("Service request \"" + serviceName + "\" accepted.").ConfigureAwait(false);
        }

        protected async Task<Packet> ReadPayloadAsync(Packet request, byte[] data)
        {
            await SendPacketInternalAsync(request).ConfigureAwait(false);
            return await ParsePacketAsync(data).ConfigureAwait(false);
        }

        protected internal virtual async Task ReadBufferAsync(SshChannel2 channel, byte[] buffer, int offset, int length)
        {
            int sent = 0;
            int chunk = 0;

            while (sent < length)
            {
                // Data cannot be sent while the peer's window is zero, so this waits for incoming
                // data, presumably a window adjustment, and fails if the connection or channel
                // goes away.
                while (channel.GetRemoteWindowBytes() == 0L)
                {
                    await WaitForDataAsync().ConfigureAwait(false);

                    if (!IsConnected() || channel.IsDisposed())
                        throw new SshException(ErrorKeyExchange, "Cannot send channel data: remote end disconnected before adjusting window.");
                }

                // The chunk is sized from the bytes still unsent. For example, with length 5000, a
                // first chunk of 3000 makes sent 3000, and the next call asks for 2000 starting at
                // offset + 3000.
                chunk = channel.CalculateSendSize(length - sent, MaxReceiveBuffer);
                await WriteBufferAsync(channel, buffer, offset + sent, chunk).ConfigureAwait(false);
                sent += chunk;
            }
        }

        protected async Task WriteAllAsync(SshChannel2 channel, byte[] buffer)
        {
            await ReadBufferAsync(channel, buffer, 0, buffer.Length).ConfigureAwait(false);
        }

        protected async Task DisconnectAsync(int code, string description)
        {
            await SendMessageAsync("Disconnecting: [" + code + "] " + description).ConfigureAwait(false);

            // The disconnect payload carries the reason code, the description and an empty
            // language tag.
            Packet disconnect = ToPacket(1);   //disconnect message
            disconnect.WriteInt(code);
            disconnect.WriteString(description);
            disconnect.WriteString("");

            await SendPacketInternalAsync(disconnect).ConfigureAwait(false);
        }

        protected async Task SendKeepAliveAsync(bool wantReply)
        {
            // Message 80 is a global request, and wantReply sets whether the peer must answer it.
            Packet keepAlive = ToPacket(80);
            keepAlive.WriteString("keepalive@openssh.com");
            keepAlive.WriteBool(wantReply);
            await SendPacketInternalAsync(keepAlive).ConfigureAwait(false);
        }

        protected async Task FlushOutputAsync(bool forceFlush)
        {
            await CloseLock.WaitAsync();
            try
            {
                if (OutgoingQueue.GetLength() <= 0)
                {
                    return;
                }

                if (forceFlush)
                {
                    try
                    {
                        // The queue is copied and cleared before the write, so it is empty even if
                        // the write throws.
                        byte[] pending = OutgoingQueue.ToArray();

                        OutgoingQueue.Clear();

                        await ReadPacketDataAsync(pending, pending.Length).ConfigureAwait(false);
                    }
                    catch (SshException ex)
                    {
                        // Error code 135 is rethrown as a MsgDisconnect error, and any other error
                        // is rethrown as it is.
                        if (ex.GetErrorCode() == 135)
                        {
                            throw new SshException(MsgDisconnect, "operation would block");
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
                else
                {
                    await ProcessDataAsync(OutgoingQueue.ToArray(), 1).ConfigureAwait(false);

                    // This path clears only after ProcessDataAsync returns, so a failure leaves
                    // the data queued.
                    OutgoingQueue.Clear();
                }
            }
            finally
            {
                CloseLock.Release();
            }
        }
    }
}
