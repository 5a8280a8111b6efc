/*
 * Runs queued remote operations on an SFTP channel as small phase machines, so one request is sent
 * in one call and its reply is handled in a later call. DeleteRemoteFileAsync moves a state from
 * sending the request, to waiting for its reply, to reporting the outcome and removing the task.
 * KeepAliveAsync drains incoming messages and routes each one to the task whose pending
 * acknowledgements hold the message's request id. DownloadAsync queues a request and calls
 * FinalizeAsync until that state reaches ModeMaximum, and it releases its cache reference on every
 * exit. The remaining helpers wrap a byte array or a bare request in a new TransferState and start
 * it.
 */
using System;
using FileTransfer;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FileTransfer {
    internal partial class SftpSession : UploadSession 
        {

        /// <summary>
        /// Each call resumes at state.Phase: phase 0 builds and sends the request, phase 2 waits
        /// for a queued reply, and TypeEleven reports the outcome and removes the task.
        /// </summary>
        private async Task DeleteRemoteFileAsync(TransferState state)
        {
            try
            {
                // Rethrowing a stored error sends a state that has already failed through the
                // catch, so it is reported and moved to TypeEleven without sending anything.
                if (state.PendingError != null)
                    throw state.PendingError;

                if (state.Phase == 0)
                {
                    string absPath = state.RemotePath;
                    // Only a path that does not already start with the root prefix derived from
                    // state.Append is joined onto the host-specific base.
                    if (!state.RemotePath.StartsWith(FileHelpers.ConvertBackslashRoot(state.Append, "\\"), StringComparison.Ordinal))
                        absPath = FileHelpers.JoinPathForHost(state.Append, state.Host, state.RemotePath);

                    Packet sftpMessage = FileHelpers.CreateRequest(13);
                    sftpMessage.WriteString(absPath, GetSession().GetEncoding());

                    int requestId = await SendRequestIdAsync(sftpMessage).ConfigureAwait(false);
                    // Recording the request id lets KeepAliveAsync attach the matching reply to
                    // this state.
                    state.AddAck(requestId);
                    state.Phase = 2;
                }

                if (state.Phase == 2)
                {
                    // With no reply queued yet, the request is flushed and Phase stays 2, so a
                    // later call checks again.
                    if (state.PacketCount() == 0)
                    {
                        await GetSession().FlushAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        int requestId = state.PeekAck();
                        Packet reply = state.PeekPacket();
                        await SendWithLabelAsync(reply, 101, 0, requestId, "File delete").ConfigureAwait(false);
                        // The ack and the packet are removed only after SendWithLabelAsync
                        // returns. If it throws, both stay queued and the catch moves the state to
                        // TypeEleven.
                        state.RemoveAck();
                        state.DequeuePacket();
                        state.Phase = TypeEleven;
                    }
                }
            }
            catch (Exception e)
            {
                // Other exceptions are wrapped so that GetCode and GetDescription are available
                // for reporting.
                state.PendingError = e is SshException ? (SshException)e : new SshException(e);

                await encodingSettings.ReportErrorAsync(state.FileName, state.PendingError.GetCode(), state.PendingError.GetDescription(), state.LocalPath, state.RemotePath, GetCancellationToken()).ConfigureAwait(false);
                state.Phase = TypeEleven;
            }

            if (state.Phase == TypeEleven)
            {
                // Success is reported as code 0 with an empty message, and completion is reported
                // only when FileName is non-empty.
                int e = state.PendingError == null ? 0 : state.PendingError.GetCode();
                string m = state.PendingError == null ? "" : state.PendingError.GetDescription();
                if (!StringHelper.IsNullOrEmpty(state.FileName))
                    await encodingSettings.ReportCompletedAsync(state.FileName, e, m, state.RemotePath, state.Host, GetCancellationToken()).ConfigureAwait(false);

                // ModeMaximum is the terminal phase that the DownloadAsync loop waits for.
                state.Phase = ModeMaximum;
                RemoveTask(state);
            }
        }

        private async Task KeepAliveAsync()
        {
            if (GetSession() == null) return;
            // The flag blocks re-entry, so an overlapping caller waits briefly on syncRoot and
            // returns without draining.
            if (isClosed)
            {
                await CollectionHelper.DelayAsync(syncRoot, 20).ConfigureAwait(false);
                return;
            }
            isClosed = true;

            bool replied = true;
            try
            {
                while (GetMessageCount() > 0)
                {
                    Packet message = PeekMessage();
                    DequeueMessage();

                    // The request id is matched against each task's pending acks. Only the first
                    // matching task receives the message, and a message that matches no task is
                    // dequeued and dropped.
                    int requestId = message.ReadInt32(1);

                    for (int i = 0; i < GetTaskCount(); i++)
                    {
                        TransferState task = GetTask(i);
                        if (!task.ContainsAck(requestId))
                            continue;

                        task.EnqueuePacket(message);

                        // Tasks whose Port is 19 are processed at once. Other tasks pick up the
                        // packet on their own next phase step.
                        if (task.Port == 19)
                            await RemoveFileAsync(task).ConfigureAwait(false);
                        break;
                    }
                }

                replied = await WaitForReplyAsync().ConfigureAwait(false);
            }
            finally
            {
                // The flag is cleared in finally so that an exception cannot leave it set and
                // block every later drain.
                isClosed = false;
            }

            if (!replied)
            {
                await CollectionHelper.DelayAsync(syncRoot, 20).ConfigureAwait(false);
                OnDrained();
            }
        }

        private async Task RemoveCachedEntriesAsync(string key)
        {
            if (entryCache.Count == 0) return;

            // Entries for a key are removed under the key with "True" or "False" appended, which
            // matches the flag passed to FindCachedEntry, and each entry found is sent before the
            // next lookup.
            byte[] data = FindCachedEntry(key, true);

            if (data != null)
            {
                entryCache.Remove(key + true.ToString());
                await SendBlockAsync(data).ConfigureAwait(false);
            }

            data = FindCachedEntry(key, false);

            if (data != null)
            {
                entryCache.Remove(key + false.ToString());
                await SendBlockAsync(data).ConfigureAwait(false);
            }
        }

        private async Task SendFileAsync()
        {
            TransferState state = CreateState(25);
            state.Iv = payload;

            await StartSessionAsync(state).ConfigureAwait(false);

            // The payload is cleared only after the start completes. If StartSessionAsync throws,
            // payload is kept.
            payload = null;
        }

        private async Task SendBlockAsync(byte[] data)
        {
            TransferState message = CreateState(25);
            message.Iv = data;

            await StartSessionAsync(message).ConfigureAwait(false);
        }

        private async Task<string> ReadHeaderAsync(bool skipSend)
        {
            TransferState message = CreateState(3);
            // With skipSend set, the state is created but never started and its FileName is
            // returned. Otherwise the method returns an empty string.
            if (skipSend) return message.FileName;

            await StartSessionAsync(message).ConfigureAwait(false);
            return "";
        }

        private async Task<string> ReadNameAsync(bool skipSend)
        {
            TransferState message = CreateState(6);
            if (skipSend) return message.FileName;

            await StartSessionAsync(message).ConfigureAwait(false);
            return "";
        }

        private async Task<string> ReadPathAsync(bool skipSend)
        {
            TransferState message = CreateState(14);
            if (skipSend) return message.FileName;

            await StartSessionAsync(message).ConfigureAwait(false);
            return "";
        }

        private async Task<int> DownloadAsync(string prefix, string suffix, long length, int flags, byte[] data)
        {
            TransferState request = QueueDownloadRequest(prefix, suffix, length, flags, data);

            try
            {
                try
                {
                    // Cancellation, disposal and connection are checked on every pass, so the loop
                    // exits only at ModeMaximum or by throwing.
                    while (request.Phase != ModeMaximum)
                    {
                        if (GetCancellationToken().IsCancellationRequested)
                            throw new TaskCanceledException("Task canceled.");

                        if (IsDisposed())
                            throw new SshException("Channel is closed.");

                        if (!GetSession().IsConnected())
                            throw new SshException("Connection disconnected.");

                        await FinalizeAsync().ConfigureAwait(false);
                    }
                }
                catch (TaskCanceledException)
                {
                    // A cancellation removes the task as well.
                    RemoveTask(request);
                    throw;
                }
                catch (SshException ex)
                {
                    // SSH failures remove the task here.
                    RemoveTask(request);
                    throw ex;
                }
            }
            finally
            {
                // The cache reference for prefix plus suffix is released on success and on failure
                // alike.
                ReleaseCacheReference(prefix + suffix, true);
            }

            // After the state finishes, its Flags value is the result.
            return request.Flags;
        }
    }
}
