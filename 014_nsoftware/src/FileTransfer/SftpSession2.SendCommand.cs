/*
 * Runs one numbered SFTP session action at a time over an SSH channel. Action 0 drains the queue.
 * Action 1 connects, opens a session channel, starts the sftp subsystem and negotiates a version.
 * Other numbers delete, rename, create or remove directories, change the working path, read or set
 * file attributes, or hand off to other session methods. While an action runs, its number is held
 * in connectionState so that a second call is refused as busy, and the prior state is restored
 * afterwards. An SshException is reported through OnErrorWithTokenAsync and kept in lastError; any
 * other exception is held and rethrown after cleanup with its original stack trace.
 */
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

using System;
using nsoftware.RaldaRix;

namespace FileTransfer {
  internal partial class SftpSession2 : SshSession3, ISftpRequestSender {

    /// <summary>
    /// Numbers with no case, such as 2, still pass the checks and run the state bookkeeping, but
    /// send nothing.
    /// </summary>
    private protected async virtual Task _SendCommandAsyncCore(int action) {
    // Saved so that the closing actionLock block can put it back once the action ends, whatever
    // the outcome.
    int previousState = connectionState;
    // Action 0 returns before the busy check and touches no state.
    if (action == 0) {
      await ProcessQueueAsync().ConfigureAwait(false);
      return;
    }
    // Any nonzero state means another action is still running.
    if (connectionState != 0) throw new SshException(143,"Busy performing current action.");
    // Actions 1, 2, 11 and 26 may run without a live connection. For any other action on a
    // disconnected session, ReadChunkAsync(1) is called first when isFileCheckEnabled is set;
    // otherwise the call fails with code 32000.
    if (action != 1 && action != 2 && action != 11 && action != 26 && !IsConnected()) {
      if (isFileCheckEnabled) await ReadChunkAsync(1).ConfigureAwait(false);
      else throw new SshException(32000, "Connection disconnected.");
    }

    // Marks the action as running and resets per-action state. Pending outgoing packets are
    // dropped under their own lock, and lastError is cleared so that the end check sees only this
    // run's failure.
    connectionState = action;
    isPaused = false;
    lock (outgoingPacket) { if (outgoingPacket.Count > 0) outgoingPacket.Clear(); };
    ClearState();
    lastError = null;
    Exception unhandled = null;
    try {
      try {
        switch (action) {
          case 1: {
            // ' Connect to the SSH server.
            requestBuffer.Reset();
            await ConnectBaseAsync().ConfigureAwait(false);
            // ClearState is repeated after the base connection is made, and entry is reset, so a
            // connect has no entry to complete at the end of this method.
            ClearState();
            entry = null;
            SshChannel2 channel = await OpenChannelAsync("session").ConfigureAwait(false);
            currentTransfer = channel;
            try {
              await SendChannelRequestAsync(currentTransfer,"subsystem","sftp").ConfigureAwait(false);
            }
            catch (SshException subsystemError) {
              // If the subsystem request fails, an exec request carrying sftpServerLookupScript is
              // the fallback; with no script, the original exception is thrown again.
              if (StringHelper.IsNullOrEmpty(sftpServerLookupScript)) {
                await LogAsync("Request for sftp subsystem failed, fallback command is empty.").ConfigureAwait(false);
                throw subsystemError;
              }
              await LogAsync("Request for sftp subsystem failed, attempting fallback.").ConfigureAwait(false);
              await SendChannelRequestAsync(currentTransfer,"exec",sftpServerLookupScript).ConfigureAwait(false);
            }

            // The initialization request carries protocolVersion. The reply's first integer is the
            // server's version, and RequestCounter takes the lower of the two: for example,
            // offering 6 and receiving 3 gives 3.
            Packet request = FileHelpers.CreateRequest(1);
            request.WriteInt32(protocolVersion);
            Packet reply = await ReadBlockAsync(request,2,0,"FXP initialization").ConfigureAwait(false);
            int serverVersion = reply.ReadInt32();
            RequestCounter = Math.Min(protocolVersion, serverVersion);
            serverExtensions.Clear();
            // The rest of the reply is read as name/value string pairs until its end. A "newline"
            // pair is unescaped into remoteEncodedPath only when RequestCounter is above 3, so
            // with 3 it is recorded in serverExtensions but not applied.
            while (reply.Position() < reply.Length()) {
              string name = reply.ReadString();
              string value = reply.ReadString();
              CollectionHelper.Add(serverExtensions, name, value);
              if (RequestCounter > 3 && name.Equals("newline")) {
                remoteEncodedPath = StringHelper.Unescape(value);
              }
            }
            await LogAsync("Negotiated SFTP protocol draft version: " + RequestCounter.ToString()).ConfigureAwait(false);
            // When isNotifyEnabled is set, the starting path is normalized and canonicalized by
            // the server; a failure is rethrown with the same code and a message naming the path.
            if (isNotifyEnabled) {
              try {
                directorySeparator = await CanonicalizePathAsync(NormalizePath(directorySeparator)).ConfigureAwait(false);
              }
              catch (SshException ex) {
                string message = "Could not resolve initial remote path \"" + directorySeparator + "\": " + ex.GetMessage();
                throw new SshException(ex.GetCode(), message);
              }
            }
            break;
          }
          case 3: {
            // useUtf8 chooses between the two handlers, and actions 4 and 5 share one branch.
            if (useUtf8) {
              await RefreshAsync().ConfigureAwait(false);
            } else {
              await ReleaseAsync().ConfigureAwait(false);
            }
            break;
          }
          case 4:
          case 5: {
            if (useUtf8) {
              await ValidateAsync().ConfigureAwait(false);
            } else {
              await UploadSequentialAsync().ConfigureAwait(false);
            }
            break;
          }
          case 26: {
            await WriteBaseAsync().ConfigureAwait(false);
            break;
          }
          case 6: {
            string deletePath = "";
            // A remoteDirectory that already starts with the root prefix is sent unchanged;
            // anything else is treated as relative and joined under directorySeparator.
            if (remoteDirectory.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.Slash),StringComparison.Ordinal))
              deletePath = remoteDirectory;
            else {
              deletePath = FileHelpers.JoinPathForHost(isWriteEnabled,directorySeparator,remoteDirectory);
            }
            Packet request = FileHelpers.CreateRequest(13);
            request.WriteString(deletePath, GetEncoding());

            // Only the success of the exchange matters here; the reply packet is not read.
            await ReadBlockAsync(request,101,0,"File delete").ConfigureAwait(false);
            break;
          }
          case 7: {
            string target = remoteDirectory;
            if (!remoteDirectory.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.Slash),StringComparison.Ordinal))
              target = FileHelpers.JoinPathForHost(isWriteEnabled,directorySeparator,target);
            // The check is for RequestCounter equal to 1, so any negotiated value of 2 or more
            // proceeds.
            if (RequestCounter == 1) {
              String message = "Server does not support renaming (version " + RequestCounter.ToString() + ").";
              throw new SshException(1104, message);
            }
            // The old name comes from localDirectory and the new one from remoteDirectory, and
            // they are written in that order with the session encoding.
            string source = FileHelpers.JoinPathForHost(isWriteEnabled,directorySeparator,localDirectory);
            Packet request = FileHelpers.CreateRequest(18);
            request.WriteString(source, GetEncoding());
            request.WriteString(target, GetEncoding());

            await ReadBlockAsync(request,101,0,"File rename").ConfigureAwait(false);
            break;
          }
          case 8: {
            await SyncAsync().ConfigureAwait(false);
            break;
          }
          case 9: {
            // '  Make a remote directory.
            string folder = null;
            string[] parts;
            // Building starts at the root when remoteDirectory is absolute and otherwise at
            // directorySeparator; each segment is then joined on in turn.
            if (remoteDirectory.StartsWith(SshAlgorithmLists.PathSeparator,StringComparison.Ordinal)) {
              folder = "/";
            }
            else {
              folder = directorySeparator;
            }

            parts = StringHelper.Split(remoteDirectory, SshAlgorithmLists.PathSeparator);

            Packet request;
            // With isSeekable set, every parent segment gets a create request whose failure is
            // ignored, so existing parents do not stop the walk, and only the last segment's
            // failure is raised. Three segments give two tolerant requests and one strict one.
            if (isSeekable) {
              for (int i = 0; i < parts.Length - 1; i++) {
                folder = FileHelpers.JoinPathForHost(isWriteEnabled, folder, parts[i]);
                request = FileHelpers.CreateRequest(14);
                request.WriteString(folder, GetEncoding());
                request.WriteInt32(0);
                // When RequestCounter is 4 or more, each create request carries one more byte
                // after the integer.
                if (RequestCounter >= 4) request.WriteByte(2);
                try {
                  await ReadBlockAsync(request,101,0,"Make directory").ConfigureAwait(false);
                }
                catch (SshException) {
                  /* ignore (folder exists) */
                }
              }
              folder = FileHelpers.JoinPathForHost(isWriteEnabled, folder, parts[parts.Length - 1]);
              request = FileHelpers.CreateRequest(14);
              request.WriteString(folder, GetEncoding());
              request.WriteInt32(0);
              if (RequestCounter >= 4) request.WriteByte(2);
              await ReadBlockAsync(request,101,0,"Make directory").ConfigureAwait(false);
            }
            else {
              // Otherwise each prefix is probed with TryMoveAsync and created only when that
              // returns false. With isReadable set, the last segment is created without a probe.
              for (int i = 0; i < parts.Length; i++) {
                folder = FileHelpers.JoinPathForHost(isWriteEnabled, folder, parts[i]);

                bool create = isReadable && i == parts.Length - 1;
                if (!create) {
                  create = !await TryMoveAsync(folder, true).ConfigureAwait(false);
                }
                if (create) {
                  request = FileHelpers.CreateRequest(14);
                  request.WriteString(folder, GetEncoding());
                  request.WriteInt32(0);
                  if (RequestCounter >= 4) request.WriteByte(2);
                  await ReadBlockAsync(request,101,0,"Make directory").ConfigureAwait(false);
                }
              }
            }

            break;
          }
          case 10: {
            // '  Remove a remote directory.
            String removePath = "";
            // Removal tests whether the path is absolute with SshAlgorithmLists.PathSeparator, not
            // the prefix used by delete and rename.
            if (remoteDirectory.StartsWith(SshAlgorithmLists.PathSeparator,StringComparison.Ordinal))
              removePath = remoteDirectory;
            else {
              removePath = FileHelpers.JoinPathForHost(isWriteEnabled,directorySeparator,remoteDirectory);
            }
            Packet request = FileHelpers.CreateRequest(15);
            request.WriteString(removePath, GetEncoding());

            await ReadBlockAsync(request,101,0,"Remove directory").ConfigureAwait(false);
            break;
          }
          case 11: {
            String path = remoteDirectory;
            // An empty path becomes the default separator. Any other path is joined under a
            // non-empty directorySeparator unless it is exactly the default, so empty input stays
            // as the default separator.
            if (String.IsNullOrEmpty(path)) path = GetDefaultSeparator();
            if (!String.IsNullOrEmpty(directorySeparator) && !path.Equals(GetDefaultSeparator())) path = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, path);
            // The path is canonicalized only when the session is connected and isNotifyEnabled is
            // set; the result becomes the new directorySeparator.
            if (IsConnected() && isNotifyEnabled) path = await CanonicalizePathAsync(NormalizePath(path)).ConfigureAwait(false);
            directorySeparator = path;
            responsePacket.Clear();
            break;
          }
          case 12: {
            // '  Change file attributes
            if (cachedInfo == null) {
              String message = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
              throw new SshException(1100, message);
            }

            TransferRequest handle = null;
            Exception pending = null;
            try {
              if (entry != null) {
                await entry.SetPathsAsync(directorySeparator, localDirectory).ConfigureAwait(false);
              }

              // From RequestCounter 4 onward, an entry is created for localDirectory first. When
              // that yields a handle, the attributes are sent against the handle's buffer;
              // otherwise they are sent against the joined path.
              if (RequestCounter >= 4) {
                handle = await CreateEntryAsync(localDirectory, bytesDone).ConfigureAwait(false);
              }

              Packet request;
              if (handle != null) {
                request = FileHelpers.CreateRequest(10);
                request.WriteBytes(handle.GetBuffer());
              } else {
                string targetPath = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, localDirectory);
                request = FileHelpers.CreateRequest(9);
                request.WriteString(targetPath, GetEncoding());
              }
              cachedInfo.Write(request, RequestCounter);
              await ReadBlockAsync(request,101,0,"Set file properties").ConfigureAwait(false);
            }
            catch (Exception ex) {
              pending = ex;
            }
            if (RequestCounter >= 4 && IsConnected() && handle != null) {
              await AppendAsync(handle.GetBuffer()).ConfigureAwait(false);
            }

            if (pending != null) {
              ExceptionDispatchInfo.Capture(pending).Throw();
            }

            // After success, cachedInfo is replaced by a fresh GetItemAsync result for the same
            // path.
            FileInfoRecord updatedInfo = await GetItemAsync(localDirectory,isDirty).ConfigureAwait(false);
            cachedInfo = updatedInfo;
            break;
          }
          case 13: {
            // A read-only attribute lookup that simply replaces cachedInfo.
            FileInfoRecord info = await GetItemAsync(localDirectory,isDirty).ConfigureAwait(false);
            cachedInfo = info;
            break;
          }
          case 14: {
            string entryPath = "";
            if (remoteDirectory.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.Slash),StringComparison.Ordinal))
              entryPath = remoteDirectory;
            else {
              entryPath = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, remoteDirectory);
            }

            TransferRequest created = null;
            Exception pending = null;
            try {
              // The same hold-then-rethrow pattern as action 12: the created entry's buffer goes
              // to AppendAsync even when creation later failed.
              created = await CreateEntryAsync(entryPath, 0).ConfigureAwait(false);
            }
            catch (Exception ex) {
              pending = ex;
            }
            if (created != null) {
              await AppendAsync(created.GetBuffer()).ConfigureAwait(false);
            }

            if (pending != null) {
              ExceptionDispatchInfo.Capture(pending).Throw();
            }
            break;
          }
          case 15: {
            await InitializeAsync2().ConfigureAwait(false);
            break;
          }
          case 16: {
            await CloseAsync2().ConfigureAwait(false);
            break;
          }
          case 27: {
            await CopyRemoteFileAsync().ConfigureAwait(false);
            break;
          }
          case 28: {
            await ReloadAsync2().ConfigureAwait(false);
            break;
          }
        }
      }
      catch (SshException ex) {
        // An SshException ends the action through OnErrorWithTokenAsync and is kept in lastError
        // rather than being rethrown here.
        await OnErrorWithTokenAsync(ex.GetCode(), ex.GetMessage(), GetCancellationToken()).ConfigureAwait(false);
        lastError = ex;
      }
    }
    catch (Exception ex) {
      // Any other exception is held so that the cleanup below still runs.
      unhandled = ex;
    }
    // EndAction runs for every outcome. Under actionLock, remoteDirectory is cleared after every
    // action except when connectionState is 1.
    EndAction();
    lock (actionLock) {
      if (connectionState != 1) remoteDirectory = "";

      connectionState = previousState;
      // The state is restored before this throw, so a caller that catches lastError can start a
      // new action. With isFileOpen set, lastError is not thrown here.
      if (lastError != null && !isFileOpen) throw lastError;
      FireStateChanged();
    }
    // entry is completed only after actionLock has been released.
    if (entry != null) {
      await entry.CompleteAsync().ConfigureAwait(false);
    }
    if (unhandled != null) {
      // Non-SSH failures are rethrown last, keeping their original stack trace.
      ExceptionDispatchInfo.Capture(unhandled).Throw();
    }
    return;
    }
  }

}
