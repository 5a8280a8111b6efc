/*
 * Runs the session's asynchronous SSH steps as IAsyncStateMachine structs. Each MoveNext runs
 * until it reaches an await that has not finished, then stores that awaiter and a state number,
 * registers itself with its builder and returns; the builder calls MoveNext again to resume at
 * that point. State -1 means running, -2 means finished, and 0 or more names the await to resume
 * at. The machines share data through the owning SshSessionBase: key exchange fills its byte-array
 * properties, channel opening picks free numbers starting from session.ReadTimeout and stores
 * channels in session.Properties under the number's string, and the receive, poll and removal
 * steps look channels up there. Each machine catches any exception once and passes it to its
 * builder with SetException.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FileTransfer
{
    internal abstract partial class SshSessionBase : SshConnectionBase
    {
        #region Supporting Types (8)

        private partial struct KeyExchangeStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Reads up to six values in a fixed order through owner.ReadLineAsync, each tagged
            /// with a letter and sized from CipherSizes: A, C and an optional E for LocalIdentity,
            /// then B, D and an optional F for ServiceName. Each result is stored on the owner as
            /// soon as it arrives, so a later read that fails leaves the earlier properties already
            /// set.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                // State is copied into a local that picks which block to enter. A fresh start has
                // -1, so every block runs in order. A resume has the number of the read it paused
                // on.
                int state = State;
                SshSessionBase owner = Owner;
                try
                {
                    ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter awaiter;

                    // Each block runs on a fresh pass (state below zero) or when resuming at its
                    // own number. After a resume, state is reset to -1, so later blocks run and
                    // earlier blocks are skipped. For example, a resume at 1 skips the A block,
                    // finishes the C read, then continues into E, B, D and F.
                    if (state <= 0)
                    {
                        if (state == 0)
                        {
                            awaiter = Awaiter;
                            // The stored awaiter is cleared once it has been taken back, so the
                            // struct holds no reference to the finished task.
                            Awaiter = default(ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter);
                            state = State = -1;
                        }
                        else
                        {
                            // The first read uses the cipher block size for LocalIdentity as its
                            // length argument.
                            awaiter = owner.ReadLineAsync('A', CipherSizes.GetCipherBlockSize(owner.LocalIdentity)).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // The state number is stored before AwaitUnsafeOnCompleted so that
                                // the builder's later call to MoveNext enters this same block and
                                // collects the result. The return leaves the method without
                                // running any later block.
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        // GetResult rethrows any failure of the read, and the outer catch turns it
                        // into a faulted task.
                        owner.SignatureBlob = awaiter.GetResult();
                    }

                    if (state < 0 || state == 1)
                    {
                        if (state == 1)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter);
                            state = State = -1;
                        }
                        else
                        {
                            // The second read uses the cipher key size for LocalIdentity.
                            awaiter = owner.ReadLineAsync('C', CipherSizes.GetCipherKeySize(owner.LocalIdentity)).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 1;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        owner.HostKeyBlob = awaiter.GetResult();
                    }

                    // On a fresh pass, the E read happens only when LocalIdentity is not an AEAD
                    // cipher, so IvClientToServer keeps its earlier value otherwise. On a resume
                    // at 2, the check is not repeated because it already passed before the pause.
                    if (state == 2 || (state < 0 && !owner.IsAeadCipher(owner.LocalIdentity)))
                    {
                        if (state == 2)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter);
                            state = State = -1;
                        }
                        else
                        {
                            // The size for the E read comes from UserName and IsEncryptionReady,
                            // not from LocalIdentity.
                            awaiter = owner.ReadLineAsync('E', CipherSizes.GetMacKeySize(owner.UserName, owner.IsEncryptionReady)).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 2;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        owner.IvClientToServer = awaiter.GetResult();
                    }

                    if (state < 0 || state == 3)
                    {
                        if (state == 3)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter);
                            state = State = -1;
                        }
                        else
                        {
                            // The second group of reads mirrors the first group but sizes its
                            // values from ServiceName.
                            awaiter = owner.ReadLineAsync('B', CipherSizes.GetCipherBlockSize(owner.ServiceName)).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 3;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        owner.ExchangeF = awaiter.GetResult();
                    }

                    if (state < 0 || state == 4)
                    {
                        if (state == 4)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter);
                            state = State = -1;
                        }
                        else
                        {
                            awaiter = owner.ReadLineAsync('D', CipherSizes.GetCipherKeySize(owner.ServiceName)).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 4;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        owner.ExchangeK = awaiter.GetResult();
                    }

                    // The same AEAD rule applies here with ServiceName: the F read is skipped for
                    // an AEAD cipher, and PrivateKeyData is then left unchanged.
                    if (state == 5 || (state < 0 && !owner.IsAeadCipher(owner.ServiceName)))
                    {
                        if (state == 5)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable<byte[]>.ConfiguredTaskAwaiter);
                            state = State = -1;
                        }
                        else
                        {
                            // The size for the F read comes from Password and IsEncryptionReady.
                            awaiter = owner.ReadLineAsync('F', CipherSizes.GetMacKeySize(owner.Password, owner.IsEncryptionReady)).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 5;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        owner.PrivateKeyData = awaiter.GetResult();
                    }
                }
                catch (Exception exception)
                {
                    // -2 marks the machine as finished, so a stray later MoveNext would not match
                    // any resume branch.
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            /// <summary>
            /// Forwards to the builder, which keeps the boxed copy of this struct that later
            /// MoveNext calls run on.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Maps the channel number at the packet's current read position to a channel in
        /// session.Properties. When FlushPending is set, it also charges the packet's payload
        /// against that channel's remote window and may close the channel. The result is null only
        /// for an unknown id while IsKeepAlive is set.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ReceiveChannelStateMachine : IAsyncStateMachine
        {
            #region Fields

            public int State;

            public AsyncTaskMethodBuilder<SshChannel2> Builder;

            /// <summary>
            /// The next four bytes at the packet's read offset must hold the channel number,
            /// because the first step reads an Int32 from there.
            /// </summary>
            public Packet PacketBuffer;

            public SshSessionBase Session;

            public bool FlushPending;

            /// <summary>
            /// The found channel is kept in a field so it is still available to return after a
            /// resume from the close await.
            /// </summary>
            private SshChannel2 Channel;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            #endregion Fields

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                SshSessionBase session = Session;
                SshChannel2 result;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (state != 0)
                    {
                        int channelNumber = PacketBuffer.ReadInt32();
                        // Channels are keyed by the decimal string of their number, the same key
                        // that the open paths store under.
                        string channelId = channelNumber.ToString() ?? "";
                        if (!session.Properties.ContainsKey(channelId))
                        {
                            // With IsKeepAlive set, an unknown id yields null instead of an
                            // exception, so callers must allow for a null channel.
                            if (!session.IsKeepAlive)
                            {
                                string message = "Received channel message with an invalid channel id.";
                                throw new SshException(StateConnected, message);
                            }
                            result = null;
                        }
                        else
                        {
                            Channel = (SshChannel2)CollectionHelper.GetValue(session.Properties, channelId);
                            if (FlushPending)
                            {
                                // The consumed amount is the packet length minus nine header
                                // bytes. For example, a length of 109 gives 100.
                                int consumed = PacketBuffer.GetLength() - 5 - 4;
                                // When the first byte is 95, four more bytes are left out, so the
                                // same 109-byte packet charges 96.
                                if (PacketBuffer.GetByte(0) == 95)
                                {
                                    consumed -= 4;
                                }
                                Channel.ConsumeRemoteWindow(consumed);
                                // The close happens only when the remote window has fallen to half
                                // the maximum send buffer or less, and the other three session and
                                // channel flags all allow it. For example, with a buffer of 32768,
                                // a window of 16384 qualifies and 16385 does not.
                                if (Channel.GetRemoteWindow() <= session.GetMaxSendBuffer() / 2 && !session.IsConnectedFlag && session.IsKeyExchangeComplete() && Channel.IsActive())
                                {
                                    awaiter = session.CloseChannelAsync(Channel).ConfigureAwait(false).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        State = 0;
                                        Awaiter = awaiter;
                                        Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                    awaiter.GetResult();
                                }
                            }
                            result = Channel;
                        }
                    }
                    else
                    {
                        // This is the resume after CloseChannelAsync. GetResult surfaces any close
                        // failure, and the channel is still returned on success.
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        State = -1;
                        awaiter.GetResult();
                        result = Channel;
                    }
                }
                catch (Exception exception)
                {
                    State = -2;
                    // Channel is cleared on both exit paths so the finished machine keeps no
                    // reference to it.
                    Channel = null;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                Channel = null;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// When key exchange is complete, IsAuthenticated is false and channel polling is enabled,
        /// this machine may first await ReconnectAsync. It then snapshots the channels whose
        /// deadline has passed and awaits RemoveChannelAsync on each one in turn. An SshException
        /// from a removal is handed to HandleErrorAsync and does not stop the loop. Any other
        /// exception ends the whole machine.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PollChannelsStateMachine : IAsyncStateMachine
        {
            #region Fields

            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SshSessionBase Session;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            /// <summary>
            /// This list holds the snapshot taken before the loop. Channels added to Properties
            /// during the awaits are not visited until the next poll.
            /// </summary>
            private CertificateModel.AlgorithmList Channels;

            /// <summary>
            /// Index lives in a field so a resume continues with the same channel instead of
            /// starting the list again.
            /// </summary>
            private int Index;

            /// <summary>
            /// The caught exception and the flag are stored so that HandleErrorAsync can be awaited
            /// after the catch block has been left, and so both still hold their values after a
            /// resume.
            /// </summary>
            private object CaughtError;

            private int ErrorFlag;

            #endregion Fields

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                SshSessionBase session = Session;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    bool active = true;

                    // Resumes at 1 or 2 come from inside the loop, so the setup and the collection
                    // are skipped and control goes straight to the loop.
                    if (state != 1 && state != 2)
                    {
                        if (state == 0)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            state = State = -1;
                            awaiter.GetResult();
                        }
                        else if (!session.IsKeyExchangeComplete() || session.IsAuthenticated || !session.IsChannelPollingEnabled())
                        {
                            // When any gate condition fails, the machine completes without
                            // reconnecting or touching any channel.
                            active = false;
                        }
                        else if (session.GetKeepAliveInterval() > 0)
                        {
                            // A reconnect is awaited only when GetKeepAliveInterval is positive.
                            // After it completes, either at once or on a resume at 0, the
                            // collection below still runs.
                            awaiter = session.ReconnectAsync().ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                        }

                        if (active)
                        {
                            IEnumerator keys = CollectionHelper.GetKeys(session.Properties);
                            Channels = new CertificateModel.AlgorithmList();
                            // One tick reading is taken for the whole scan, so every channel is
                            // compared against the same moment.
                            long now = CertificateModel.Clock.GetTicks();
                            while (keys.MoveNext())
                            {
                                SshChannel2 channel = (SshChannel2)CollectionHelper.GetValue(session.Properties, keys.Current);
                                // A channel is due when its exit status is positive and its
                                // position is a positive tick value that now has passed. For
                                // example, position 1000 and now 1500 qualify; position 0 never
                                // does.
                                if (channel != null && channel.GetExitStatus() > 0 && channel.GetPosition() > 0L && now > channel.GetPosition())
                                {
                                    Channels.Add(channel);
                                }
                            }
                            Index = 0;
                        }
                    }

                    if (active)
                    {
                        while (Index < Channels.Count)
                        {
                            if (state != 2)
                            {
                                if (state != 1)
                                {
                                    // The error flag is cleared only when work on a new element
                                    // starts. A resume at 1 keeps the value from the current
                                    // element.
                                    ErrorFlag = 0;
                                }
                                try
                                {
                                    if (state != 1)
                                    {
                                        // Removals run one at a time, each awaited before the next
                                        // starts.
                                        awaiter = session.RemoveChannelAsync((SshChannel2)Channels[Index]).ConfigureAwait(false).GetAwaiter();
                                        if (!awaiter.IsCompleted)
                                        {
                                            State = 1;
                                            Awaiter = awaiter;
                                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        awaiter = Awaiter;
                                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                        state = State = -1;
                                    }
                                    awaiter.GetResult();
                                }
                                catch (SshException error)
                                {
                                    CaughtError = error;
                                    ErrorFlag = 1;
                                }
                            }

                            if (state == 2 || ErrorFlag == 1)
                            {
                                if (state == 2)
                                {
                                    awaiter = Awaiter;
                                    Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                    state = State = -1;
                                }
                                else
                                {
                                    SshException error = (SshException)CaughtError;
                                    // The error is handled before Index advances, so a failure in
                                    // HandleErrorAsync also ends the loop.
                                    awaiter = session.HandleErrorAsync(error).ConfigureAwait(false).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        State = 2;
                                        Awaiter = awaiter;
                                        Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        return;
                                    }
                                }
                                awaiter.GetResult();
                            }

                            // The stored error is dropped before moving on, so it cannot be
                            // handled twice.
                            CaughtError = null;
                            Index++;
                        }

                        Channels = null;
                    }
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Asks session.NegotiateAlgorithm to pick one entry from the client and server lists. It
        /// fails with an SshException that lists the server's algorithms when nothing matches.
        /// Otherwise it awaits SendMessageAsync to report the choice and then returns the chosen
        /// name.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NegotiateAlgorithmStateMachine : IAsyncStateMachine
        {
            #region Fields

            public int State;

            public AsyncTaskMethodBuilder<string> Builder;

            public SshSessionBase Session;

            public string[] ClientAlgorithms;

            public string[] ServerAlgorithms;

            /// <summary>
            /// AlgorithmKind is used only as text in the failure and selection messages.
            /// </summary>
            public string AlgorithmKind;

            /// <summary>
            /// The chosen name is kept in a field because the machine may pause on the report
            /// before returning it.
            /// </summary>
            private string Negotiated;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            #endregion Fields

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                SshSessionBase session = Session;
                string result;
                try
                {
                    string message;
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (state != 0)
                    {
                        Negotiated = session.NegotiateAlgorithm(ClientAlgorithms, ServerAlgorithms);
                        if (Negotiated == null)
                        {
                            // An empty ServerAlgorithms array gives an empty quoted list in the
                            // message.
                            message = "Could not negotiate " + AlgorithmKind + " algorithm. Remote host supports the following algorithms: \"" + StringHelper.Join(ServerAlgorithms, ",") + "\".";
                            throw new SshException(ErrorAuthentication, message);
                        }
                        // The report is sent before the result is returned, so a failed send
                        // faults the negotiation even though a match was found.
                        awaiter = session.SendMessageAsync("Selected " + AlgorithmKind + " algorithm: \"" + Negotiated + "\".")
                            .ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 0;
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        State = -1;
                    }
                    awaiter.GetResult();
                    result = Negotiated;
                }
                catch (Exception exception)
                {
                    State = -2;
                    // The field is cleared on both exit paths once the result has been copied out
                    // or the exception has been handed to the builder.
                    Negotiated = null;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                Negotiated = null;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Despite its name, this machine looks up the channel whose id is the decimal string of
        /// session.ReadTimeout and awaits RemoveChannelAsync on it. Its result carries only
        /// completion or failure.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SendMessageStateMachine : IAsyncStateMachine
        {
            #region Fields

            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SshSessionBase Session;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            #endregion Fields

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                SshSessionBase session = Session;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (state != 0)
                    {
                        // GetChannelById receives the same string form that the open paths use as
                        // keys in Properties.
                        awaiter = session.RemoveChannelAsync(session.GetChannelById(session.ReadTimeout.ToString() ?? ""))
                            .ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 0;
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        State = -1;
                    }
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Closes Channel. When session.IsFirstKex is set, it awaits SendEofAsync first and then
        /// sends the close. Otherwise it sends only the close. A failed EOF faults the task, and
        /// the close is not attempted.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct KeepAliveStateMachine3 : IAsyncStateMachine
        {
            #region Fields

            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SshSessionBase Session;

            public SshChannel2 Channel;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            #endregion Fields

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                SshSessionBase session = Session;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    // A resume at 0 comes after the EOF and falls through to the close. A resume
                    // at 1 comes after the close and goes straight to collecting its result.
                    if (state != 1)
                    {
                        if (state == 0)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            State = -1;
                            awaiter.GetResult();
                        }
                        else if (session.IsFirstKex)
                        {
                            awaiter = Channel.SendEofAsync().ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                        }

                        // The close is sent on every path that gets this far, whether or not an
                        // EOF was sent.
                        awaiter = Channel.SendCloseAsync().ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 1;
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        State = -1;
                    }
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Checks IsTracing, takes session.RekeyLock, picks the first free channel number starting
        /// from session.ReadTimeout, reports the attempt, then creates and registers the channel
        /// under that number. The lock is held from the search until the channel is stored, so two
        /// opens cannot claim the same number.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct OpenChannelStateMachine : IAsyncStateMachine
        {
            #region Fields

            public int State;

            public AsyncTaskMethodBuilder<SshChannel2> Builder;

            public SshSessionBase Session;

            public string ChannelType;

            /// <summary>
            /// The lock wait has its own awaiter field because WaitAsync's task is not configured
            /// with ConfigureAwait.
            /// </summary>
            private TaskAwaiter LockAwaiter;

            /// <summary>
            /// The candidate number is kept in a field because it is needed after the report await
            /// to create and register the channel.
            /// </summary>
            private int CandidateId;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            #endregion Fields

            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                SshSessionBase session = Session;
                SshChannel2 result;
                try
                {
                    if (state != 1)
                    {
                        TaskAwaiter lockAwaiter;
                        if (state == 0)
                        {
                            lockAwaiter = LockAwaiter;
                            LockAwaiter = default(TaskAwaiter);
                            state = State = -1;
                        }
                        else
                        {
                            // When IsTracing is false, this throws before the lock is taken, so
                            // nothing needs to be released.
                            if (!session.IsTracing)
                            {
                                throw new SshException(StateIdle, "Cannot create an SSH channel before authentication is complete.");
                            }
                            lockAwaiter = session.RekeyLock.WaitAsync().GetAwaiter();
                            if (!lockAwaiter.IsCompleted)
                            {
                                State = 0;
                                LockAwaiter = lockAwaiter;
                                Builder.AwaitUnsafeOnCompleted(ref lockAwaiter, ref this);
                                return;
                            }
                        }
                        lockAwaiter.GetResult();
                    }

                    try
                    {
                        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                        if (state != 1)
                        {
                            // The search begins at the last number used, stored in ReadTimeout,
                            // and wraps modulo GetChannelBufferSize. For example, with a start of
                            // 6 and a size of 8, where 6 and 7 are taken, it tries 6, 7 and then
                            // 0. Coming back to the start number means every slot is taken, and
                            // the method throws. A buffer size of zero makes the modulo throw
                            // DivideByZeroException.
                            CandidateId = session.ReadTimeout;
                            while (CollectionHelper.GetValue(session.Properties, CandidateId.ToString() ?? "") != null)
                            {
                                CandidateId = (CandidateId + 1) % session.GetChannelBufferSize();
                                if (CandidateId == session.ReadTimeout)
                                {
                                    throw new SshException(StateIdle, "No channels available.");
                                }
                            }
                            // The chosen number becomes the starting point for the next search.
                            session.ReadTimeout = CandidateId;

                            awaiter = session.SendMessageAsync(
                                "Attempting to open \"" +
                                ChannelType +
                                "\" channel [" +
                                CandidateId +
                                "]."
                            ).ConfigureAwait(false).GetAwaiter();

                            if (!awaiter.IsCompleted)
                            {
                                // The local state is also set to 1, so the finally block below
                                // sees a value that is not negative and keeps the lock held while
                                // the machine is paused.
                                state = State = 1;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            state = State = -1;
                        }
                        awaiter.GetResult();

                        // The channel is created only after the report has completed, so a failed
                        // report leaves no entry in Properties.
                        SshChannel2 channel = session.CreateChannel(session, ChannelType, CandidateId.ToString() ?? "");
                        // The same number serves as both the Properties key and the first argument
                        // to SetLocalWindow.
                        channel.SetLocalWindow(CandidateId, session.GetMaxSendBuffer(), session.GetMaxReceiveBuffer());
                        CollectionHelper.SetValue(session.Properties, CandidateId.ToString() ?? "", channel);
                        result = channel;
                    }
                    finally
                    {
                        // The lock is released only when the machine is really leaving this block,
                        // whether by success or by an exception; state is -1 in both cases. A
                        // pause at 1 leaves with state 1 and keeps it held.
                        if (state < 0)
                        {
                            session.RekeyLock.Release();
                        }
                    }
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                Builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct ChannelConfirmationStateMachine : IAsyncStateMachine
        {
            #region Fields

            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SshSessionBase Session;

            public Packet PacketBuffer;

            /// <summary>
            /// The local number is chosen by the same wrapping search from ReadTimeout that the
            /// open path uses, but here without taking RekeyLock.
            /// </summary>
            private int ChannelId;

            private string ChannelKind;

            private int RemoteId;

            private long InitialWindow;

            private int MaxPacket;

            /// <summary>
            /// A one-element array lets SendKeyExchangeAsync report its approval back across the
            /// await. It starts false, so a request that is never approved is treated as denied.
            /// </summary>
            private bool[] Approved;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            #endregion Fields

            /// <summary>
            /// Handles a channel request read from PacketBuffer. It picks a free local number,
            /// reads the kind, the remote id, the window and the maximum packet size, and asks
            /// SendKeyExchangeAsync whether to approve. On denial it builds a message-92 reply. On
            /// approval it creates, configures and registers the channel, builds a message-91 reply
            /// and awaits ReceiveMessageAsync on the new channel. In both cases it finally sends
            /// the reply through SendPacketInternalAsync.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int state = State;
                SshSessionBase session = Session;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (state != 2)
                    {
                        if (state != 1)
                        {
                            if (state == 0)
                            {
                                awaiter = Awaiter;
                                Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                                state = State = -1;
                            }
                            else
                            {
                                // ReadTimeout is updated before the packet is parsed, so a
                                // malformed packet still moves the starting point for the next
                                // search.
                                ChannelId = session.ReadTimeout;
                                while (CollectionHelper.GetValue(session.Properties, ChannelId.ToString() ?? "") != null)
                                {
                                    ChannelId = (ChannelId + 1) % session.GetChannelBufferSize();
                                    if (ChannelId == session.ReadTimeout)
                                    {
                                        throw new SshException(StateIdle, "No channels available.");
                                    }
                                }
                                session.ReadTimeout = ChannelId;

                                // The fields must be read in this order: string, then three Int32
                                // values. The window is widened to long but still comes from a
                                // four-byte read.
                                ChannelKind = PacketBuffer.ReadString();
                                RemoteId = PacketBuffer.ReadInt32();
                                InitialWindow = PacketBuffer.ReadInt32();
                                MaxPacket = PacketBuffer.ReadInt32();
                                // Whatever bytes remain after the fixed fields are passed on
                                // unparsed as extra data.
                                byte[] extraData = PacketBuffer.GetBytes(PacketBuffer.GetOffset(), PacketBuffer.GetLength() - PacketBuffer.GetOffset());
                                Approved = new bool[1];
                                awaiter = session.SendKeyExchangeAsync(ChannelId.ToString() ?? "", ChannelKind, extraData, Approved, session.GetCancellationToken())
                                    .ConfigureAwait(false).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    State = 0;
                                    Awaiter = awaiter;
                                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                            }
                            awaiter.GetResult();

                            // The denial reuses PacketBuffer for the reply, addressed to the
                            // remote id with code 2 and a fixed text. No channel is created and no
                            // Properties entry is added.
                            if (!Approved[0])
                            {
                                PacketBuffer = SshSessionBase.ToPacket(92);
                                PacketBuffer.WriteInt32(RemoteId);
                                PacketBuffer.WriteInt32(2);
                                PacketBuffer.WriteString("Connection denied by software.");
                                PacketBuffer.WriteString("");
                            }
                            else
                            {
                                SshChannel2 channel = session.CreateChannel(session, ChannelKind, ChannelId.ToString() ?? "");
                                // The local window is keyed by ChannelId, the number found by
                                // the search above.
                                channel.SetLocalWindow(ChannelId, session.GetMaxSendBuffer(), session.GetMaxReceiveBuffer());
                                // The remote side's id, window and packet limit come from the
                                // request that was just parsed.
                                channel.SetRemoteWindow(RemoteId, InitialWindow, MaxPacket);
                                // The channel is registered before the reply is built, so lookups
                                // by its number succeed while ReceiveMessageAsync runs.
                                CollectionHelper.SetValue(session.Properties, ChannelId.ToString() ?? "", channel);
                                // The reply fields are taken back from the configured channel and
                                // are not copied from the request.
                                PacketBuffer = SshSessionBase.ToPacket(91);
                                PacketBuffer.WriteInt32(channel.GetRecipientChannel());
                                PacketBuffer.WriteInt32(channel.GetLocalWindow());
                                PacketBuffer.WriteInt32(channel.GetRemoteWindow());
                                PacketBuffer.WriteInt32(channel.GetLocalPacketSize());

                                // ReceiveMessageAsync is awaited before the confirmation is sent,
                                // so the reply goes out only after it completes, and a failure
                                // there means no reply is sent.
                                awaiter = session.ReceiveMessageAsync(channel, session.GetCancellationToken()).ConfigureAwait(false).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    State = 1;
                                    Awaiter = awaiter;
                                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                                awaiter.GetResult();
                            }
                        }
                        else
                        {
                            // This resume after ReceiveMessageAsync falls through to send the
                            // confirmation that was already built in PacketBuffer.
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            state = State = -1;
                            awaiter.GetResult();
                        }

                        // This single send serves both outcomes because PacketBuffer already holds
                        // either the denial or the confirmation.
                        awaiter = session.SendPacketInternalAsync(PacketBuffer).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 2;
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        State = -1;
                    }
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    State = -2;
                    // The parsed kind and the approval array are dropped on both exit paths so the
                    // finished machine keeps neither.
                    ChannelKind = null;
                    Approved = null;
                    Builder.SetException(exception);
                    return;
                }

                State = -2;
                ChannelKind = null;
                Approved = null;
                Builder.SetResult();
            }
        }

        #endregion Supporting Types
    }
}
