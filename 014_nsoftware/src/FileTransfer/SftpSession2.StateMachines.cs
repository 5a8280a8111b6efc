/*
 * Each struct here is an async state machine for SftpSession2: it starts one awaited call, parks
 * itself with the task builder if that call is still pending, and completes the builder with a
 * result or an exception once the call finishes. The request structs forward an id and paths to
 * session methods such as ChangeModeAsync, ExecuteCommandAsync or RenameAsync. The dispatch
 * structs raise events on channelHost and skip the call when no host is set. RunLoopState runs
 * DispatchAsync and then, unless debugEnabled is set, CloseAsync. PacketReceiveState takes no
 * await: it puts length-prefixed packets back together from incoming chunks, using cursor fields
 * on the session that persist between calls.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FileTransfer;

#pragma warning disable 1591

namespace FileTransfer
{
    internal partial class SftpSession2 : SshSession3, ISftpRequestSender
    {
        private partial struct BuilderHolderState : IAsyncStateMachine
        {
            /// <summary>
            /// Hands the builder the boxed copy of this struct, so later continuations resume that
            /// heap instance and not a stale stack copy.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }
        /// <summary>
        /// Awaits ChangeModeAsync with the stored id and two paths. The struct's task finishes when
        /// that call does and carries any exception it throws.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ForwardRequestState : IAsyncStateMachine
        {
            /// <summary>
            /// Set to 0 while parked on the one await and to -2 once the builder is completed. Any
            /// value other than 0 on entry starts the call from the beginning, and resumption sets
            /// it to -1.
            /// </summary>
            public int State;

            /// <summary>
            /// Owns the Task seen by the caller. Every exit path calls either SetResult or
            /// SetException on it exactly once.
            /// </summary>
            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int Id;

            public string FirstPath;

            public string SecondPath;

            /// <summary>
            /// Keeps the pending awaiter across the return at suspension, since locals do not
            /// survive the return from MoveNext.
            /// </summary>
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // Works on a local copy of State, so the field is only written where the next
                // entry must see a new value.
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    // State 0 means this entry is a resumption after the awaited call finished.
                    // Any other value means a first run.
                    if (num != 0)
                    {
                        // ConfigureAwait(false) lets the continuation run on any thread instead of
                        // returning to a captured synchronization context.
                        awaiter = obj.ChangeModeAsync(Id, FirstPath, SecondPath).ConfigureAwait(false).GetAwaiter();
                        // When the call already finished, execution falls straight through to
                        // GetResult with no suspension and no boxing.
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            // Registers MoveNext as the continuation. On the first suspension the
                            // builder moves this struct to the heap, so the fields written just
                            // above go with it.
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Takes the saved awaiter back and clears the field, which drops the
                        // reference to the finished task so it is not held for the life of the
                        // machine.
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
                    }

                    // Rethrows any failure of the awaited task, which sends it to the catch below
                    // rather than to SetResult.
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    // Marks the machine finished before faulting the task, so a stray later
                    // MoveNext cannot treat it as parked at state 0.
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }

                // Reached on success from either path, whether the call finished at once or after
                // a resumption.
                State = -2;
                Builder.SetResult();
            }

            /// <summary>
            /// Called by the builder when it boxes the struct, forwarding the boxed instance as in
            /// the other machines.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }
        /// <summary>
        /// Holds no fields beyond State and Builder and does no work. Its task completes as soon as
        /// MoveNext runs.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NoAwaitStateA : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            void IAsyncStateMachine.MoveNext()
            {
                // The try block is empty, so the catch never runs and the path always reaches
                // SetResult.
                try
                {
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
        /// Same single-await shape as ForwardRequestState, but passes the id and three paths to
        /// ExecuteCommandAsync.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ExecuteWithPathsState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int Id;

            public string FirstPath;

            public string SecondPath;

            public string ThirdPath;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        // All three path fields are passed as they are. Whether null is accepted
                        // depends on ExecuteCommandAsync.
                        awaiter = obj.ExecuteCommandAsync(Id, FirstPath, SecondPath, ThirdPath).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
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
        /// Completes at once with no await, like NoAwaitStateA.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NoAwaitStateB : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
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
        /// Completes at once with no await, like NoAwaitStateA.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NoAwaitStateC : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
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
        /// Runs ExecuteCommandAsync with one path and fills the other two path arguments with empty
        /// strings.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ExecuteRequestState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int Id;

            public string Path;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        // The two "" arguments stand in the positions that ExecuteWithPathsState
                        // fills with SecondPath and ThirdPath.
                        awaiter = obj.ExecuteCommandAsync(Id, Path, "", "").ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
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
        /// Raises an error event on channelHost with the stored code and three strings, then
        /// completes when the handler's task completes.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ErrorDispatchState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int ErrorCode;

            public string Source;

            public string Detail;

            public string Context;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        // With no host attached, the machine finishes successfully without raising
                        // anything. A missing host is not treated as a failure.
                        if (obj.channelHost == null)
                        {
                            State = -2;
                            Builder.SetResult();
                            return;
                        }

                        // The cancellation token is fetched from the session at the moment of the
                        // call, not stored in the struct, so it reflects the session's state at
                        // dispatch time.
                        awaiter = obj.channelHost.FireError(ErrorCode, Source, Detail, Context, obj.GetCancellationToken()).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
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
        /// Completes at once with no await, like NoAwaitStateA.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NoAwaitStateD : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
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
        /// Completes at once with no await, like NoAwaitStateA.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NoAwaitStateE : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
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
        /// Two awaits in sequence: DispatchAsync on the stored channel and token, then
        /// CloseAsync(false, false) only when debugEnabled is false. State 0 is parked on the first
        /// await and state 1 on the second.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct RunLoopState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public SshChannel2 Request;

            public CancellationToken CancelToken;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    // Resuming after CloseAsync: only its result is left to observe before
                    // completing.
                    if (num == 1)
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
                        awaiter.GetResult();
                    }
                    else
                    {
                        // Resuming after DispatchAsync: restore the awaiter, then continue to its
                        // result and the close decision below.
                        if (num == 0)
                        {
                            awaiter = Awaiter;
                            Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            num = (State = -1);
                        }
                        else
                        {
                            // First entry: the stored Request and CancelToken go to DispatchAsync
                            // unchanged.
                            awaiter = obj.DispatchAsync(Request, CancelToken).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                num = (State = 0);
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }

                        // Any exception from DispatchAsync surfaces here and skips CloseAsync
                        // entirely, so a failed dispatch leaves closing to others.
                        awaiter.GetResult();
                        // debugEnabled is read after dispatch finishes, so a change made during
                        // dispatch takes effect here.
                        if (!obj.debugEnabled)
                        {
                            // When CloseAsync finishes at once, GetResult below runs inline and
                            // the method completes without reaching state 1.
                            awaiter = obj.CloseAsync(false, false).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // State 1 tells the next MoveNext to skip dispatch and only
                                // collect the close result.
                                num = (State = 1);
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }

                            awaiter.GetResult();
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
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }
        /// <summary>
        /// Reassembles packets from chunks. Each packet is a 4-byte big-endian length followed by
        /// that many bytes, and a packet or its length prefix may span any number of chunks.
        /// Progress lives on the session (retryCount, readCursor, bufferEnd, pendingBytes), not in
        /// this struct, so the next call continues where this one stopped.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct PacketReceiveState : IAsyncStateMachine
        {
            /// <summary>
            /// The value read into num here is only a starting value. Each loop branch overwrites
            /// num with the count it consumed before the loop subtracts it.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder Builder;

            /// <summary>
            /// Source of the incoming chunk. Its first Int32 gives how many payload bytes follow in
            /// it.
            /// </summary>
            public Packet Buffer;

            public SftpSession2 Owner;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    // Each pass consumes num bytes, either prefix or body, until the chunk is used
                    // up. A zero or negative count skips the loop and completes at once.
                    for (int availablePayload = Buffer.ReadInt32(); availablePayload > 0; availablePayload -= num)
                    {
                        // retryCount works as a phase flag here: 0 means still collecting the 4
                        // length-prefix bytes, 1 means collecting the packet body.
                        if (obj.retryCount == 0)
                        {
                            // Takes only what the prefix still lacks. With readCursor 2 and 10
                            // bytes available, num is 2, and the next pass starts on the body with
                            // the remaining 8.
                            num = Math.Min(availablePayload, 4 - obj.readCursor);
                            Buffer.ReadBytes(obj.lengthBuffer, obj.readCursor, num);
                            obj.readCursor += num;
                            // Once all four prefix bytes are in, the declared length is decoded
                            // and the body phase is set up.
                            if (obj.readCursor >= 4)
                            {
                                // Decodes the prefix from lengthBuffer at offset 0.
                                // StringHelper.ReadInt32 supplies the byte order.
                                obj.bufferEnd = StringHelper.ReadInt32(obj.lengthBuffer, 0);
                                // Zero, negative, or larger than 10485760 lengths fault the task,
                                // and no buffer is allocated for them.
                                if (obj.bufferEnd <= 0 || obj.bufferEnd > 10485760)
                                    throw new SshException(1098, "Invalid SFTP packet length.");
                                // sendBuffer serves as the body buffer here. It grows to fit a
                                // longer packet and is never shrunk, so it is reused for shorter
                                // ones.
                                if (obj.bufferEnd > obj.sendBuffer.Length)
                                    obj.sendBuffer = new byte[obj.bufferEnd];
                                // Resets the body count and switches phase, so the next pass, or
                                // the next chunk, writes body bytes from offset 0.
                                obj.pendingBytes = 0;
                                obj.retryCount = 1;
                            }
                        }
                        else
                        {
                            // Takes at most what the body still lacks. With bufferEnd 20,
                            // pendingBytes 12 and 15 available, num is 8, and the leftover 7 start
                            // the next packet's prefix on the following pass.
                            num = Math.Min(availablePayload, obj.bufferEnd - obj.pendingBytes);
                            Buffer.ReadBytes(obj.sendBuffer, obj.pendingBytes, num);
                            obj.pendingBytes += num;
                            // Exact equality marks completion, since num never lets pendingBytes
                            // pass bufferEnd.
                            if (obj.pendingBytes == obj.bufferEnd)
                            {
                                // Wraps the first bufferEnd bytes of sendBuffer as a Packet
                                // object.
                                Packet trackedLength = new Packet(obj.sendBuffer, 0, obj.bufferEnd);
                                // ReadByteValue is called once on the new packet and its value
                                // discarded before the packet is queued.
                                trackedLength.ReadByteValue();
                                // outgoingPacket is locked for the insert because other threads
                                // read and modify the same queue.
                                lock (obj.outgoingPacket)
                                {
                                    // FileHelpers.InsertByPriority places the packet by priority
                                    // rather than appending it.
                                    FileHelpers.InsertByPriority(trackedLength, obj.outgoingPacket);
                                }

                                // Resets both cursors to the prefix phase, so any bytes left in
                                // this chunk begin a new length prefix.
                                obj.readCursor = 0;
                                obj.retryCount = 0;
                                // Wakes every thread waiting on stateLock, after the packet is
                                // queued, so waiters find it when they check.
                                CollectionHelper.PulseAll(obj.stateLock);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An invalid length faults the task here. The session cursors keep whatever
                    // values they had when the throw happened.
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
        /// Raises the start-transfer event on channelHost with the id and both paths. Completes
        /// without raising it when no host is set.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct StartTransferDispatchState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int Id;

            public string RemotePath;

            public string LocalPath;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        // Same null-host shortcut as ErrorDispatchState: finishes successfully
                        // without raising the event.
                        if (obj.channelHost == null)
                        {
                            State = -2;
                            Builder.SetResult();
                            return;
                        }

                        // The handler's task is awaited, so this machine completes only after the
                        // handler finishes, and it faults if the handler throws.
                        awaiter = obj.channelHost.FireStartTransfer(Id, RemotePath, LocalPath, obj.GetCancellationToken()).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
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
        /// Passes the id and both path fields to RenameAsync and completes when that call
        /// completes.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct QueuedRequestState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int Id;

            public string RemotePath;

            public string LocalPath;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        // RemotePath goes in the first path position and LocalPath in the second,
                        // in that order.
                        awaiter = obj.RenameAsync(Id, RemotePath, LocalPath).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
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
        /// Raises the transfer event with the channel id, both paths, the length, the count, the
        /// data array and the flags array. Completes without raising it when no host is set.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct TransferDispatchState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int ChannelId;

            public string RemotePath;

            public string LocalPath;

            public long Length;

            public int Count;

            /// <summary>
            /// Arrays are reference types, so the handler sees the caller's own Data array, not a
            /// copy.
            /// </summary>
            public byte[] Data;

            /// <summary>
            /// Likewise the handler receives the caller's Flags array itself, and any element it
            /// writes is visible to the caller afterwards.
            /// </summary>
            public bool[] Flags;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        if (obj.channelHost == null)
                        {
                            State = -2;
                            Builder.SetResult();
                            return;
                        }

                        // All eight values plus the session's current cancellation token are
                        // passed straight through. Nothing here checks Count against Data's
                        // length.
                        awaiter = obj.channelHost.FireTransfer(ChannelId, RemotePath, LocalPath, Length, Count, Data, Flags, obj.GetCancellationToken()).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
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
        /// Raises the disconnected event on channelHost with the channel id and reason. Skipped
        /// when no host is set.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct DisconnectedDispatchState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int ChannelId;

            public string Reason;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        if (obj.channelHost == null)
                        {
                            State = -2;
                            Builder.SetResult();
                            return;
                        }

                        // A handler failure surfaces through GetResult below and faults this
                        // machine's task.
                        awaiter = obj.channelHost.FireDisconnected(ChannelId, Reason, obj.GetCancellationToken()).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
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
        /// Raises the end-transfer event on channelHost with the channel id and both paths. Skipped
        /// when no host is set.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct EndTransferDispatchState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public SftpSession2 Owner;

            public int ChannelId;

            public string RemotePath;

            public string LocalPath;

            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int num = State;
                SftpSession2 obj = Owner;
                try
                {
                    ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
                    if (num != 0)
                    {
                        if (obj.channelHost == null)
                        {
                            State = -2;
                            Builder.SetResult();
                            return;
                        }

                        // Same argument order as the start-transfer event: channel id, remote
                        // path, local path, then the session token.
                        awaiter = obj.channelHost.FireEndTransfer(ChannelId, RemotePath, LocalPath, obj.GetCancellationToken()).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            num = (State = 0);
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        num = (State = -1);
                    }

                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }

                // Success completion, reached only after the handler's task has finished without
                // error.
                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }
    }
}
