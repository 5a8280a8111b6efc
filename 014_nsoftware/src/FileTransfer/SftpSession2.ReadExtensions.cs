/*
 * In remote mode, connects, waits for a reply and changes the remote directory; otherwise reads a
 * status, signalling a state change if a paused session fails.
 */
using System;
using System.Threading.Tasks;
namespace FileTransfer {
    internal partial class SftpSession2 : SshSession3, ISftpRequestSender {
        private async Task ReadExtensionsAsync()
        {
            // Remote mode returns early and never reads the status.
            if (isRemoteMode)
            {
                await ConnectBaseAsync().ConfigureAwait(false);
                BeginOperation();
                entry = null;
                await WaitForReplyAsync().ConfigureAwait(false);
                await entry.ChangeRemoteDirectoryAsync("").ConfigureAwait(false);
                return;
            }
            try
            {
                await ReadStatusAsync(1).ConfigureAwait(false);
            }
            catch
            {
                if (isPaused)
                {
                    SignalStateChanged();
                }
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }
    }
}
