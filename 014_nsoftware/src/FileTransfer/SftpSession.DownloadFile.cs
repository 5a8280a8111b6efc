/*
 * Downloads one remote file over an SFTP session as a resumable state machine whose position lives
 * in context.Phase, so each call advances as far as the queued replies allow and then returns to
 * be called again. The phases check or open the local target, query remote attributes, open a
 * remote handle, keep up to BufferCount read requests outstanding, write each returned chunk
 * locally, then close the handle. Requests are matched to replies through the context's ack and
 * packet queues, which are consumed in send order. A failure is stored in PendingError, reported
 * through encodingSettings events, and leads to the finishing block that closes the context and
 * removes the task.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using CertificateModel;
namespace FileTransfer {
    internal partial class SftpSession : UploadSession {
        /// <summary>
        /// Called repeatedly for the same context. Each call resumes at context.Phase and returns
        /// either after waiting for data, with the phase unchanged, or once the transfer is
        /// finished and removed.
        /// </summary>
        private async System.Threading.Tasks.Task DownloadFileAsync(TransferState context) {
            try {
                // An error already stored on the context is rethrown here so the outer catch
                // reports it and goes straight to the finishing block.
                if (context.PendingError != null) {
                    throw context.PendingError;
                }
                switch (context.Phase) {
                    case 0: {
                        SshException failure = null;
                        try {
                            // Reading starts at LastActivity, the start byte checked below. Offset
                            // then grows by each requested chunk size.
                            context.Offset = context.LastActivity;
                            if (context.ControlChannel != null) {
                                // An existing ControlChannel is used as the target as is, so the
                                // local-file checks below are skipped. CloseOnDispose follows
                                // encodingSettings.IsReady().
                                context.CloseOnDispose = this.encodingSettings.IsReady();
                            } else if (context.LocalPath.Length > 0) {
                                FilePath localFile = new FilePath(context.LocalPath);
                                // Without Verbose, an existing file is refused only for a fresh
                                // download from byte 0. Resuming at a later byte requires the file
                                // to exist instead.
                                if (!context.Verbose && localFile.Exists() && (context.LastActivity == 0)) {
                                    String existsMessage = "Cannot download file: LocalFile exists and Overwrite is set to false.";
                                    throw new SshException(1108, existsMessage);
                                } else if (context.LastActivity > 0 && !localFile.Exists()) {
                                    String missingMessage = "Cannot download file: LocalFile does not exist and StartByte > 0";
                                    throw new SshException(1107, missingMessage);
                                }
                                try {
                                    // The second argument is true when Verbose is false or when
                                    // resuming past byte 0. It is false only for a fresh download
                                    // with Verbose set.
                                    context.ControlChannel = new LocalFileWriter(context.LocalPath, (!context.Verbose || (context.LastActivity > 0))
                                                                     ? true : false);
                                } catch (System.IO.IOException createError) {
                                    String createMessage = "Cannot create file: " + SshException.GetMessage(createError);
                                    throw new SshException(306, createMessage);
                                }
                            }
                        } catch (SshException error) { failure = error; }
                        // Local setup errors close the context before rethrowing, so a partly
                        // opened writer is not left open. Errors from that close are ignored so
                        // the original error is the one reported.
                        if (failure != null) {
                            try { await context.CloseAsync().ConfigureAwait(false); } catch (SshException) { }
                            throw failure;
                        }
                        string[] startArgs = new string[1] { "" };
                        await this.encodingSettings.FireStartTransferAsync(context.FileName, 1, context.LocalPath, context.RemotePath, context.Host, startArgs, this.GetSessionCancellationToken()).ConfigureAwait(false);
                        this.connectionTimeoutTicks = 0;
                        context.Phase = 1;
                        goto case 1;
                    }
                    case 1: {
                        string remotePath = context.RemotePath;
                        // A path that does not already start with the root form built from Append
                        // is joined to it by the host rule. Only this attribute request uses the
                        // adjusted path; the open request gets RemotePath.
                        if (!remotePath.StartsWith(FileHelpers.ConvertBackslashRoot(context.Append, "\\"), StringComparison.Ordinal)) {
                            remotePath = FileHelpers.JoinPathForHost(context.Append, context.Host, remotePath);
                        }
                        // The request type depends on Overwrite: 7 when set, 17 otherwise.
                        Packet statRequest = FileHelpers.CreateRequest(context.Overwrite ? (Byte)7 : (Byte)17);
                        statRequest.WriteString(remotePath, this.GetSession().GetCharset());
                        // The extra 65535 field is written only when status is 4 or higher.
                        if (this.status >= 4) {
                            statRequest.WriteInt(65535);
                        }
                        int statId = await this.SendRequestIdAsync(statRequest).ConfigureAwait(false);
                        // AddAck records the id so the reply at the head of the queue can be
                        // matched against it.
                        context.AddAck(statId);
                        context.Phase = 2;
                        goto case 2;
                    }
                    case 2: {
                        // With no reply queued yet, the method waits for data and returns with
                        // Phase still 2, so the next call repeats this check.
                        if (context.PacketCount() != 0) {
                            int statAck = context.PeekAck();
                            Packet statReply = context.PeekPacket();
                            await this.SendWithLabelAsync(statReply, 105, 0, statAck, "Get file properties").ConfigureAwait(false);
                            context.Options = new FileInfoRecord(statReply, this.status);
                            if (context.Options != null) {
                                // TotalBytes, taken from the remote size, bounds the read loop and
                                // the percentage.
                                context.TotalBytes = context.Options.FileSize;
                            }
                            context.RemoveAck();
                            context.DequeuePacket();
                            context.Phase = 3;
                            goto case 3;
                        }
                        await this.GetSession().WaitForDataAsync().ConfigureAwait(false);
                        break;
                    }
                    case 3: {
                        Packet openRequest = FileHelpers.CreateOpenRequest(context.Host,
                                          context.RemotePath,
                                          3,
                                          context.LastActivity,
                                          this.status,
                                          context.Window,
                                          context.Verbose,
                                          context.Append,
                                          "\\",
                                          this.GetSession().GetCharset());
                        int openId = await this.SendRequestIdAsync(openRequest).ConfigureAwait(false);
                        context.AddAck(openId);
                        context.Phase = 4;
                        goto case 4;
                    }
                    case 4: {
                        if (context.PacketCount() != 0) {
                            int openAck = context.PeekAck();
                            Packet openReply = context.PeekPacket();
                            await this.SendWithLabelAsync(openReply, 102, 0, openAck, "Open remote file").ConfigureAwait(false);
                            // The blob is the remote handle used by every read and by the final
                            // close.
                            context.Handle = openReply.ReadBlob();
                            context.RemoveAck();
                            context.DequeuePacket();
                            context.Phase = 5;
                        } else {
                            await this.GetSession().WaitForDataAsync().ConfigureAwait(false);
                            break;
                        }
                        goto case 5;
                    }
                    case 5: {
                        // Keeps at most BufferCount reads outstanding. Example: TotalBytes 100000,
                        // Timeout 32768, Offset 0 and BufferCount 2 send reads at 0 and 32768 and
                        // leave Offset at 65536. When TotalBytes is 0, one request is sent and the
                        // check below breaks the loop.
                        while (((context.AckCount() < context.BufferCount) && context.Offset < context.TotalBytes) || context.TotalBytes == 0) {
                            // The chunk size is the smaller of Timeout and the bytes left, so the
                            // last read asks only for the remainder.
                            long remaining = (context.Timeout < context.TotalBytes - context.Offset) ? context.Timeout : (context.TotalBytes - context.Offset);
                            Int32 readSize = (Int32)remaining;
                            Packet readRequest = FileHelpers.CreateReadRequest(context.Handle, context.Offset, readSize);
                            int readId = await this.SendRequestIdAsync(readRequest).ConfigureAwait(false);
                            // Offset counts bytes requested, not received. Received bytes are
                            // counted in Flags.
                            context.Offset += readSize;
                            context.AddAck(readId);
                            if (context.TotalBytes == 0) {
                                break;
                            }
                        }
                        context.Phase = 6;
                        goto case 6;
                    }
                    case 6: {
                        if (context.PacketCount() != 0) {
                            int readAck = context.PeekAck();
                            Packet readReply = context.PeekPacket();
                            await this.SendWithLabelAsync(readReply, 103, 1, readAck, "Read remote file").ConfigureAwait(false);
                            context.RemoveAck();
                            context.DequeuePacket();
                            bool[] eofFlags = null;
                            // Replies of type 103 carry data. A 101 reply whose value at offset 5
                            // is 1 ends reading and goes to close.
                            if (readReply.GetByteAt(0) == 103) {
                                bool eof = false;
                                int dataLength = readReply.ReadInt32();
                                Byte[] data = readReply.ReadRaw(dataLength);
                                // A positive ElapsedTicks caps the total bytes kept. Example: with
                                // ElapsedTicks 1000 and Flags 900, a 300-byte chunk is cut to 100
                                // bytes and eof is set.
                                if (context.ElapsedTicks > 0 && data.Length + context.Flags > context.ElapsedTicks) {
                                    data = StringHelper.SubArray(data, 0, (int)(context.ElapsedTicks - context.Flags));
                                    eof = true; // eoftransfer
                                }
                                context.Flags += data.Length;
                                LocalFileStream targetFile = context.ControlChannel;
                                if (targetFile != null) {
                                    try {
                                        // Converted copying happens only when Window is 1 and
                                        // Nonce and Salt differ. Otherwise the bytes are written
                                        // unchanged.
                                        if (context.Window == 1 && FileHelpers.IsDifferentBytes(context.Nonce, context.Salt)) {
                                            // LastAckId is passed in a one-element array so the
                                            // copy call can update it across chunks. The result is
                                            // stored back afterwards.
                                            int[] lastAck = new int[] { context.LastAckId };
                                            await FileHelpers.CopyWithLineEndingsAsync(targetFile, data, context.Salt, context.Nonce, lastAck).ConfigureAwait(false);
                                            context.LastAckId = lastAck[0];
                                            lastAck = null;
                                        } else { // binary write, raw
                                            targetFile.Write(data);
                                        }
                                    } catch (System.IO.IOException writeError) {
                                        String writeMessage = "Cannot write LocalFile: " + SshException.GetMessage(writeError);
                                        throw new SshException(304, writeMessage);
                                    }
                                }
                                // The percentage uses bytes received. Example: Flags 50000 of
                                // TotalBytes 200000 gives 25; a size of 0 gives -1.
                                int percentDone = context.TotalBytes != 0 ? (int)(context.Flags / (double)context.TotalBytes * 100) : -1;
                                // eofFlags is read again below, after the transfer event, so a
                                // value changed in it during the event ends reading.
                                eofFlags = new bool[] { eof };
                                await this.encodingSettings.FireTransferAsync(context.FileName, 1, context.LocalPath, context.RemotePath, context.Host, context.Flags, percentDone, data, eofFlags, this.GetSessionCancellationToken()).ConfigureAwait(false);
                            } else if (this.ReadFirstByte(readReply) == 101 && readReply.GetInt32At(5) == 1) {
                                context.Phase = 7;
                                goto case 7;
                            }
                            // While earlier reads are unanswered, the method returns and handles
                            // their replies on later calls before sending more.
                            if (context.AckCount() != 0) {
                                break;
                            }
                            // Once all replies are in, reading ends at eof or when every byte up
                            // to TotalBytes has been requested. Otherwise phase 5 refills the
                            // pipeline.
                            if (eofFlags[0] || (context.Offset == context.TotalBytes)) {
                                context.Phase = 7;
                                goto case 7;
                            }
                            context.Phase = 5;
                            goto case 5;
                        }
                        await this.GetSession().WaitForDataAsync().ConfigureAwait(false);
                        break;
                    }
                    case 7: {
                        // Closes the remote handle opened in phase 4. Its reply is awaited in
                        // phase 8.
                        Packet closeRequest = FileHelpers.CreateRequest(4);
                        closeRequest.WriteBinaryString(context.Handle);
                        int closeId = await this.SendRequestIdAsync(closeRequest).ConfigureAwait(false);
                        context.AddAck(closeId);
                        context.Phase = 8;
                        goto case 8;
                    }
                    case 8:
                        if (context.PacketCount() != 0) {
                            int closeAck = context.PeekAck();
                            Packet closeReply = context.PeekPacket();
                            await this.SendWithLabelAsync(closeReply, 101, 0, closeAck, "Close file handle").ConfigureAwait(false);
                            context.RemoveAck();
                            context.DequeuePacket();
                            // Phase TypeEleven sends control to the finishing block below in this
                            // same call.
                            context.Phase = TypeEleven; // body done
                        } else {
                            await this.GetSession().WaitForDataAsync().ConfigureAwait(false);
                        }
                        break;
                }
            } catch (Exception error) {
                // Other exceptions are wrapped so the event and the finishing block always see an
                // SshException with a code and a message.
                if (error is SshException) {
                    context.PendingError = (SshException)error;
                } else {
                    context.PendingError = new SshException(error);
                }
                await this.encodingSettings.FireErrorAsync(context.FileName, context.PendingError.GetCode(), context.PendingError.GetMessage(), context.LocalPath, context.RemotePath, this.GetSessionCancellationToken()).ConfigureAwait(false);
                // A failure in any phase skips the remaining phases and finishes the transfer now.
                context.Phase = TypeEleven;
            }
            if (context.Phase == TypeEleven) {
                // Runs once per transfer, after the handle is closed or after an error. Closing
                // the context releases the local target.
                await context.CloseAsync().ConfigureAwait(false);
                // Only error code 1103 makes this method delete the local file.
                if (context.PendingError != null && context.PendingError.GetCode() == 1103) {
                    new FilePath(context.LocalPath).Delete();
                }
                await this.encodingSettings.FireEndTransferAsync(context.FileName, 1, context.LocalPath, context.RemotePath, context.Host, this.GetSessionCancellationToken()).ConfigureAwait(false);
                // When ReadOnly is set and attributes were fetched, the remote change, modified
                // and access times are passed to WriteChunkAsync for the local path.
                if (context.ReadOnly && context.Options != null) {
                    await this.WriteChunkAsync(context.LocalPath,
                                 context.Options.ChangeTime,
                                 context.Options.ModifiedTime,
                                 context.Options.AccessTime).ConfigureAwait(false);
                }
                if (!StringHelper.IsEmpty(context.FileName)) {
                    // Success is reported as code 0 with an empty message.
                    int errorCode = (context.PendingError == null) ? 0 : context.PendingError.GetCode();
                    String errorMessage = (context.PendingError == null) ? "" : context.PendingError.GetMessage();
                    await this.encodingSettings.FireDownloadCompleteAsync(context.FileName, errorCode, errorMessage, context.LocalPath, context.RemotePath, context.Host, this.GetSessionCancellationToken()).ConfigureAwait(false);
                }
                // ModeMaximum marks the context as done before it is removed from the session's
                // tasks.
                context.Phase = ModeMaximum;  // done
                this.RemoveTask(context);
            }
        } // end DownloadFileAsync()
    }

} // end namespace FileTransfer
