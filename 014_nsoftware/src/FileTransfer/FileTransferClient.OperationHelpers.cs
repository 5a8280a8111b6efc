/*
 * Async helpers for the client: the fetch and send helpers first require channel type 3 and then
 * wait on an operation, while cancel finds a pending fragment by key and either passes it to the
 * SFTP channel or marks its owner canceled.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer
{
  internal partial class FileTransferClient : SshSession3, ISftpRequestSender
  {
    private async Task<string> FetchStringAsync()
    {
      RequireChannelType(3);
      return await WaitForOperationAsync(31, null).ConfigureAwait(false);
    }

    private async Task SendAsync()
    {
      RequireChannelType(3);
      await WaitForOperationAsync(AppendOp, null).ConfigureAwait(false);
    }

#pragma warning disable 1998
    private async Task CancelOperationAsync(string key)
    {
      Fragment fragment = (Fragment)CollectionHelper.GetValue(operations, key);
      // If the key is not found, the fragment is null and cancel does nothing.
      if (fragment != null)
      {
        if ((object)fragment.Owner is SftpSession)
        {
          sftpChannel.CancelOperation(key);
        }
        else
        {
          // Owners that are not SFTP sessions only get a status change here.
          fragment.Owner.SetStatus(OperationCanceledCode, "Operation has been canceled.");
        }
      }
    }
#pragma warning restore 1998

    private async Task ConnectAsync(string input)
    {
      await ReadAsync(input).ConfigureAwait(false);
    }

    private async Task<bool> ProbeAsync()
    {
      return await IsReadyAsync().ConfigureAwait(false);
    }
  }
}
