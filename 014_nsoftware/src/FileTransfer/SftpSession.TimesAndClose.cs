/*
 * Drives SFTP request and reply exchanges for one TransferState: it builds a packet that carries
 * local file times for a remote file, closes a handle, and opens a remote file and then closes it.
 * The step methods work by phase: each call checks transfer.Phase and may advance it several times
 * in one pass. A request's id is stored with AddAck. A later call waits for session data while no
 * reply packet is queued, or consumes the queued reply together with its ack. Failures are stored
 * in PendingError and reported, and the phase moves to TypeEleven, which ends with phase
 * ModeMaximum and RemoveTask, so callers repeat a step until the task is removed.
 */
namespace FileTransfer
{
    using System.Threading.Tasks;
    using System.Runtime.CompilerServices;
    using System;
    using System.Linq;

    #pragma warning disable 1591

    internal partial class SftpSession : UploadSession
    {
        /// <summary>
        /// Builds a packet but does not send it. If any step throws, error 1100 is reported and the
        /// request built so far is returned, which may be null or only partly written.
        /// </summary>
        internal async Task<Packet>
        ReceiveReplyAsync(TransferState transfer)
        {
            Packet request = null;
            try
            {
                // When status is 4 or more and the handle is still open, the times are set through
                // it. Otherwise the request names the remote path instead.
                if (status >= 4 && transfer.Handle != null)
                {
                    request = FileHelpers.CreateRequest(TypeTen);
                    request.WriteBinaryString(transfer.Handle);
                }
                else
                {
                    string path = FileHelpers.JoinPathForHost(isWriteBufferEnabled, basePath, transfer.RemotePath);
                    request = FileHelpers.CreateRequest(9);
                    request.WriteString(path, GetSession().GetCharset());
                }

                // The field mask 56 is passed as is. The three times are read from the local file,
                // and Write serializes them with status, so the encoding follows the protocol
                // level held in status.
                FileInfoRecord info = new FileInfoRecord();
                CertificateModel.FilePath localFile = new CertificateModel.FilePath(transfer.LocalPath);
                info.SetFields(56);
                info.SetChangeTime(localFile.LastModified());
                info.SetModifiedTime(localFile.GetLastAccessTime());
                info.SetAccessTime(localFile.GetLastWriteTime());
                info.Write(request, status);
            }
            catch (Exception ex)
            {
                await encodingSettings.ReportErrorAsync(1100, "Failed to set remote file times. (" + SshException.GetMessage(ex) + ")", GetSessionCancellationToken()).ConfigureAwait(false);
            }

            return request;
        }

        /// <summary>
        /// Closes the handle held in transfer.Iv. Phase 0 sends close request 4 and moves straight
        /// to phase 2 in the same call. Phase 2 returns after WaitForDataAsync when no reply is
        /// queued yet, so the caller must call again.
        /// </summary>
        internal async Task
        DispatchRequestAsync(TransferState transfer)
        {
            try
            {
                if (transfer.Phase == 0)
                {
                    Packet closeRequest = FileHelpers.CreateRequest(4);
                    closeRequest.WriteBinaryString(transfer.Iv);
                    int requestId = await SendRequestIdAsync(closeRequest).ConfigureAwait(false);
                    transfer.AddAck(requestId);
                    transfer.Phase = 2;
                }

                if (transfer.Phase == 2)
                {
                    if (transfer.PacketCount() == 0)
                    {
                        await GetSession().WaitForDataAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        int ack = transfer.PeekAck();
                        Packet reply = transfer.PeekPacket();
                        // The ack and packet are removed only after SendWithLabelAsync returns. If
                        // it throws, the reply stays queued and the catch still finishes the
                        // transfer.
                        await SendWithLabelAsync(reply, 101, 0, ack, "Close Handle").ConfigureAwait(false);
                        transfer.RemoveAck();
                        transfer.DequeuePacket();
                        transfer.Phase = TypeEleven;
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any other exception so that a code and message are always available for
                // the error report.
                transfer.PendingError = ex as SshException ?? new SshException(ex);
                await encodingSettings.FireErrorAsync(transfer.FileName, transfer.PendingError.GetCode(), transfer.PendingError.GetMessage(), transfer.LocalPath, transfer.RemotePath, GetSessionCancellationToken()).ConfigureAwait(false);
                transfer.Phase = TypeEleven;
            }

            // Reached both after a successful reply and after an error. The phase is set to
            // ModeMaximum before the task is removed.
            if (transfer.Phase == TypeEleven)
            {
                transfer.Phase = ModeMaximum;
                RemoveTask(transfer);
            }
        }

        /// <summary>
        /// Does nothing unless phase 2 has a queued reply. Phase is left unchanged, and since there
        /// is no catch, an exception from SendWithLabelAsync reaches the caller with the reply
        /// still queued.
        /// </summary>
        internal async Task
        CloseRemoteHandleAsync(TransferState transfer)
        {
            if (transfer.Phase == 2 && transfer.PacketCount() != 0)
            {
                await SendWithLabelAsync(transfer.PeekPacket(), 101, 0, transfer.PeekAck(), "Close file handle").ConfigureAwait(false);
                transfer.RemoveAck();
                transfer.DequeuePacket();
                RemoveTask(transfer);
            }
        }

        /// <summary>
        /// Opens the remote file and then closes its handle, moving through phases 0, 2, 7, 8 and
        /// TypeEleven.
        /// </summary>
        internal async Task
        ExecuteRequestAsync(TransferState transfer)
        {
            try
            {
                // An error left by an earlier step is rethrown so that it passes through the same
                // report and completion path as a new failure.
                if (transfer.PendingError != null)
                {
                    throw transfer.PendingError;
                }

                if (transfer.Phase == 0)
                {
                    string remotePath = transfer.RemotePath;
                    // A remote path that already starts with the converted root is sent unchanged.
                    // Any other path is joined with transfer.Host first.
                    if (!transfer.RemotePath.StartsWith(FileHelpers.ConvertBackslashRoot(transfer.Append, "\\"), StringComparison.Ordinal))
                        remotePath = FileHelpers.JoinPathForHost(transfer.Append, transfer.Host, transfer.RemotePath);

                    Packet openRequest = FileHelpers.CreateOpenRequest(transfer.Host, remotePath, transfer.Port, 0L, status, transfer.Window, transfer.Verbose, transfer.Append, @"\", GetSession().GetCharset());
                    int openId = await SendRequestIdAsync(openRequest).ConfigureAwait(false);
                    transfer.AddAck(openId);
                    // Phase 2 runs in this same call, so a reply that is already queued is handled
                    // without another call.
                    transfer.Phase = 2;
                }

                if (transfer.Phase == 2)
                {
                    if (transfer.PacketCount() == 0)
                    {
                        await GetSession().WaitForDataAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        int openAck = transfer.PeekAck();
                        Packet openReply = transfer.PeekPacket();
                        await SendWithLabelAsync(openReply, 102, 0, openAck, "Open remote file").ConfigureAwait(false);
                        // The handle is read only after SendWithLabelAsync has returned for this
                        // reply. It is kept on the transfer for the close request in phase 7, and
                        // ReceiveReplyAsync uses it when status is 4 or more.
                        transfer.Handle = openReply.ReadBlob();
                        transfer.RemoveAck();
                        transfer.DequeuePacket();
                        transfer.Phase = 7;
                    }
                }

                // Entered in the same call in which phase 2 finishes, so the close request goes
                // out without waiting for another call.
                if (transfer.Phase == 7)
                {
                    Packet closeRequest = FileHelpers.CreateRequest(4);
                    closeRequest.WriteBinaryString(transfer.Handle);
                    int closeId = await SendRequestIdAsync(closeRequest).ConfigureAwait(false);
                    transfer.AddAck(closeId);
                    transfer.Phase = 8;
                }

                // Same wait-or-consume pattern as phase 2: with no queued reply the call returns
                // still in phase 8.
                if (transfer.Phase == 8)
                {
                    if (transfer.PacketCount() == 0)
                    {
                        await GetSession().WaitForDataAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        int closeAck = transfer.PeekAck();
                        Packet closeReply = transfer.PeekPacket();
                        await SendWithLabelAsync(closeReply, 101, 0, closeAck, "Close file handle").ConfigureAwait(false);
                        transfer.RemoveAck();
                        transfer.DequeuePacket();
                        transfer.Phase = TypeEleven;
                    }
                }
            }
            catch (Exception ex)
            {
                transfer.PendingError = ex as SshException ?? new SshException(ex);
                await encodingSettings.FireErrorAsync(transfer.FileName, transfer.PendingError.GetCode(), transfer.PendingError.GetMessage(), transfer.LocalPath, transfer.RemotePath, GetSessionCancellationToken()).ConfigureAwait(false);
                transfer.Phase = TypeEleven;
            }

            if (transfer.Phase == TypeEleven)
            {
                // The completion report is raised only when FileName is not empty (StringHelper.IsEmpty). It
                // sends code 0 and an empty description when no error is pending.
                if (!StringHelper.IsEmpty(transfer.FileName))
                {
                    // With no pending error the values are 0 and an empty string. Otherwise they
                    // are the stored error's code and message, so a failed open is reported once
                    // through FireErrorAsync and again here.
                    int errorCode = transfer.PendingError == null ? 0 : transfer.PendingError.GetCode();
                    string description = transfer.PendingError == null ? "" : transfer.PendingError.GetMessage();
                    await encodingSettings.FireCreateFileCompleteAsync(transfer.FileName, errorCode, description, transfer.RemotePath, transfer.Host, GetSessionCancellationToken()).ConfigureAwait(false);
                }

                // RemoveTask comes last so that the completion report is raised while the task is
                // still registered.
                transfer.Phase = ModeMaximum;
                RemoveTask(transfer);
            }
        }
    }
    #pragma warning restore 1591
}
