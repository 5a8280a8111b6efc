/*
 * Runs two resumable SFTP operations as state machines driven by state.Phase: listing a remote
 * directory, and creating a remote directory path one level at a time. Each step either sends a
 * request and records its id with AddAck, or takes the queued reply with PeekAck and PeekPacket
 * and then drops both with RemoveAck and DequeuePacket. When no reply is queued, the method calls
 * ReceiveAsync and returns with Phase unchanged, so a later call with the same state resumes at
 * that step. Errors are kept in state.PendingError and reported. Reaching TypeEleven fires the
 * completion events, sets ModeMaximum and removes the task.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace FileTransfer
{
    // SSH file transfer processing (SFTP).
    internal partial class SftpSession : UploadSession
    {
        // ListDirectoryAsync executes a SSH file transfer (SFTP) list operation.
        private async Task ListDirectoryAsync(TransferState state)
        {
            try
            {
                // An error kept from an earlier call is rethrown, so the catch reports it and ends
                // the operation instead of resuming it.
                if (state.PendingError != null)
                    throw state.PendingError;
                Packet request;
                Packet reply;
                int requestId;
                // Cleared only when a step must wait for a reply, the work is finished, or the
                // phase is not recognised; otherwise one call keeps advancing through several
                // phases.
                bool running = true;
                while (running)
                {
                    // A listing runs phases 0, 3 and 4, then repeats 1 and 2 for each batch of
                    // entries, then runs 7 and 8 to close the handle.
                    switch (state.Phase)
                    {
                        case 0:
                            state.Phase = 3;
                            break;
                        case 3:
                            // The request carries state.Host as the directory path, and the reply
                            // is matched later through the id stored with AddAck.
                            request = FileHelpers.CreateRequest(TypeEleven);
                            request.WriteString(state.Host, GetSession().GetEncoding());
                            requestId = await SendRequestIdAsync(request).ConfigureAwait(false);
                            state.AddAck(requestId);
                            state.Phase = 4;
                            break;
                        case 4:
                            // No reply is queued yet, so the method asks the session to receive
                            // and returns, leaving Phase at 4 so the next call retries this step.
                            if (state.PacketCount() == 0)
                            {
                                await GetSession().ReceiveAsync().ConfigureAwait(false);
                                running = false;
                                break;
                            }
                            requestId = state.PeekAck();
                            reply = state.PeekPacket();
                            await SendWithLabelAsync(reply, 102, 0, requestId, "Open remote directory").ConfigureAwait(false);
                            // The handle must be stored before the ack and packet are dropped,
                            // because the read requests in phase 1 and the close in phase 7 both
                            // reuse it.
                            state.Handle = reply.ReadHandle();
                            state.RemoveAck();
                            state.DequeuePacket();
                            // StartTransfer fires once, after the directory is open and before any
                            // entries are read.
                            await encodingSettings.FireStartTransferAsync(state.FileName, 1, "",
                                state.RemotePath, state.Host,
                                new string[] { "" }, GetEventContext()).ConfigureAwait(false);
                            state.Phase = 1;
                            break;
                        case 1:
                            // Phase 2 loops back here after every batch, so read requests keep
                            // going until a 101 reply arrives.
                            request = FileHelpers.CreateRequest(12);
                            request.WriteHandle(state.Handle);
                            requestId = await SendRequestIdAsync(request).ConfigureAwait(false);
                            state.AddAck(requestId);
                            state.Phase = 2;
                            break;
                        case 2:
                            if (state.PacketCount() == 0)
                            {
                                await GetSession().ReceiveAsync().ConfigureAwait(false);
                                running = false;
                                break;
                            }
                            requestId = state.PeekAck();
                            reply = state.PeekPacket();
                            await SendWithLabelAsync(reply, 104, 1, requestId, "Read remote directory").ConfigureAwait(false);
                            state.RemoveAck();
                            state.DequeuePacket();
                            // A 104 reply holds a batch of entries and a 101 reply ends the
                            // listing and goes to close; any other type simply asks for another
                            // batch.
                            if (ReadFirstByte(reply) == 104)
                            {
                                // The reply gives an entry count, then for each entry a name, an
                                // optional long name and an attribute block, all read in order
                                // from the same packet.
                                var entryCount = reply.ReadInt32();
                                for (int entryIndex = 0; (entryIndex < entryCount); entryIndex = (entryIndex + 1))
                                {
                                    var name = reply.ReadString(GetSession().GetEncoding());
                                    var longName = name;
                                    // When status is 3 or below, a second string follows the name
                                    // and becomes longName; above 3 no such string is read and
                                    // longName repeats name.
                                    if ((status <= 3))
                                    {
                                        longName = reply.ReadString(GetSession().GetEncoding());
                                    }
                                    // FileInfoRecord is built from the same reply right after the
                                    // names, and status is passed to it.
                                    var info = new FileInfoRecord(reply, status);
                                    // currentItem holds this entry's record only while its events
                                    // fire, and is set back to null after each entry.
                                    currentItem = info;
                                    // The change time is formatted by FormatLsDate with
                                    // state.Password and the pattern MM/dd/yyyy HH:mm:ss.
                                    FileEntry entry = new FileEntry(longName, name, info.IsDirectory,
                                        info.IsSymlink, info.FileSize, FileHelpers.FormatLsDate(info.ChangeTime,
                                        state.Password, "MM/dd/yyyy HH:mm:ss"));
                                    // With no RemotePath every entry is reported; otherwise
                                    // RemotePath is used as one or more masks checked with
                                    // state.Verify.
                                    bool matched = (state.RemotePath == null) ||
                                        (state.RemotePath.Length == 0);
                                    if (!matched)
                                    {
                                        // With an empty UserName the whole RemotePath is one mask.
                                        // Otherwise it is split on UserName, and the entry matches
                                        // if any piece matches, stopping at the first hit.
                                        // Example: "*.txt;*.log" split on ";" gives two masks, and
                                        // "a.log" fails the first and passes the second.
                                        if (StringHelper.IsNullOrEmpty(state.UserName) == true)
                                            matched = MaskMatcher.Matches(name, state.RemotePath,
                                                state.Verify);
                                        else
                                        {
                                            string[] masks = StringHelper.Split(state.RemotePath,
                                                state.UserName, true);
                                            for (int maskIndex = 0; ((maskIndex < masks.Length) &&
                                                (matched == false)); maskIndex = (maskIndex + 1))
                                                matched = MaskMatcher.Matches(name, masks[maskIndex],
                                                    state.Verify);
                                        }
                                    }
                                    // Entries that match no mask are still read from the packet,
                                    // which keeps the reader in step, but they raise no DirList
                                    // event.
                                    if (matched == true)
                                        await encodingSettings.FireDirListAsync(state.FileName, entry,
                                            GetEventContext()).ConfigureAwait(false);
                                    currentItem = null;
                                }
                                // The same call returns to phase 1 to request the next batch.
                                state.Phase = 1;
                            }
                            else if (ReadFirstByte(reply) == 101)
                            {
                                state.Phase = 7;
                            }
                            else
                            {
                                state.Phase = 1;
                            }
                            break;
                        case 7:
                            // The close request uses the handle from phase 4, and its reply is
                            // handled in phase 8.
                            request = FileHelpers.CreateRequest(4);
                            request.WriteHandle(state.Handle);
                            requestId = await SendRequestIdAsync(request).ConfigureAwait(false);
                            state.AddAck(requestId);
                            state.Phase = 8;
                            break;
                        case 8:
                            if (state.PacketCount() == 0)
                            {
                                await GetSession().ReceiveAsync().ConfigureAwait(false);
                                running = false;
                                break;
                            }
                            requestId = state.PeekAck();
                            reply = state.PeekPacket();
                            await SendWithLabelAsync(reply, 101, 0, requestId, "Close file handle").ConfigureAwait(false);
                            state.RemoveAck();
                            state.DequeuePacket();
                            // Setting TypeEleven after the close reply sends control into the
                            // completion code below the loop.
                            state.Phase = TypeEleven;
                            running = false;
                            break;
                        default:
                            running = false;
                            break;
                    }
                }
            }
            catch (Exception error)
            {
                // Other exceptions are wrapped, so PendingError always holds an SshException whose
                // code and message feed the events.
                state.PendingError = (error is SshException) ? ((SshException)error) :
                    (new SshException(error));
                await encodingSettings.FireErrorAsync(state.FileName, state.PendingError.GetCode(), state.PendingError.GetMessage(),
                    state.LocalPath, state.RemotePath, GetEventContext()).ConfigureAwait(false);
                // Forcing TypeEleven makes a failed listing finish through the same completion
                // path as a successful one.
                state.Phase = TypeEleven;
            }
            // Any other phase means the loop paused to wait for a reply, so no completion events
            // fire yet.
            if (state.Phase != TypeEleven)
                return;
            // A finish without error reports code 0 and an empty message.
            var code = (state.PendingError == null) ? 0 : state.PendingError.GetCode();
            var message = (state.PendingError == null) ? "" : state.PendingError.GetMessage();
            await encodingSettings.FireEndTransferAsync(state.FileName, 1, "", state.RemotePath, state.Host, GetEventContext()).ConfigureAwait(false);
            // EndTransfer above fires in every case, but DirListComplete fires only when FileName
            // is non-empty.
            if (StringHelper.IsNullOrEmpty(state.FileName) == false)
                await encodingSettings.FireDirListCompleteAsync(state.FileName, code, message, state.Host, GetEventContext()).ConfigureAwait(false);
            // Phase moves off TypeEleven to ModeMaximum before RemoveTask is called.
            state.Phase = ModeMaximum;
            RemoveTask(state);
        }

        // MakeDirectoryAsync executes a SSH file transfer (SFTP) mkdir operation.
        private async Task MakeDirectoryAsync(TransferState state)
        {
            try
            {
                if (state.PendingError != null)
                    throw state.PendingError;
                Packet request;
                Packet reply;
                int requestId;
                bool running = true;
                while (running)
                {
                    switch (state.Phase)
                    {
                        case 0:
                            // An absolute Label starts building from "/", and a relative one from
                            // state.Host.
                            string prefix = "";
                            if (state.Label.StartsWith(SshAlgorithmLists.PathSeparator,
                                StringComparison.Ordinal) == true)
                                prefix = "/";
                            else
                                prefix = state.Host;
                            // Each component is queued in state.Spare and Label is reset to the
                            // prefix, so the path is rebuilt level by level. Example: the relative
                            // path "a/b" queues "a" and then "b", and each level is probed, and
                            // created if needed, in that order.
                            var parts = StringHelper.SplitPath(state.Label, SshAlgorithmLists.PathSeparator);
                            state.Label = prefix;
                            for (int partIndex = 0; (partIndex < parts.Length); partIndex = (partIndex + 1))
                                state.Spare.Add(parts[partIndex]);
                            state.Phase = 1;
                            break;
                        case 1:
                            // An empty queue means every level has been handled, so the operation
                            // finishes.
                            if (state.Spare.Count == 0)
                            {
                                state.Phase = TypeEleven;
                                running = false;
                                break;
                            }
                            // The next queued component, read back as a string, is joined onto the
                            // path built so far.
                            state.Label = FileHelpers.JoinPathForHost(state.Append, state.Label, (string)state.Spare[0]);
                            state.Spare.RemoveAt(0);
                            // If the joined path does not begin with the root given by
                            // ConvertBackslashRoot, state.Host is joined in front of it.
                            if (state.Label.StartsWith(FileHelpers.ConvertBackslashRoot(state.Append, "\\"),
                                StringComparison.Ordinal) == false)
                                state.Label = FileHelpers.JoinPathForHost(state.Append, state.Host, state.Label);
                            // Each level is first probed with a type 17 request on its full path
                            // before any create request is sent.
                            request = FileHelpers.CreateRequest(17);
                            request.WriteString(state.Label, GetSession().GetEncoding());
                            // When status is 4 or more, a zero UInt32 follows the path.
                            if (status >= 4)
                                request.WriteUInt32(0);
                            requestId = await SendRequestIdAsync(request).ConfigureAwait(false);
                            state.AddAck(requestId);
                            state.Phase = 2;
                            break;
                        case 2:
                            if (state.PacketCount() == 0)
                            {
                                await GetSession().ReceiveAsync().ConfigureAwait(false);
                                running = false;
                                break;
                            }
                            requestId = state.PeekAck();
                            reply = state.PeekPacket();
                            await SendWithLabelAsync(reply, 105, 2, requestId, "Get file properties").ConfigureAwait(false);
                            state.RemoveAck();
                            state.DequeuePacket();
                            // A 101 reply with 2 in the int at offset 5 sends this level to
                            // creation in phase 5. Any other 101 code, or a 105 reply, moves on to
                            // the next level without creating it. Every other reply type also goes
                            // to creation.
                            if (ReadFirstByte(reply) == 101)
                            {
                                if (reply.ReadInt32At(5) != 2)
                                    state.Phase = 1;
                                else
                                    state.Phase = 5;
                            }
                            else if (ReadFirstByte(reply) == 105)
                            {
                                state.Phase = 1;
                            }
                            else
                            {
                                state.Phase = 5;
                            }
                            break;
                        case 5:
                            // The create request carries the path and a zero UInt32, plus a
                            // trailing byte 2 when level is 4 or more.
                            request = FileHelpers.CreateRequest(14);
                            request.WriteString(state.Label, GetSession().GetEncoding());
                            request.WriteUInt32(0);
                            if (level >= 4)
                                request.WriteByte(2);
                            requestId = await SendRequestIdAsync(request).ConfigureAwait(false);
                            state.AddAck(requestId);
                            state.Phase = 6;
                            break;
                        case 6:
                            if (state.PacketCount() == 0)
                            {
                                await GetSession().ReceiveAsync().ConfigureAwait(false);
                                running = false;
                                break;
                            }
                            requestId = state.PeekAck();
                            reply = state.PeekPacket();
                            await SendWithLabelAsync(reply, 101, 0, requestId, "Make directory").ConfigureAwait(false);
                            state.RemoveAck();
                            state.DequeuePacket();
                            // After the create reply, the next component is handled whatever the
                            // reply held.
                            state.Phase = 1;
                            break;
                        default:
                            running = false;
                            break;
                    }
                }
            }
            catch (Exception error)
            {
                // Other exceptions are wrapped so the event gets an SshException code and message,
                // and TypeEleven below routes the failure into completion.
                state.PendingError = (error is SshException) ? ((SshException)error) :
                    (new SshException(error));
                await encodingSettings.FireErrorAsync(state.FileName, state.PendingError.GetCode(), state.PendingError.GetMessage(),
                    state.LocalPath, state.RemotePath, GetEventContext()).ConfigureAwait(false);
                state.Phase = TypeEleven;
            }
            // Any other phase means the loop is waiting for a reply, so the operation is not
            // finished yet.
            if (state.Phase != TypeEleven)
                return;
            var code = (state.PendingError == null) ? 0 : state.PendingError.GetCode();
            var message = (state.PendingError == null) ? "" : state.PendingError.GetMessage();
            // Unlike the listing, no EndTransfer fires here, and the completion event needs a
            // non-empty FileName.
            if (StringHelper.IsNullOrEmpty(state.FileName) == false)
                await encodingSettings.FireMakeDirectoryCompleteAsync(state.FileName, code, message, state.Host, GetEventContext()).ConfigureAwait(false);
            state.Phase = ModeMaximum;
            RemoveTask(state);
        }
    }
}
