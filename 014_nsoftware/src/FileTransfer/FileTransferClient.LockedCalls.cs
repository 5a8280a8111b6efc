/*
 * Runs remote directory and file requests asynchronously after checking the client's channel type.
 * Most methods call RequireChannelType(3), then await WaitForOperationAsync with an operation
 * constant and an optional argument, either returning its string or discarding it.
 * LockedRefreshAsync uses SyncRoot and the isOpen and disconnectDone flags so that only one caller
 * opens or closes the channel.
 */
using System.Threading.Tasks;

namespace FileTransfer {
  internal partial class FileTransferClient : SshSession3, ISftpRequestSender {
    internal async Task EnsureConnectedAsync(string path) {
      ValidateChannelTypes(0, 1);
      // An empty path returns after the channel-type check, so no operation is awaited.
      if (StringHelper.IsEmpty(path))
        return;
      if (channelType == 0)
        await WaitForOperationAsync(1, path).ConfigureAwait(false);
      // This is a separate if rather than else-if, so if the first awaited operation leaves
      // channelType at 1, the second operation also runs.
      if (channelType == 1)
        await WaitForOperationAsync(3, path).ConfigureAwait(false);
    }
    internal async Task LockedRefreshAsync() {
      if (channelType == 2) {
        // The flag is tested and set under the lock so that only the first caller goes on. The
        // awaited open stays outside the lock because C# does not allow await inside a lock block.
        lock (SyncRoot) {
          if (isOpen)
            return;
          isOpen = true;
          CollectionHelper.NotifyAll(SyncRoot);
        }
        await OpenChannelAsync().ConfigureAwait(false);
      } else if (channelType == 3) {
        // CanClose is checked before the lock is taken, and a false result changes no state.
        if (!CanClose())
          return;
        lock (SyncRoot) {
          if (disconnectDone)
            return;
          disconnectDone = true;
          CollectionHelper.NotifyAll(SyncRoot);
        }
        await BaseCloseAsync().ConfigureAwait(false);
      } else {
        // Any channelType other than 2 or 3 falls through to a reset.
        await ResetAsync().ConfigureAwait(false);
      }
    }
    internal async Task<string> ListDirectoryAsync() {
      RequireChannelType(3);
      // Code 1106 is thrown only when the channel requires a path and RemotePath is empty.
      if (sftpChannel.IsPathRequired() && sftpChannel.GetRemotePath().Length == 0)
        throw new SshException(1106, "You must set RemotePath before attempting to list the directory.");
      return await WaitForOperationAsync(ListDirectoryOp, null).ConfigureAwait(false);
    }
    internal async Task ListDirectoryVoidAsync() {
      RequireChannelType(3);
      if (sftpChannel.IsPathRequired() && sftpChannel.GetRemotePath().Length == 0)
        throw new SshException(1106, "You must set RemotePath before attempting to list the directory.");
      await WaitForOperationAsync(ListDirectoryVoidOp, null).ConfigureAwait(false);
    }
    /// <summary>
    /// Methods ending in Text use the Query operation constant and return its string, while the
    /// matching void methods use a different constant and discard the result.
    /// </summary>
    internal async Task<string> MakeDirectoryTextAsync(string argument) {
      RequireChannelType(3);
      return await WaitForOperationAsync(MakeDirectoryQueryOp, argument).ConfigureAwait(false);
    }
    internal async Task MakeDirectoryAsync(string argument) {
      RequireChannelType(3);
      await WaitForOperationAsync(MakeDirectoryOp, argument).ConfigureAwait(false);
    }
    internal async Task QueryFileAttributesAsync() {
      RequireChannelType(3);
      await WaitForOperationAsync(GetAttributesOp, null).ConfigureAwait(false);
    }
    internal async Task<string> ReadStringAsync() {
      // Unlike its neighbours, this method makes no channel-type check before reading.
      return await ReadLineAsync().ConfigureAwait(false);
    }
    internal async Task<string> RenameFileTextAsync(string name) {
      RequireChannelType(3);
      return await WaitForOperationAsync(RenameFileQueryOp, name).ConfigureAwait(false);
    }
    internal async Task RemoveDirectoryAsync(string path) {
      RequireChannelType(3);
      await WaitForOperationAsync(RemoveDirectoryOp, path).ConfigureAwait(false);
    }
    internal async Task<string> RemoveDirectoryTextAsync(string path) {
      RequireChannelType(3);
      return await WaitForOperationAsync(RemoveDirectoryQueryOp, path).ConfigureAwait(false);
    }
    internal async Task RenameFileAsync(string name) {
      RequireChannelType(3);
      await WaitForOperationAsync(RenameFileOp, name).ConfigureAwait(false);
    }
  }
}
