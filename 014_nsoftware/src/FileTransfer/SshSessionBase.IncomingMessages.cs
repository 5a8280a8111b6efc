/*
 * Dispatches one incoming SSH packet by its message type: disconnects, ignore/debug messages,
 * extension info, key exchange steps, global keepalive requests and per-channel messages. Shared
 * fields such as State, ConnectAttempts and the Properties channel table tie key exchange to
 * channel handling, so channel data is accepted only once State reaches 4 after a completed
 * exchange. The method returns true when it consumed the packet and false when the type is left
 * for the caller.
 */
using CertificateModel;
using System.Collections;
using System.Threading.Tasks;

namespace FileTransfer
{
    internal abstract partial class SshSessionBase : SshConnectionBase
    {
        /// <summary>
        /// Before the switch it refreshes the receive deadline, and while IsConnectedFlag is set it
        /// accepts only a KEXINIT, which clears the flag and restarts the exchange at State 0.
        /// </summary>
        private async Task<bool> HandleIncomingMessageAsync(Packet reader)
        {
            SshChannel2 channel = null;
            // Pushes the deadline forward on every incoming packet; for example an interval of 15
            // with an ErrorProtocol factor of 1000 puts it 15000 clock units after now.
            MaxBytes = Clock.Now() + GetKeepAliveInterval() * ErrorProtocol;
            MaxPacketSize = 0;
            if (IsConnectedFlag && SshSessionBase.ReadMessageType(reader) == 20)
            {
                State = 0;
                IsConnectedFlag = false;
            }
            else if (IsConnectedFlag)
            {
                // While the flag is set, any packet other than type 20 is refused and left to the
                // caller.
                return false;
            }
            switch (SshSessionBase.ReadMessageType(reader))
            {
                case 1:
                    {
                        // Disconnect body: reason code, description text, then a language tag that
                        // is read and discarded.
                        int reasonCode = reader.ReadInt32();
                        string description = reader.ReadString();
                        reader.ReadString();
                        await SendMessageAsync("Disconnected: [" + reasonCode + "] " + description).ConfigureAwait(false);
                        await DisconnectAsync(false, false).ConfigureAwait(false);
                        break;
                    }
                case 2:
                case 4:
                    {
                        // Ignore and debug packets are dropped unless IsX11Forwarded is set, no
                        // key exchange has completed yet (ConnectAttempts is only raised on
                        // NEWKEYS) and State is not 4; only then are they treated as an error.
                        if (!IsX11Forwarded || ConnectAttempts != 0 || State == 4)
                            break;
                        // Without strict key exchange the connection is logged and closed first;
                        // in both branches the method then throws.
                        if (!IsStrictKeyExchange())
                        {
                            await ProcessInputAsync("Received unexpected message SSH_MSG_IGNORE during key exchange, disconnecting the connection.").ConfigureAwait(false);
                            await DisconnectAsync(false, false).ConfigureAwait(false);
                        }
                        throw new SshException(1024, "Received unexpected message SSH_MSG_IGNORE.");
                    }
                case 7:
                    {
                        // Extension info is accepted only after keys are established; earlier it
                        // aborts the session.
                        if (State != 4)
                            throw new SshException(13003, "Received unexpected message SSH_MSG_EXT_INFO.");
                        // The body is a count followed by that many name/value string pairs; names
                        // other than server-sig-algs are read and skipped so the offset stays
                        // aligned.
                        int extensionCount = reader.ReadInt32();
                        for (int i = 0; i < extensionCount; i++)
                        {
                            string extensionName = reader.ReadString();
                            string extensionValue = reader.ReadString();
                            if (extensionName.Equals("server-sig-algs"))
                            {
                                ServerBanner = extensionValue;
                                if (LogLevelThreshold >= 2)
                                {
                                    // The comma-separated list is split only for the log line;
                                    // ServerBanner keeps the raw value.
                                    string[] algorithms = StringHelper.Split(ServerBanner, ",", true);
                                    await SendLogAsync(2, "Reading remote enabled public key signature algorithms: \r\n        " + StringHelper.Join(algorithms, ",\r\n        ")).ConfigureAwait(false);
                                }
                            }
                        }
                        break;
                    }
                case 20:
                    {
                        // In State 4 this is a renegotiation, so the reply step runs before the
                        // peer's KEXINIT is processed; from any state other than 0 or 4 a new
                        // KEXINIT means two exchanges overlap and is rejected.
                        if (State == 4)
                        {
                            await SendMessageAsync("Server requested renegotiation of SSH session keys. Beginning key exchange.").ConfigureAwait(false);
                            await ReceiveKexReplyAsync().ConfigureAwait(false);
                        }
                        else if (State != 0)
                        {
                            throw new SshException(13003, "Received unexpected message SSH_MSG_KEXINIT during kex exchange.");
                        }
                        await ProcessKexMessageAsync(reader).ConfigureAwait(false);
                        // State 1 marks that the peer's KEXINIT has been processed; NEWKEYS is
                        // accepted only once State reaches 3.
                        State = 1;
                        break;
                    }
                case 21:
                    {
                        if (State != 3)
                            throw new SshException(13003, "Received unexpected message SSH_MSG_NEWKEYS.");
                        // During a rekey an extra read step follows the write before the exchange
                        // is reported complete.
                        await WritePacketAsync().ConfigureAwait(false);
                        if (IsRekeying)
                            await ReadPacketAsync().ConfigureAwait(false);
                        await SendMessageAsync("Key exchange complete.").ConfigureAwait(false);
                        if (IsTracing && HostName.Equals("zlib@openssh.com"))
                            await ReceiveLoopAsync2().ConfigureAwait(false);
                        // Counts completed exchanges, which makes later ignore/debug packets
                        // harmless.
                        ConnectAttempts = ConnectAttempts + 1;
                        State = 4;
                        // Resets the sent-byte counter for the new keys.
                        BytesSent = 0;
                        await WaitForReplyAsync(2).ConfigureAwait(false);
                        // Properties holds the open channels; each one whose remote window is at
                        // most half the maximum send buffer (32768 when that buffer is 65536) is
                        // passed to CloseChannelAsync.
                        IEnumerator enumerator = CollectionHelper.GetEnumerator(Properties.Values);
                        while (enumerator.MoveNext())
                        {
                            SshChannel2 openChannel = (SshChannel2)enumerator.Current;
                            if (openChannel.GetRemoteWindow() <= GetMaxSendBuffer() / 2)
                                await CloseChannelAsync(openChannel).ConfigureAwait(false);
                        }
                        await ProcessKeyExchangeAsync().ConfigureAwait(false);
                        break;
                    }
                case 80:
                    {
                        // The offset is saved so a request other than keepalive can be rewound and
                        // handed back unread to the caller.
                        int offset = reader.GetOffset();
                        string requestName = reader.ReadString();
                        bool wantReply = reader.ReadBoolean();
                        if (!StringHelper.Matches(requestName, "keepalive@openssh.com"))
                        {
                            reader.SetOffset(offset);
                            return false;
                        }
                        if (wantReply)
                        {
                            // Type 82 is the standard request-failure reply, which is enough to
                            // answer a keepalive.
                            Packet reply = SshSessionBase.ToPacket(82);
                            await SendPacketInternalAsync(reply).ConfigureAwait(false);
                        }
                        break;
                    }
                case 90:
                    {
                        // This message is handled here only when IsTracing is set; otherwise the
                        // caller receives it.
                        if (!IsTracing)
                            return false;
                        await SendPacketAsync(reader).ConfigureAwait(false);
                        try
                        {
                            // Channels are keyed in Properties by a number rendered as a string,
                            // so the lookup uses ReadTimeout as text.
                            channel = GetChannelById(ReadTimeout.ToString() ?? "");
                            if (GetConnectTimeout() > 0)
                            {
                                // A positive timeout is stored on the channel and turned into an
                                // absolute deadline scaled by TimeoutScale.
                                channel.SetExitStatus(GetConnectTimeout());
                                channel.SetPosition(Clock.Now() + channel.GetExitStatus() * TimeoutScale);
                            }
                        }
                        catch (SshException ex)
                        {
                            // A lookup failure is reported rather than thrown, leaving channel
                            // null so the open notification is skipped.
                            await ReportErrorAsync(ex).ConfigureAwait(false);
                        }
                        if (channel == null)
                            break;
                        await OnChannelClosedAsync(channel, GetCancellationToken()).ConfigureAwait(false);
                        break;
                    }
                case 93:
                    {
                        // For every channel message ProcessPacketAsync resolves the target channel
                        // from the packet; null means no channel was found and the packet is
                        // dropped as handled.
                        channel = await ProcessPacketAsync(reader, false).ConfigureAwait(false);
                        if (channel == null)
                            break;
                        // The window increment is read as a 4-byte number after the channel field.
                        await SendWindowAdjustAsync(channel, reader.ReadNumber(4)).ConfigureAwait(false);
                        break;
                    }
                case 94:
                    {
                        // Channel data before keys are established is not consumed here.
                        if (State != 4)
                            return false;
                        channel = await ProcessPacketAsync(reader, true).ConfigureAwait(false);
                        if (channel == null)
                            break;
                        // Incoming data refreshes the channel's deadline when it has a timeout.
                        if (channel.GetExitStatus() > 0)
                            channel.SetPosition(Clock.Now() + channel.GetExitStatus() * TimeoutScale);
                        // While data is already queued, new data is queued behind it so order is
                        // kept; only with an empty queue is it processed directly, handled as a
                        // message or forwarded.
                        if (channel.GetPendingSize() > 0)
                            await channel.EnqueueAsync(reader.ReadBytes()).ConfigureAwait(false);
                        else if (channel.GetMaxPacketBytes() > 0 || channel.GetCommand().Length > 0)
                            await channel.ProcessIncomingAsync(reader.ReadBytes()).ConfigureAwait(false);
                        else if (channel.IsEnabled)
                            await channel.HandleMessageAsync(reader).ConfigureAwait(false);
                        else
                            await SendPacketAsync(channel, reader, GetCancellationToken()).ConfigureAwait(false);
                        break;
                    }
                case 95:
                    {
                        channel = await ProcessPacketAsync(reader, true).ConfigureAwait(false);
                        if (channel == null)
                            break;
                        await OnChannelPacketAsync(channel, reader, GetCancellationToken()).ConfigureAwait(false);
                        break;
                    }
                case 96:
                    {
                        channel = await ProcessPacketAsync(reader, false).ConfigureAwait(false);
                        if (channel == null)
                            break;
                        // After logging, this message is passed to OnChannelOpenedAsync.
                        await SendMessageAsync("Reached end of data channel [" + channel.GetLabel() + "].").ConfigureAwait(false);
                        await OnChannelOpenedAsync(channel, GetCancellationToken()).ConfigureAwait(false);
                        break;
                    }
                case 97:
                    {
                        channel = await ProcessPacketAsync(reader, false).ConfigureAwait(false);
                        if (channel == null)
                            break;
                        // The channel is dropped from the Properties table under its local number
                        // so later lookups and the rekey window scan no longer see it.
                        await RemoveChannelAsync(channel).ConfigureAwait(false);
                        Properties.Remove(channel.GetLocalWindow().ToString() + "");
                        await SendMessageAsync("SSH channel [" + channel.GetLabel() + "] closed.").ConfigureAwait(false);
                        await SendMessageAsync(channel, GetCancellationToken()).ConfigureAwait(false);
                        break;
                    }
                case 98:
                    {
                        channel = await ProcessPacketAsync(reader, false).ConfigureAwait(false);
                        if (channel == null)
                            break;
                        string requestName = reader.ReadString();
                        bool wantReply = reader.ReadBoolean();
                        // A one-element array lets ProcessMessageAsync report through its
                        // parameter whether the request was accepted.
                        bool[] handled = new bool[1] { false };
                        bool isKeepAlive = StringHelper.Matches(requestName, "keepalive@openssh.com");
                        // With UseCompression set, a winadj request only zeroes MaxSessionBytes
                        // and stays unhandled, so a wanted reply is a failure; keepalive is always
                        // accepted without further processing.
                        if (UseCompression && StringHelper.Matches(requestName, "winadj@putty.projects.tartarus.org"))
                            MaxSessionBytes = 0;
                        else if (isKeepAlive)
                            handled[0] = true;
                        else
                        {
                            await ProcessMessageAsync(channel, requestName, reader, handled, GetCancellationToken()).ConfigureAwait(false);
                        }
                        if (wantReply)
                        {
                            Packet reply = null;
                            // Types 99 and 100 are the standard channel success and failure
                            // replies, addressed to the peer's recipient channel number.
                            if (handled[0])
                                reply = SshSessionBase.ToPacket(99);
                            else
                                reply = SshSessionBase.ToPacket(100);
                            reply.WriteInt32(channel.GetRecipientChannel());
                            await channel.SendMessageAsync(reply).ConfigureAwait(false);
                        }
                        // Accepted requests other than keepalive are dispatched only after the
                        // reply has been sent, so the peer sees the answer first.
                        if (handled[0] && !isKeepAlive)
                            await DispatchMessageAsync(channel, requestName, reader, GetCancellationToken()).ConfigureAwait(false);
                        break;
                    }
                default:
                    // Unknown message types are left unconsumed for the caller.
                    return false;
            }
            return true;
        }
    }
}
